/*
 * Lets the user drag a rectangle on a dimmed overlay that covers the whole desktop, then saves
 * that screen area as a PNG in the temp folder and returns its path. CaptureRegionAsync shows
 * RegionPickerWindow as a modal dialog owned by the caller's window. It reads the picked region in
 * device-independent screen units, scales it to physical pixels with the owner's DPI, and copies
 * those pixels from the screen. The picker reports a region only after a full left-button drag,
 * while Escape or closing it yields no path.
 */
using System; using System.IO; using System.Threading.Tasks; using System.Windows; using System.Windows.Controls; using System.Windows.Media; using System.Windows.Media.Imaging; using Graphics = System.Drawing.Graphics;
namespace Simul.Services;
public sealed class ScreenCaptureService
{
    public async Task<string?> CaptureRegionAsync(Window owner)
    {
        var picker = new RegionPickerWindow { Owner = owner };
        // A cancelled dialog, or a selection under 4 units wide or high, returns null, so a click
        // without a real drag creates no file.
        if (picker.ShowDialog() != true || picker.SelectedRegion.Width < 4 || picker.SelectedRegion.Height < 4) return null;
        var scale = GetScale(owner);
        // Converts WPF units to physical pixels using the owner's DPI. At 150% scaling, a
        // selection at X=100 with width 200 becomes X=150 with width 300.
        var r = new System.Drawing.Rectangle((int)Math.Round(picker.SelectedRegion.X * scale.DpiScaleX), (int)Math.Round(picker.SelectedRegion.Y * scale.DpiScaleY), (int)Math.Round(picker.SelectedRegion.Width * scale.DpiScaleX), (int)Math.Round(picker.SelectedRegion.Height * scale.DpiScaleY));
        // The GUID makes each name unique. The file is not deleted here, so it belongs to whoever
        // receives the path.
        var path = Path.Combine(Path.GetTempPath(), $"simul-ocr-{Guid.NewGuid():N}.png");
        using var bmp = new System.Drawing.Bitmap(r.Width, r.Height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        using var g = Graphics.FromImage(bmp);
        g.CopyFromScreen(r.Left, r.Top, 0, 0, r.Size, System.Drawing.CopyPixelOperation.SourceCopy);
        bmp.Save(path, System.Drawing.Imaging.ImageFormat.Png);
        await Task.CompletedTask;
        return path;
    }
    private static DpiScale GetScale(Visual visual) => VisualTreeHelper.GetDpi(visual);
}
internal sealed class RegionPickerWindow : Window
{
    private readonly Canvas _canvas = new();
    private readonly System.Windows.Shapes.Rectangle _selection = new() { Stroke = new SolidColorBrush(Color.FromRgb(56, 189, 248)), StrokeThickness = 2, Fill = new SolidColorBrush(Color.FromArgb(45, 56, 189, 248)) };
    private Point _start;
    public Rect SelectedRegion { get; private set; }
    public RegionPickerWindow() { WindowStyle = WindowStyle.None; AllowsTransparency = true; Background = new SolidColorBrush(Color.FromArgb(55, 0, 0, 0)); Topmost = true; ShowInTaskbar = false; Left = SystemParameters.VirtualScreenLeft; Top = SystemParameters.VirtualScreenTop; Width = SystemParameters.VirtualScreenWidth; Height = SystemParameters.VirtualScreenHeight; Cursor = System.Windows.Input.Cursors.Cross; Content = _canvas; _canvas.Children.Add(_selection); _selection.Visibility = Visibility.Collapsed;
        // Capturing the mouse keeps move and button-up events coming to this window while the drag
        // is in progress.
        MouseLeftButtonDown += (_, e) => { _start = e.GetPosition(this); _selection.Visibility = Visibility.Visible; CaptureMouse(); };
        MouseMove += (_, e) => { if (IsMouseCaptured) Draw(_start, e.GetPosition(this)); };
        // Adds Left and Top, which are set to the virtual-screen origin, to turn window-relative
        // points into absolute screen coordinates. Setting DialogResult to true closes the dialog.
        MouseLeftButtonUp += (_, e) => { if (!IsMouseCaptured) return; var p = e.GetPosition(this); ReleaseMouseCapture(); Draw(_start, p); SelectedRegion = new Rect(Math.Min(_start.X, p.X) + Left, Math.Min(_start.Y, p.Y) + Top, Math.Abs(p.X - _start.X), Math.Abs(p.Y - _start.Y)); DialogResult = true; };
        // Setting DialogResult to false closes the window, so ShowDialog returns false and no
        // capture happens.
        KeyDown += (_, e) => { if (e.Key == System.Windows.Input.Key.Escape) DialogResult = false; };
    }
    private void Draw(Point a, Point b) { Canvas.SetLeft(_selection, Math.Min(a.X, b.X)); Canvas.SetTop(_selection, Math.Min(a.Y, b.Y)); _selection.Width = Math.Abs(b.X - a.X); _selection.Height = Math.Abs(b.Y - a.Y); }
}
