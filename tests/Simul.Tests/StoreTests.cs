/*
 * Each meter takes a clock lambda over _now, so a test moves time by assigning the field.
 * FreshStore deletes the settings file under the data folder that TestSetup points at the
 * temporary folder.
 */
using System.Security.Cryptography;
using Simul.Core;
using Simul.Services;

namespace Simul.Tests;

/// <summary>
/// The daily allowance, activation and settings over the one settings.json of the test run, so
/// these run one at a time, each from a fresh file.
/// </summary>
[Collection("settings.json")]
public class StoreTests
{
    /// <summary>
    /// A new instance per test, so each test starts from the same moment.
    /// </summary>
    private DateTimeOffset _now = new(2026, 12, 14, 10, 0, 0, TimeSpan.Zero);

    private static SettingsStore FreshStore()
    {
        if (File.Exists(SettingsPath)) File.Delete(SettingsPath);
        return new SettingsStore();
    }

    private static string SettingsPath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Simul", "settings.json");

    [Fact]
    public void AllowanceRunsOutUnlessUnlocked()
    {
        var meter = new UsageMeter(FreshStore(), () => _now);
        // 599 seconds of use still allows a start.
        meter.Begin(); _now = _now.AddSeconds(599); meter.Checkpoint();
        Assert.True(meter.CanStart(false));
        // The 600th second ends it unless unlocked.
        _now = _now.AddSeconds(1); meter.Checkpoint();
        Assert.False(meter.CanStart(false));
        Assert.True(meter.CanStart(true));
    }

    [Fact]
    public void TotalSavedOnAnotherDayDoesNotCount()
    {
        var store = FreshStore();
        // A total saved under the previous day is ignored, so the full allowance remains.
        store.Day = "2026-12-13"; store.Seconds = 500;
        Assert.Equal(UsageMeter.DailyFreeSeconds, new UsageMeter(store, () => _now).RemainingSeconds);
    }

    [Fact]
    public void UsedSecondsSurviveANewStore()
    {
        var meter = new UsageMeter(FreshStore(), () => _now);
        meter.Begin(); _now = _now.AddSeconds(120); meter.End();
        // A new store reads the 120 seconds that End saved.
        Assert.Equal(120, new UsageMeter(new SettingsStore(), () => _now).UsedSeconds);
    }

    [Fact]
    public void ActivateRefusesACodeNotSignedByTheEmbeddedKey()
    {
        var store = FreshStore();
        using var key = RSA.Create(2048);
        var code = LicenseService.CreateForTest(new LicensePayload("simul", "TEST-1", "2026-12-14T00:00:00Z", "lifetime"), key);
        // The code is signed by a key generated here, not the embedded one, so it is refused.
        Assert.False(store.Activate(code));
        Assert.False(store.Activate(""));
        Assert.False(store.Unlocked);
        // A reloaded store is locked too, so a refused code leaves nothing saved.
        Assert.False(new SettingsStore().Unlocked);
    }

    [Fact]
    public void SettingsSurviveANewStore()
    {
        var store = FreshStore();
        store.FontSize = 40; store.ShowOriginal = false; store.UiLanguage = nameof(UiLanguage.TraditionalChinese);
        var reloaded = new SettingsStore();
        Assert.Equal(40, reloaded.FontSize);
        Assert.False(reloaded.ShowOriginal);
        Assert.Equal("TraditionalChinese", reloaded.UiLanguage);
    }

    [Fact]
    public void MalformedSettingsGiveTheDefaults()
    {
        // Writes a real file first, so the malformed text replaces saved settings and the defaults
        // must come from parsing failure.
        FreshStore().FontSize = 40;
        File.WriteAllText(SettingsPath, "{ not json");
        var store = new SettingsStore();
        Assert.Equal(28, store.FontSize);
        Assert.True(store.ShowOriginal);
        Assert.Equal("auto", store.UiLanguage);
        Assert.False(store.Unlocked);
    }
}
