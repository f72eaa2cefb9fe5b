/*
 * Shows the text of an image next to its translation. Capture asks the screen capture service for
 * a region image path, and a null path means nothing to show. Choose Image takes a file from a
 * dialog instead. Either path goes to ShowAsync, which reads the text in the main window's Source
 * and translates it through the main window's locked Translate. The buttons come from
 * MainWindow.AddButton, so their labels use the main window's strings.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;
using Simul.Core;
using Simul.Services;

namespace Simul;

/// <summary>
/// Reads the text of a dragged screen region or of an image file, translates it from the main
/// window's current Source to its current Target and shows both.
/// </summary>
internal sealed class ScreenTranslateWindow : Window
{
    /// <summary>
    /// Read at each ShowAsync, so picker changes in the main window apply to the next image.
    /// </summary>
    private readonly MainWindow _main;
    private readonly ScreenCaptureService _screen = new();
    private readonly OcrService _ocr = new();
    private readonly TextBlock _original = new() { Foreground = Brushes.LightGray, TextWrapping = TextWrapping.Wrap, FontSize = 15, Margin = new Thickness(0, 12, 0, 12) };
    private readonly TextBlock _translation = new() { Foreground = Brushes.White, TextWrapping = TextWrapping.Wrap, FontSize = 18 };

    public ScreenTranslateWindow(MainWindow main, Strings strings)
    {
        _main = main;
        Title = strings["Screen"]; Width = 620; Height = 420; Owner = main;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = new SolidColorBrush(Color.FromRgb(5, 8, 15));
        var buttons = new StackPanel { Orientation = Orientation.Horizontal };
        // The property pattern runs ShowAsync only for a non-null path.
        main.AddButton("Capture", async () => { if (await _screen.CaptureRegionAsync(this) is { } path) await ShowAsync(path); }, buttons);
        main.AddButton("ChooseImage", async () =>
        {
            var dialog = new OpenFileDialog { Filter = "Images|*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.tif;*.tiff" };
            // ShowDialog returns true only when a file was confirmed.
            if (dialog.ShowDialog(this) == true) await ShowAsync(dialog.FileName);
        }, buttons);
        main.AddButton("Close", Close, buttons);
        var list = new StackPanel { Margin = new Thickness(24) };
        list.Children.Add(buttons); list.Children.Add(_original); list.Children.Add(_translation);
        Content = new ScrollViewer { Content = list, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    }

    private async Task ShowAsync(string imagePath)
    {
        try
        {
            var text = await _ocr.ReadTextAsync(imagePath, _main.SourceId);
            // Continues on the window's dispatcher after the await, where the text blocks can be
            // set.
            _original.Text = text;
            // Runs synchronously on the UI thread and may wait on the translator lock while a
            // session chunk is being translated.
            _translation.Text = _main.Translate(text);
        }
        catch (Exception ex) { _translation.Text = ex.Message; }
    }
}
