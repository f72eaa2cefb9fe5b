/*
 * Builds a window that lists every catalog model with its install state and a download button, and
 * rebuilds the whole list after each successful download. The constructor stores the shared
 * ModelManager and calls Render. Render clears the panel, then recreates the header text and one
 * row per model. Each button's click handler checks the network, asks for confirmation when Wi‑Fi
 * is not detected, and then awaits DownloadAsync while that row's progress bar fills. A failed
 * download re-enables the button and shows the exception message.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Simul.Services;

namespace Simul;

/// <summary>
/// Model manager is intentionally lightweight: download assets and
/// report what is installed.
/// </summary>
internal sealed class ModelManagerWindow : Window
{
    private readonly ModelManager _manager;
    private readonly StackPanel _list = new();
    public ModelManagerWindow(ModelManager manager)
    {
        _manager = manager;
        Title = "Offline language models"; Width = 620; Height = 380;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = new SolidColorBrush(Color.FromRgb(5, 8, 15)); Content = _list;
        _list.Margin = new Thickness(24); Render();
    }
    private void Render()
    {
        _list.Children.Clear();
        _list.Children.Add(new TextBlock { Text = "OFFLINE LANGUAGE MODELS", Foreground = new SolidColorBrush(Color.FromRgb(56, 189, 248)), FontWeight = FontWeights.Bold, FontSize = 17 });
        _list.Children.Add(new TextBlock { Text = "Download once on Wi‑Fi. Recognition and translation then run from %LOCALAPPDATA%\\Simul\\models with 0 B/s outbound traffic.", Foreground = Brushes.LightGray, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 16) });
        foreach (var model in ModelManager.Catalog)
        {
            var row = new DockPanel { Margin = new Thickness(0, 5, 0, 5) };
            // IsInstalled only checks that each artifact file exists. Installed packs get a
            // disabled "Installed" button, so only missing packs can start a download.
            var button = new Button { Content = _manager.IsInstalled(model) ? "Installed" : "Download", IsEnabled = !_manager.IsInstalled(model), Tag = model, Width = 100 };
            var progress = new ProgressBar { Minimum = 0, Maximum = 100, Height = 5, Margin = new Thickness(0, 5, 0, 0), Visibility = Visibility.Collapsed };
            button.Click += async (_, _) =>
            {
                // With no network the handler returns before disabling the button or showing
                // progress, so the row stays unchanged.
                if (!_manager.HasNetwork) { MessageBox.Show(this, "No network connection. Existing models remain available offline."); return; }
                if (!_manager.IsLikelyWifi && MessageBox.Show(this, "Wi‑Fi was not detected. Continue downloading this large model?", "Confirm download", MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;
                button.IsEnabled = false; progress.Visibility = Visibility.Visible;
                // DownloadAsync reports fractions from 0 to 1, which are scaled to the bar's 0–100
                // range. Progress<T> posts each report to the context it was created on, here the
                // UI thread. After success, Render rebuilds every row so this button reappears as
                // "Installed".
                try { await _manager.DownloadAsync(model, new Progress<double>(p => progress.Value = p * 100)); Render(); }
                catch (Exception ex) { button.IsEnabled = true; MessageBox.Show(this, ex.Message, "Download failed", MessageBoxButton.OK, MessageBoxImage.Error); }
            };
            DockPanel.SetDock(button, Dock.Right); row.Children.Add(button);
            var text = new StackPanel(); text.Children.Add(new TextBlock { Text = model.DisplayName, Foreground = Brushes.White, FontWeight = FontWeights.SemiBold });
            // Size uses decimal megabytes with integer division, so 181_000_000 bytes shows as
            // "181 MB" and 98_562_786 shows as "98 MB".
            text.Children.Add(new TextBlock { Text = $"{model.Bytes / 1_000_000} MB", Foreground = Brushes.Gray, FontSize = 11 }); text.Children.Add(progress);
            row.Children.Add(text); _list.Children.Add(row);
        }
    }
}
