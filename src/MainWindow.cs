/*
 * Runs one capture session at a time and shows its captions under a toolbar of pickers and
 * buttons. StartOrStop creates a channel that the capture's chunk event writes into, and one
 * background reader passes each chunk through recognition and translation, adds a caption on the
 * dispatcher, and in Speak mode reads the translation aloud. Stop cancels the session token,
 * completes the channel and halts capture, timer and meter. The Stop button, a capture failure, a
 * timer tick after the allowance runs out and closing the window all lead to Stop. Render rebuilds
 * the whole toolbar from the fields whenever state changes.
 */
using System.Threading.Channels;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Simul.Core;
using Simul.Models;
using Simul.Services;

namespace Simul;

/// <summary>
/// Main window: Listen and Speak For Me sessions with captions, the daily allowance, models,
/// screen translation, unlock and settings. The toolbar is rebuilt when the UI language changes.
/// </summary>
internal sealed class MainWindow : Window
{
    private readonly Strings _strings = new();
    private readonly SettingsStore _settings = new();
    private readonly ModelManager _models = new();
    private readonly OfflineTranslationService _translator;
    private readonly SpeechRecognitionService _recognizer;
    private readonly AudioCaptureService _capture = new();
    private readonly SpeechOutputService _speech = new();
    private readonly UsageMeter _meter;
    /// <summary>
    /// Runs only while a session is active; each tick books elapsed time in the meter and ends the
    /// session once the meter refuses a start.
    /// </summary>
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(1) };
    /// <summary>
    /// Read once at construction; _playTo indexes it, and the speech call falls back to an empty id
    /// when the index is past the end, as with no devices.
    /// </summary>
    private readonly IReadOnlyList<OutputDeviceInfo> _devices;
    private readonly List<CaptionLine> _lines = new();
    private readonly WrapPanel _bar = new();
    private readonly StackPanel _captions = new();
    private readonly ScrollViewer _scroll = new() { VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    private readonly TextBlock _status = new() { Foreground = Brushes.LightGray, Margin = new Thickness(0, 8, 0, 0) };
    private AppMode _mode = AppMode.Listen;
    private AudioInputKind _input = AudioInputKind.ComputerAudio;
    /// <summary>
    /// Indexes into Languages.Sources, Languages.Targets and _devices; all start at 0 and are held
    /// only in memory, not in the settings store.
    /// </summary>
    private int _source, _target, _playTo;
    /// <summary>
    /// Non-null only during a session; the capture handler writes through ?. so chunks that arrive
    /// after Stop clears it are dropped.
    /// </summary>
    private Channel<byte[]>? _chunks;
    /// <summary>
    /// Non-null exactly while a session runs; Render and StartOrStop test it to choose between
    /// Start and Stop.
    /// </summary>
    private CancellationTokenSource? _session;
    /// <summary>
    /// When set, the error replaces the status text until the next start clears it.
    /// </summary>
    private string? _error;

    public MainWindow()
    {
        _translator = new OfflineTranslationService(_models.ModelRoot);
        _recognizer = new SpeechRecognitionService(_models);
        _meter = new UsageMeter(_settings);
        _devices = _speech.GetOutputDevices();
        // Runs before Render so the first toolbar is built in the saved or detected UI language.
        ApplyUiLanguage();
        Title = "Simul"; Width = 980; Height = 640;
        Background = new SolidColorBrush(Color.FromRgb(5, 8, 15));
        var root = new DockPanel { Margin = new Thickness(16) };
        DockPanel.SetDock(_bar, Dock.Top); root.Children.Add(_bar);
        DockPanel.SetDock(_status, Dock.Bottom); root.Children.Add(_status);
        _scroll.Content = _captions; root.Children.Add(_scroll);
        Content = root;
        // Raised by the capture service; TryWrite on an unbounded channel does not block, and it
        // returns false once Stop has completed the writer.
        _capture.PcmChunkReady += (_, chunk) => _chunks?.Writer.TryWrite(chunk);
        // BeginInvoke moves Stop and the message onto the UI thread, since the failure may be
        // raised off it.
        _capture.CaptureFailed += (_, ex) => Dispatcher.BeginInvoke(() => { Stop(); ShowError(ex.Message); });
        // Checkpoint books the time since the last tick; a refused start stops the session,
        // otherwise the remaining minutes are refreshed.
        _timer.Tick += (_, _) => { _meter.Checkpoint(); if (!_meter.CanStart(_settings.Unlocked)) Stop(); else UpdateStatus(); };
        // Stop runs first so the reader is cancelled and capture halted before the services it
        // uses are disposed.
        Closed += (_, _) => { Stop(); _capture.Dispose(); _speech.Dispose(); _recognizer.Dispose(); _translator.Dispose(); };
        Render(); RenderCaptions(); UpdateStatus();
    }

    /// <summary>
    /// Translates from the current Source to the current Target. Sessions and the Screen window
    /// share the service, which is not thread-safe.
    /// </summary>
    internal string Translate(string text)
    {
        // The lock serializes the session reader thread and the Screen window. _target is read at
        // call time, so a Target changed mid-session applies from the next chunk.
        lock (_translator) return _translator.Translate(text, SourceId, Languages.Targets[_target].Id);
    }

    internal string SourceId => Languages.Sources[_source].Id;

    /// <summary>
    /// Falls back to the detected system language when the saved value does not parse as a
    /// UiLanguage name, as with the "auto" choice.
    /// </summary>
    private void ApplyUiLanguage() => _strings.Language = Enum.TryParse<UiLanguage>(_settings.UiLanguage, out var ui) ? ui : Languages.DetectUiLanguage();

    private void Render()
    {
        // Clearing drops the old controls together with their handlers, so every label and the
        // Start/Stop caption follow the current state.
        _bar.Children.Clear();
        _bar.Children.Add(new TextBlock { Text = _strings["Offline"], Foreground = new SolidColorBrush(Color.FromRgb(56, 189, 248)), FontWeight = FontWeights.Bold, FontSize = 17, Margin = new Thickness(0, 0, 16, 8) });
        // The picked index is cast to the enum, so the list order must match AppMode: index 0 is
        // Listen, index 1 is SpeakForMe.
        AddPick([_strings["Listen"], _strings["Speak"]], (int)_mode, i => _mode = (AppMode)i);
        AddPick([_strings["ComputerAudio"], _strings["Microphone"]], (int)_input, i => _input = (AudioInputKind)i);
        AddLabel("Source"); AddPick(Languages.Sources.Select(x => x.DisplayName(_strings.Language)), _source, i => _source = i);
        AddLabel("Target"); AddPick(Languages.Targets.Select(x => x.DisplayName(_strings.Language)), _target, i => _target = i);
        AddLabel("PlayTo"); AddPick(_devices.Select(x => x.Name), _playTo, i => _playTo = i);
        // The key follows the session: a running session shows Stop, and the same handler ends it.
        AddButton(_session is null ? "Start" : "Stop", StartOrStop);
        AddButton("Models", () => new ModelManagerWindow(_models) { Owner = this }.ShowDialog());
        // Opened modeless; it translates through this window's Translate and SourceId, so it
        // follows the current pickers.
        AddButton("Screen", () => new ScreenTranslateWindow(this, _strings).Show());
        AddButton("Unlock", ShowUnlock);
        var original = new CheckBox { Content = _strings["Original"], IsChecked = _settings.ShowOriginal, Foreground = Brushes.White, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 8) };
        original.Click += (_, _) => { _settings.ShowOriginal = original.IsChecked == true; RenderCaptions(); };
        _bar.Children.Add(original);
        var size = new Slider { Minimum = 14, Maximum = 64, Value = _settings.FontSize, Width = 120, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 8) };
        size.ValueChanged += (_, e) => { _settings.FontSize = e.NewValue; RenderCaptions(); };
        _bar.Children.Add(size);
        // "auto" follows the system; the others are UiLanguage names. The first three targets are
        // the same three languages in UiLanguage order, so they name the choices.
        string[] choices = ["auto", .. Enum.GetNames<UiLanguage>()];
        // Math.Max maps a saved value not in choices to Auto: "auto" gives index 0, and an unknown
        // string gives IndexOf -1, which becomes 0.
        AddPick(["Auto", .. Languages.Targets.Take(3).Select(x => x.DisplayName(_strings.Language))], Math.Max(0, Array.IndexOf(choices, _settings.UiLanguage)), i =>
        {
            // Render rebuilds the toolbar, this picker included, so every label switches to the
            // new language.
            _settings.UiLanguage = choices[i]; ApplyUiLanguage(); Render(); UpdateStatus();
        });
    }

    private void AddLabel(string key) => _bar.Children.Add(new TextBlock { Text = _strings[key], Foreground = Brushes.LightGray, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 8) });

    private void AddPick(IEnumerable<string> items, int selected, Action<int> changed)
    {
        var box = new ComboBox { ItemsSource = items.ToList(), SelectedIndex = selected, MinWidth = 100, Margin = new Thickness(0, 0, 8, 8) };
        // SelectedIndex becomes -1 when the selection is cleared; the guard keeps that out of the
        // callbacks, which use it as a list index.
        box.SelectionChanged += (_, _) => { if (box.SelectedIndex >= 0) changed(box.SelectedIndex); };
        _bar.Children.Add(box);
    }

    /// <summary>
    /// Internal so ScreenTranslateWindow builds its buttons the same way; the label is looked up
    /// through _strings, and the toolbar is the default panel.
    /// </summary>
    internal void AddButton(string key, Action click, Panel? panel = null)
    {
        var button = new Button { Content = _strings[key], Padding = new Thickness(12, 4, 12, 4), Margin = new Thickness(0, 0, 8, 8) };
        button.Click += (_, _) => click();
        (panel ?? _bar).Children.Add(button);
    }

    private void StartOrStop()
    {
        if (_session is not null) { Stop(); return; }
        _error = null;
        // A spent allowance keeps the session from starting; UpdateStatus then shows the remaining
        // minutes.
        if (!_meter.CanStart(_settings.Unlocked)) { UpdateStatus(); return; }
        // Speak For Me records from the microphone whatever the input picker says.
        var speak = _mode == AppMode.SpeakForMe;
        var session = new CancellationTokenSource();
        var chunks = Channel.CreateUnbounded<byte[]>(new UnboundedChannelOptions { SingleReader = true });
        // Assigned before capture starts so the first chunks find the channel.
        _chunks = chunks;
        try { _capture.Start(speak ? AudioInputKind.Microphone : _input); }
        catch (Exception ex) { _chunks = null; ShowError(ex.Message); return; }
        _session = session;
        // One reader takes the chunks in order, off the UI thread.
        _ = Task.Run(async () =>
        {
            // ReadAllAsync ends when Stop cancels the token. Awaiting HandleAsync inside the loop
            // handles chunks one at a time in arrival order, while later chunks queue in the
            // channel.
            try { await foreach (var chunk in chunks.Reader.ReadAllAsync(session.Token)) await HandleAsync(chunk, speak, session.Token); }
            catch (OperationCanceledException) { }
        });
        // The meter and timer start only after capture has started.
        _meter.Begin(); _timer.Start();
        Render(); UpdateStatus();
    }

    private async Task HandleAsync(byte[] chunk, bool speak, CancellationToken token)
    {
        try
        {
            // Used only for the speech locale; Translate reads _target again on its own.
            var target = Languages.Targets[_target];
            var text = await _recognizer.RecognizeAsync(chunk, SourceId, token);
            // Blank recognition, such as silence, adds no caption.
            if (string.IsNullOrWhiteSpace(text)) return;
            var translation = Translate(text);
            // _lines is touched only on the UI thread, and awaiting the invoke puts the caption on
            // screen before speech starts.
            await Dispatcher.InvokeAsync(() => { _lines.Add(new CaptionLine(text, translation, DateTimeOffset.Now)); RenderCaptions(); });
            // The callback lets the speech service set the capture's EchoGate while it plays.
            if (speak) await _speech.SpeakAsync(translation, Languages.RecognitionLocale(target.Id), _devices.ElementAtOrDefault(_playTo)?.Id ?? "", gate => _capture.EchoGate = gate, token);
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { await Dispatcher.InvokeAsync(() => ShowError(ex.Message)); }
    }

    private void Stop()
    {
        // A second call does nothing, so the timer, the failure handler and Closed can all call
        // it.
        if (_session is null) return;
        _session.Cancel(); _session = null;
        // Completing the writer drops any later chunks from the capture event.
        _chunks?.Writer.TryComplete(); _chunks = null;
        _capture.Stop(); _timer.Stop(); _meter.End();
        Render(); UpdateStatus();
    }

    private void ShowError(string message) { _error = message; UpdateStatus(); }

    /// <summary>
    /// Unlocked shows Ready; otherwise the allowance is shown in minutes through Math.Ceiling.
    /// </summary>
    private void UpdateStatus() => _status.Text = _error ?? (_settings.Unlocked ? _strings["Ready"] : string.Format(_strings["Remaining"], (int)Math.Ceiling(_meter.RemainingSeconds / 60)));

    private void RenderCaptions()
    {
        // Rebuilds every caption line, so font size and the Original toggle apply to the whole
        // history.
        _captions.Children.Clear();
        foreach (var line in _lines)
        {
            if (_settings.ShowOriginal) _captions.Children.Add(new TextBlock { Text = line.Source, Foreground = Brushes.Gray, FontSize = _settings.FontSize, TextWrapping = TextWrapping.Wrap });
            _captions.Children.Add(new TextBlock { Text = line.Translation, Foreground = Brushes.White, FontSize = _settings.FontSize, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 12) });
        }
        // Keeps the newest caption in view.
        _scroll.ScrollToEnd();
    }

    private void ShowUnlock()
    {
        var panel = new StackPanel { Margin = new Thickness(16) };
        var code = new TextBox { Margin = new Thickness(0, 0, 0, 8) };
        var message = new TextBlock { Foreground = Brushes.LightGray, TextWrapping = TextWrapping.Wrap };
        panel.Children.Add(code);
        AddButton("Unlock", () =>
        {
            var activated = _settings.Activate(code.Text);
            message.Text = activated ? _strings["Activated"] : "This activation code was not accepted.";
            // Refreshes the status so a successful activation switches it to Ready.
            UpdateStatus();
        }, panel);
        panel.Children.Add(message);
        // ShowDialog blocks until this dialog closes and reuses the main window's background.
        new Window { Title = _strings["Unlock"], Width = 440, Height = 190, Owner = this, WindowStartupLocation = WindowStartupLocation.CenterOwner, Background = Background, Content = panel }.ShowDialog();
    }
}
