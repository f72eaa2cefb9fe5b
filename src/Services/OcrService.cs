using Windows.Globalization;
using Windows.Graphics.Imaging;
using Windows.Media.Ocr;
using Windows.Storage;

namespace Simul.Services;

/// <summary>
/// Reads the text of an image file with Windows' own OCR, in the Source language when Windows has
/// it, else in the user's profile languages.
/// </summary>
public sealed class OcrService
{
    public async Task<string> ReadTextAsync(string imagePath, string sourceId)
    {
        var file = await StorageFile.GetFileFromPathAsync(Path.GetFullPath(imagePath));
        using var stream = await file.OpenAsync(FileAccessMode.Read);
        var decoder = await BitmapDecoder.CreateAsync(stream);
        using var bitmap = await decoder.GetSoftwareBitmapAsync();
        var engine = OcrEngine.TryCreateFromLanguage(new Language(sourceId)) ?? OcrEngine.TryCreateFromUserProfileLanguages()
            ?? throw new InvalidOperationException("No OCR language is installed in Windows.");
        return (await engine.RecognizeAsync(bitmap)).Text;
    }
}
