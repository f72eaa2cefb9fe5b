/*
 * Each test instance starts its own HttpListener on a free loopback port, plus a background loop
 * that serves the two fixed random bodies and records every Range header it sees. Model builds a
 * pack with a fresh id, so tests never share a package folder. The tests cover a fresh install
 * with progress, resuming from a .partial file, and a checksum mismatch.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using Simul.Services;

namespace Simul.Tests;

/// <summary>
/// ModelManager.DownloadAsync against an HttpListener on 127.0.0.1 that serves byte ranges.
/// </summary>
public sealed class DownloadTests : IDisposable
{
    /// <summary>
    /// Static, so every instance serves the same bytes; the checksums in the tests are computed
    /// from them.
    /// </summary>
    private static readonly byte[] Weights = RandomNumberGenerator.GetBytes(300_000);
    private static readonly byte[] Vocabulary = RandomNumberGenerator.GetBytes(1_000);
    private readonly HttpListener _listener = new();
    /// <summary>
    /// Locked because the serving loop adds to it from another thread; requests without a Range
    /// header add null.
    /// </summary>
    private readonly List<string?> _ranges = new();
    private readonly string _prefix;
    private readonly ModelManager _manager = new();

    public DownloadTests()
    {
        // Port 0 makes the OS pick a free port. The probe is stopped so HttpListener can bind that
        // port.
        var probe = new TcpListener(IPAddress.Loopback, 0); probe.Start();
        _prefix = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
        probe.Stop();
        _listener.Prefixes.Add(_prefix); _listener.Start();
        _ = Task.Run(ServeAsync);
    }

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            // GetContextAsync throws once Dispose closes the listener, which ends the loop.
            try { context = await _listener.GetContextAsync(); } catch { return; }
            // A path ending in weights.bin gets Weights; any other path gets Vocabulary.
            var body = context.Request.Url!.AbsolutePath.EndsWith("weights.bin") ? Weights : Vocabulary;
            var range = context.Request.Headers["Range"];
            lock (_ranges) _ranges.Add(range);
            // Only open-ended ranges are parsed: "bytes=120000-" gives 120000.
            var from = range is null ? 0 : int.Parse(range["bytes=".Length..].TrimEnd('-'));
            // For 120000 against 300000 bytes the header is "bytes 120000-299999/300000".
            if (range is not null) { context.Response.StatusCode = 206; context.Response.AddHeader("Content-Range", $"bytes {from}-{body.Length - 1}/{body.Length}"); }
            // 300000 - 120000 = 180000 bytes for the resumed request, or the full body without a
            // range.
            context.Response.ContentLength64 = body.Length - from;
            await context.Response.OutputStream.WriteAsync(body.AsMemory(from));
            context.Response.Close();
        }
    }

    /// <summary>
    /// The Guid in the id gives each model its own folder; the total size is 301000 bytes.
    /// </summary>
    private OfflineModel Model(string weightsSha = "") => new($"test-{Guid.NewGuid():N}", "Test pack", Weights.Length + Vocabulary.Length,
    [
        new("onnx/weights.bin", Weights.Length, weightsSha, new Uri(_prefix + "weights.bin")),
        new("tokenizer.json", Vocabulary.Length, "", new Uri(_prefix + "tokenizer.json"))
    ]);

    private sealed class Recorder : IProgress<double>
    {
        public readonly List<double> Values = new();
        public void Report(double value) => Values.Add(value);
    }

    [Fact]
    public async Task FreshDownloadInstallsEveryArtifact()
    {
        // The real hash of Weights, so verification passes.
        var model = Model(Convert.ToHexString(SHA256.HashData(Weights)));
        var progress = new Recorder();
        Assert.False(_manager.IsInstalled(model));
        await _manager.DownloadAsync(model, progress);
        var folder = _manager.PackagePath(model.Id);
        Assert.Equal(Weights, File.ReadAllBytes(Path.Combine(folder, "onnx", "weights.bin")));
        Assert.Equal(Vocabulary, File.ReadAllBytes(Path.Combine(folder, "tokenizer.json")));
        Assert.True(File.Exists(Path.Combine(folder, "installed.json")));
        Assert.True(_manager.IsInstalled(model));
        Assert.Equal(1.0, progress.Values[^1]);
        // Progress ends at 1.0 and never drops, since the values equal their own sorted order.
        Assert.True(progress.Values.SequenceEqual(progress.Values.Order()));
    }

    [Fact]
    public async Task PartialFileIsResumedWithARangeRequest()
    {
        var model = Model();
        var target = Path.Combine(_manager.PackagePath(model.Id), "onnx", "weights.bin");
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        // Leaves the first 120000 bytes as a partial file, which should make the manager ask for
        // the rest from that offset.
        File.WriteAllBytes(target + ".partial", Weights[..120_000]);
        await _manager.DownloadAsync(model, new Recorder());
        Assert.Equal(Weights, File.ReadAllBytes(target));
        Assert.Contains("bytes=120000-", _ranges);
    }

    [Fact]
    public async Task WrongChecksumThrowsAndLeavesNoFile()
    {
        // The Vocabulary hash stands as the weights checksum, so the downloaded weights cannot
        // match it.
        var model = Model(Convert.ToHexString(SHA256.HashData(Vocabulary)));
        await Assert.ThrowsAsync<InvalidDataException>(() => _manager.DownloadAsync(model, new Recorder()));
        Assert.False(File.Exists(Path.Combine(_manager.PackagePath(model.Id), "onnx", "weights.bin")));
        Assert.False(_manager.IsInstalled(model));
    }

    public void Dispose() => _listener.Close();
}
