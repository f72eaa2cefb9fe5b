/*
 * Captures audio either by loopback from the default playback device or from the default
 * communications microphone. It converts each captured buffer to 16 kHz mono 16-bit PCM and
 * accumulates the result into chunks. Start stops any earlier capture, picks the endpoint, wires
 * data and failure handlers, then begins recording. OnData converts and appends under a lock, and
 * it raises PcmChunkReady with everything buffered once enough time and data have built up. Stop
 * disposes the capture and discards any audio that was not yet emitted.
 */
using NAudio.CoreAudioApi;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using Simul.Models;

namespace Simul.Services;

/// <summary>
/// Captures either speaker loopback or the default communications microphone.
/// All downstream recognition consumes the same 16 kHz mono PCM16 stream.
/// </summary>
public sealed class AudioCaptureService : IDisposable
{
    private IWaveIn? _capture;
    private readonly MemoryStream _pcm = new();
    private readonly object _gate = new();
    private DateTime _lastEmit = DateTime.UtcNow;
    public event EventHandler<byte[]>? PcmChunkReady;
    public bool EchoGate { get; set; }
    public string ActiveDeviceName { get; private set; } = "";
    public void Start(AudioInputKind kind)
    {
        Stop();
        using var enumerator = new MMDeviceEnumerator();
        if (kind == AudioInputKind.ComputerAudio)
        {
            var device = enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
            ActiveDeviceName = device.FriendlyName;
            _capture = new WasapiLoopbackCapture(device);
        }
        else
        {
            var device = enumerator.GetDefaultAudioEndpoint(DataFlow.Capture, Role.Communications);
            ActiveDeviceName = device.FriendlyName;
            _capture = new WasapiCapture(device);
        }
        _capture.DataAvailable += OnData;
        // Only a stop caused by an exception is forwarded to CaptureFailed. A normal StopRecording
        // raises nothing.
        _capture.RecordingStopped += (_, e) => { if (e.Exception != null) CaptureFailed?.Invoke(this, e.Exception); };
        _capture.StartRecording();
    }
    public event EventHandler<Exception>? CaptureFailed;
    private void OnData(object? sender, WaveInEventArgs e)
    {
        // While EchoGate is set, incoming audio is dropped rather than buffered, so it never
        // reaches a later chunk.
        if (EchoGate || _capture == null || e.BytesRecorded == 0) return;
        using var source = new RawSourceWaveStream(new MemoryStream(e.Buffer, 0, e.BytesRecorded, false), _capture.WaveFormat);
        ISampleProvider samples = source.ToSampleProvider();
        if (samples.WaveFormat.Channels > 1) samples = new StereoToMonoSampleProvider(samples);
        if (samples.WaveFormat.SampleRate != 16000) samples = new WdlResamplingSampleProvider(samples, 16000);
        var pcm16 = new SampleToWaveProvider16(samples);
        // The Read loop below drains the whole converted buffer, so this size only changes how
        // many iterations it takes.
        var buffer = new byte[Math.Max(4096, e.BytesRecorded * 2)];
        lock (_gate)
        {
            int read;
            while ((read = pcm16.Read(buffer, 0, buffer.Length)) > 0) _pcm.Write(buffer, 0, read);
            // A chunk needs both at least 3.5 s since the last emit and more than 8000 bytes. At
            // 16 kHz mono PCM16, 8000 bytes is 4000 samples, or 0.25 s of audio. The event is
            // raised inside the lock, so a slow handler delays the next buffer's processing.
            if ((DateTime.UtcNow - _lastEmit).TotalSeconds < 3.5 || _pcm.Length <= 8000) return;
            var chunk = _pcm.ToArray(); _pcm.SetLength(0); _lastEmit = DateTime.UtcNow;
            PcmChunkReady?.Invoke(this, chunk);
        }
    }
    public void Stop()
    {
        if (_capture == null) return;
        _capture.StopRecording(); _capture.Dispose(); _capture = null;
        // Clearing under the same lock as OnData keeps a late callback from writing into the
        // buffer mid-reset.
        lock (_gate) _pcm.SetLength(0);
    }
    public void Dispose() { Stop(); _pcm.Dispose(); }
}
