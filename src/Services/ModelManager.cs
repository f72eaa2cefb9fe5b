/*
 * Defines a fixed catalog of offline speech and translation packs and installs them under
 * LocalApplicationData\Simul\models, one folder per model id. DownloadAsync walks a model's
 * artifacts in order and skips files already in place. Each remaining file streams into a
 * ".partial" file that an HTTP Range request can resume. It is SHA‑256 checked when a hash is
 * given, then moved to its final name. Progress is the running byte total divided by the model's
 * declared Bytes. A pack with only some files present is not installed, and a retry skips the
 * files already finished.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text.Json;

namespace Simul.Services;

/// <summary>
/// RelativePath uses forward slashes and is converted to the platform separator in ArtifactPath. An
/// empty Sha256 skips verification.
/// </summary>
public sealed record ModelArtifact(string RelativePath, long Bytes, string Sha256, Uri DownloadUri);
/// <summary>
/// Bytes is the denominator for download progress. It need not equal the exact sum of the artifact
/// sizes.
/// </summary>
public sealed record OfflineModel(string Id, string DisplayName, long Bytes, IReadOnlyList<ModelArtifact> Artifacts);

/// <summary>
/// Offline model catalog with resumable installation.
/// </summary>
public sealed class ModelManager
{
    public string ModelRoot { get; }
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromMinutes(30) };
    public ModelManager()
    {
        ModelRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Simul", "models");
        Directory.CreateDirectory(ModelRoot);
    }
    /// <summary>
    /// Checks existence only. Hashes are verified once, at download time, not here.
    /// </summary>
    public bool IsInstalled(OfflineModel model) => model.Artifacts.All(a => File.Exists(ArtifactPath(model, a)));
    public bool HasNetwork => NetworkInterface.GetIsNetworkAvailable();
    /// <summary>
    /// True when any wireless interface is up, even if a wired link is also active.
    /// </summary>
    public bool IsLikelyWifi => NetworkInterface.GetAllNetworkInterfaces().Any(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType == NetworkInterfaceType.Wireless80211);
    public async Task DownloadAsync(OfflineModel model, IProgress<double> progress, CancellationToken ct = default)
    {
        long completed = 0;
        foreach (var artifact in model.Artifacts)
        {
            var finalPath = ArtifactPath(model, artifact);
            // Files already in place still add their declared size, so progress resumes near where
            // an earlier attempt stopped.
            if (File.Exists(finalPath)) { completed += artifact.Bytes; continue; }
            Directory.CreateDirectory(Path.GetDirectoryName(finalPath)!);
            var partial = finalPath + ".partial";
            using var request = new HttpRequestMessage(HttpMethod.Get, artifact.DownloadUri);
            // Requests from the current partial length to the end. For example, a 40_000_000-byte
            // partial asks for bytes=40000000-.
            if (File.Exists(partial)) request.Headers.Range = new RangeHeaderValue(new FileInfo(partial).Length, null);
            using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
            response.EnsureSuccessStatusCode();
            // If the server ignores Range and answers 200, append is false: the partial is
            // truncated by FileMode.Create and received restarts from zero.
            var append = response.StatusCode == HttpStatusCode.PartialContent;
            var existing = append && File.Exists(partial) ? new FileInfo(partial).Length : 0L;
            using var input = await response.Content.ReadAsStreamAsync(ct);
            await using var output = new FileStream(partial, append ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.None, 1 << 20, true);
            var buffer = new byte[1 << 20]; long received = existing; int read;
            while ((read = await input.ReadAsync(buffer, ct)) > 0)
            {
                await output.WriteAsync(buffer.AsMemory(0, read), ct); received += read;
                // Declared sizes are estimates, such as metadata files counted as 1 byte, so the
                // ratio can pass 1. Math.Min caps it.
                progress.Report(Math.Min(1.0, (double)(completed + received) / model.Bytes));
            }
            await output.FlushAsync(ct);
            // The output is closed here because it was opened with FileShare.None. Reopening it
            // for hashing or moving it would fail while it is still open.
            await output.DisposeAsync();
            if (!string.IsNullOrWhiteSpace(artifact.Sha256))
            {
                using var sha = SHA256.Create(); await using var file = File.OpenRead(partial);
                // Convert.ToHexString returns uppercase, so the catalog hash is compared
                // case-insensitively.
                if (!Convert.ToHexString(await sha.ComputeHashAsync(file, ct)).Equals(artifact.Sha256, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("Model package integrity check failed.");
            }
            // Overwriting replaces any existing file at the final path. The file only gets its
            // final name after it passes the optional hash check.
            File.Move(partial, finalPath, true); completed += artifact.Bytes;
        }
        // Written after every artifact is in place. IsInstalled does not read this file.
        File.WriteAllText(Path.Combine(ModelRoot, model.Id, "installed.json"), JsonSerializer.Serialize(new { model.Id, model.DisplayName, InstalledAt = DateTimeOffset.UtcNow }));
        progress.Report(1.0);
    }
    public string PackagePath(string id) => Path.Combine(ModelRoot, id);
    /// <summary>
    /// For example, "onnx/encoder_model_quantized.onnx" in translate-en-zh maps to
    /// models\translate-en-zh\onnx\encoder_model_quantized.onnx on Windows.
    /// </summary>
    private string ArtifactPath(OfflineModel model, ModelArtifact artifact) => Path.Combine(PackagePath(model.Id), artifact.RelativePath.Replace('/', Path.DirectorySeparatorChar));
    private static IReadOnlyList<OfflineModel> BuildCatalog()
    {
        // Declares the encoder and decoder as half the pack size each, and the three metadata
        // files as 1 byte each. For 119_124_865, that gives two halves of 59_562_432 plus 3, which
        // is 119_124_867.
        OfflineModel Translation(string id, string display, string repository, long bytes) => new(id, display, bytes,
        [
            Artifact(repository, "onnx/encoder_model_quantized.onnx", bytes / 2),
            Artifact(repository, "onnx/decoder_model_quantized.onnx", bytes / 2),
            Artifact(repository, "tokenizer.json", 1), Artifact(repository, "config.json", 1), Artifact(repository, "generation_config.json", 1)
        ]);
        // Catalog order is the order in which the window lists the rows.
        return
        [
            new("speech-multilingual", "Multilingual Offline Speech Pack", 181_000_000, [Artifact("ggerganov/whisper.cpp", "ggml-small-q5_1.bin", 181_000_000)]),
            Translation("translate-en-zh", "Offline Translation Pack (EN ↔ ZH) · EN → ZH", "Xenova/opus-mt-en-zh", 119_124_592),
            Translation("translate-zh-en", "Offline Translation Pack (EN ↔ ZH) · ZH → EN", "Xenova/opus-mt-zh-en", 119_124_865),
            Translation("translate-mul-en", "Offline Translation Pack (Multilingual → EN)", "Xenova/opus-mt-mul-en", 117_980_739),
            Translation("translate-en-ja", "Offline Translation Pack (EN → JA)", "Xenova/opus-mt-en-jap", 98_562_786),
            Translation("translate-en-es", "Offline Translation Pack (EN → ES)", "Xenova/opus-mt-en-es", 119_006_287),
            Translation("translate-en-fr", "Offline Translation Pack (EN → FR)", "Xenova/opus-mt-en-fr", 112_740_751),
            Translation("translate-en-de", "Offline Translation Pack (EN → DE)", "Xenova/opus-mt-en-de", 111_148_798)
        ];
    }
    /// <summary>
    /// Built once on first use of the type and shared by every ModelManager instance.
    /// </summary>
    public static IReadOnlyList<OfflineModel> Catalog { get; } = BuildCatalog();
    /// <summary>One installable file of a pack, fetched from its model repository.</summary>
    internal static ModelArtifact Artifact(string repository, string path, long bytes = 1)
        => new(path, bytes, "", new Uri($"https://huggingface.co/{repository}/resolve/main/{path}"));
}
