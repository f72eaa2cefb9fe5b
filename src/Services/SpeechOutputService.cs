/*
 * Speaks text through a chosen Windows audio output device and lists the active output devices.
 * SpeakAsync renders the speech to an in-memory WAV on a worker thread, then plays it with WASAPI
 * on the device that ResolveDevice returns. The caller's echoGate callback is raised before
 * speaking and lowered after a short tail, whether playback finishes, fails or is cancelled.
 */
using System; using System.Collections.Generic; using System.IO; using System.Linq; using System.Speech.Synthesis; using System.Threading; using System.Threading.Tasks; using NAudio.CoreAudioApi; using NAudio.Wave;
namespace Simul.Services;
/// <summary>
/// ToString returns the friendly name so lists and combo boxes can display the record directly.
/// </summary>
public sealed record OutputDeviceInfo(string Id, string Name) { public override string ToString() => Name; }
public sealed class SpeechOutputService : IDisposable
{
    public IReadOnlyList<OutputDeviceInfo> GetOutputDevices()
    {
        using var e = new MMDeviceEnumerator();
        return e.EnumerateAudioEndPoints(DataFlow.Render, DeviceState.Active).Select(x => new OutputDeviceInfo(x.ID, x.FriendlyName)).ToList();
    }
    public async Task SpeakAsync(string text, string locale, string deviceId, Action<bool> echoGate, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(text)) return;
        echoGate(true);
        try
        {
            await Task.Run(() =>
            {
                using var synth = new SpeechSynthesizer();
                // Picks the first enabled voice whose culture starts with the locale's language
                // part, so "de-DE" matches any "de" voice. With no match, the default voice is
                // kept.
                var voice = synth.GetInstalledVoices().FirstOrDefault(v => v.Enabled && v.VoiceInfo.Culture.Name.StartsWith(locale.Split('-')[0], StringComparison.OrdinalIgnoreCase));
                if (voice is not null) synth.SelectVoice(voice.VoiceInfo.Name);
                using var mem = new MemoryStream();
                // Speech is synthesized fully into memory, then the stream is rewound so the WAV
                // reader starts at the header.
                synth.SetOutputToWaveStream(mem); synth.Speak(text); mem.Position = 0;
                using var reader = new WaveFileReader(mem);
                using var device = ResolveDevice(deviceId);
                using var output = new WasapiOut(device, AudioClientShareMode.Shared, false, 80);
                output.Init(reader); output.Play();
                // Polls every 40 ms until playback stops. Cancellation throws here, and the using
                // blocks then dispose the output, which stops the audio.
                while (output.PlaybackState == PlaybackState.Playing) { ct.ThrowIfCancellationRequested(); Thread.Sleep(40); }
            }, ct);
        }
        finally { await Task.Delay(650, CancellationToken.None); echoGate(false); }
    }
    /// <summary>
    /// An empty id, or an id the lookup rejects, falls back to the default multimedia render
    /// endpoint.
    /// </summary>
    private static MMDevice ResolveDevice(string id)
    {
        using var e = new MMDeviceEnumerator();
        if (!string.IsNullOrWhiteSpace(id)) { try { return e.GetDevice(id); } catch { } }
        return e.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
    }
    public void Dispose() { }
}
