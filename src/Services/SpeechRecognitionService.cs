using System.Text;
using Whisper.net;

namespace Simul.Services;

/// <summary>
/// Offline speech recognition over the speech-multilingual pack. Turns one 16 kHz mono PCM16
/// chunk from AudioCaptureService into text in the Source language.
/// </summary>
public sealed class SpeechRecognitionService : IDisposable
{
    private readonly ModelManager _models;
    private WhisperFactory? _factory;
    private WhisperProcessor? _processor;
    private string? _language;

    public SpeechRecognitionService(ModelManager models) => _models = models;

    public async Task<string> RecognizeAsync(byte[] pcm16, string sourceId, CancellationToken ct = default)
    {
        // Whisper names languages by primary subtag, and the small model covers Cantonese as zh.
        var language = sourceId.Split('-')[0].ToLowerInvariant() switch { "yue" => "zh", var x => x };
        if (_processor is null)
        {
            var path = Path.Combine(_models.PackagePath("speech-multilingual"), "ggml-small-q5_1.bin");
            if (!File.Exists(path)) throw new InvalidOperationException(OfflineTranslationService.MissingPackMessage);
            _factory = WhisperFactory.FromPath(path);
            _processor = _factory.CreateBuilder().WithLanguage(language).Build();
            _language = language;
        }
        else if (_language != language) { _processor.ChangeLanguage(language); _language = language; }
        var samples = new float[pcm16.Length / 2];
        for (var i = 0; i < samples.Length; i++) samples[i] = BitConverter.ToInt16(pcm16, i * 2) / 32768f;
        var text = new StringBuilder();
        await foreach (var segment in _processor.ProcessAsync(samples, ct)) text.Append(segment.Text);
        return text.ToString().Trim();
    }

    public void Dispose()
    {
        // Dispose throws while a chunk is being processed; DisposeAsync waits for it to end.
        _processor?.DisposeAsync().AsTask().GetAwaiter().GetResult();
        _factory?.Dispose();
    }
}
