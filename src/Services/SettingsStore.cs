/*
 * Keeps trial usage, licence state and display preferences in a JSON file under the user's local
 * application data folder. The constructor loads the file and rechecks any stored licence code.
 * Every public setter writes the whole file at once.
 */
using System; using System.IO; using System.Text.Json; using Simul.Core;
namespace Simul.Services;
public sealed class SettingsStore : IUsageStore
{
    private sealed class Data
    {
        public string? TrialDay { get; set; }
        public double TrialSeconds { get; set; }
        public bool Unlocked { get; set; }
        public string? LicenseCode { get; set; }
        public double FontSize { get; set; } = 28;
        public bool ShowOriginal { get; set; } = true;
    public string UiLanguage { get; set; } = "auto";
    }
    private readonly string _path;
    private Data _data;
    public SettingsStore()
    {
        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Simul");
        Directory.CreateDirectory(folder);
        _path = Path.Combine(folder, "settings.json");
        // A missing, unreadable or malformed file, or JSON null, falls back to defaults such as
        // font size 28 and UI language "auto".
        try { _data = File.Exists(_path) ? JsonSerializer.Deserialize<Data>(File.ReadAllText(_path)) ?? new Data() : new Data(); } catch { _data = new Data(); }
        // A stored code that still verifies sets Unlocked directly on the data, without writing
        // the file again.
        if (!string.IsNullOrWhiteSpace(_data.LicenseCode) && LicenseService.VerifyActivationCode(_data.LicenseCode, out _)) _data.Unlocked = true;
    }
    public string? Day { get => _data.TrialDay; set { _data.TrialDay = value; Save(); } }
    public double Seconds { get => _data.TrialSeconds; set { _data.TrialSeconds = value; Save(); } }
    public bool Unlocked { get => _data.Unlocked; private set { _data.Unlocked = value; Save(); } }
    public double FontSize { get => _data.FontSize; set { _data.FontSize = value; Save(); } }
    public bool ShowOriginal { get => _data.ShowOriginal; set { _data.ShowOriginal = value; Save(); } }
    public string UiLanguage { get => _data.UiLanguage; set { _data.UiLanguage = value; Save(); } }
    /// <summary>
    /// Returns false and changes nothing if the code fails verification. Otherwise it stores the
    /// trimmed code, and the Unlocked setter then saves both values.
    /// </summary>
    public bool Activate(string code)
    {
        if (!LicenseService.VerifyActivationCode(code, out _)) return false;
        _data.LicenseCode = code.Trim(); Unlocked = true; return true;
    }
    /// <summary>
    /// Writes to a temp file and then moves it over the real file, so an interrupted write cannot
    /// leave settings.json half-written.
    /// </summary>
    private void Save() { var tmp = _path + ".tmp"; File.WriteAllText(tmp, JsonSerializer.Serialize(_data, new JsonSerializerOptions { WriteIndented = true })); File.Move(tmp, _path, true); }
}
