/*
 * ServiceWith copies the TinyPack folder under each given pack name in a fresh temporary model
 * root, so each test chooses which packs exist. The tests cover English to Traditional Chinese
 * with script conversion, Simplified to Traditional without a pack, a pair routed through two
 * packs, Cantonese rules, the missing-pack error, which pairs report an ONNX model, and blank
 * input.
 */
using Simul.Services;

namespace Simul.Tests;

/// <summary>
/// OfflineTranslationService over the tiny word-for-word pack of TinyPack (make_pack.py): hello ->
/// bonjour -> hallo, speak -> 说, language -> 语言.
/// </summary>
public class TranslationTests
{
    private static OfflineTranslationService ServiceWith(params string[] packs)
    {
        // A new root per service, so packs from one test never show up in another.
        var root = Directory.CreateTempSubdirectory("simul-models-").FullName;
        var pack = Path.Combine(AppContext.BaseDirectory, "TinyPack");
        foreach (var name in packs)
            foreach (var file in Directory.GetFiles(pack, "*", SearchOption.AllDirectories))
            {
                // Every pack name gets an identical copy of the same TinyPack files.
                var copy = Path.Combine(root, name, Path.GetRelativePath(pack, file));
                Directory.CreateDirectory(Path.GetDirectoryName(copy)!);
                File.Copy(file, copy);
            }
        return new OfflineTranslationService(root);
    }

    [Fact]
    public void EnglishToTraditionalChineseRunsThePackAndConvertsTheScript()
    {
        using var service = ServiceWith("translate-en-zh");
        // The pack gives 说 and 语言, the script step turns them into 說語言, and the double space
        // leaves no separator.
        Assert.Equal("說語言", service.Translate("speak  language", "en-US", "zh-Hant"));
    }

    [Fact]
    public void SimplifiedToTraditionalKeepsEachCharacterBesideItsOwnForm()
    {
        using var service = ServiceWith();
        // No pack is installed, so the conversion works per character.
        Assert.Equal("門口的長龍問題很難，風馬牛魚鳥飛", service.Translate("门口的长龙问题很难，风马牛鱼鸟飞", "zh-CN", "zh-Hant"));
    }

    [Fact]
    public void PairWithoutEnglishGoesThroughTwoPacks()
    {
        using var service = ServiceWith("translate-mul-en", "translate-en-fr");
        // "hello" goes through translate-mul-en to "bonjour", and the same table in
        // translate-en-fr turns that into "hallo", which shows both packs ran in order.
        Assert.Equal("hallo", service.Translate("hello", "ja-JP", "fr"));
    }

    [Fact]
    public void CantoneseToMandarinUsesTheRulesWithoutAPack()
    {
        using var service = ServiceWith();
        // No pack is present; the same rules give Simplified or Traditional output depending on
        // the target.
        Assert.Equal("他们今天不用上班", service.Translate("佢哋今日唔使返工", "yue-CN", "zh-Hans"));
        Assert.Equal("他們今天不用上班", service.Translate("佢哋今日唔使返工", "yue-CN", "zh-Hant"));
    }

    [Fact]
    public void MissingPackThrowsTheMissingPackMessage()
    {
        using var service = ServiceWith("translate-mul-en");
        // The first leg's pack exists, but the English to French pack is missing.
        var error = Assert.Throws<InvalidOperationException>(() => service.Translate("hello", "ja-JP", "fr"));
        Assert.Equal(OfflineTranslationService.MissingPackMessage, error.Message);
    }

    [Fact]
    public void OnnxModelIsAvailableForOnePackOnly()
    {
        using var service = ServiceWith("translate-en-zh", "translate-mul-en", "translate-en-fr");
        // Only English to Chinese reports a model: ja to fr is false though both of its packs
        // exist, and en to de has no pack.
        Assert.True(service.IsOnnxModelAvailable("en-US", "zh-Hant"));
        Assert.False(service.IsOnnxModelAvailable("ja-JP", "fr"));
        Assert.False(service.IsOnnxModelAvailable("en-US", "de"));
    }

    [Fact]
    public void BlankInputGivesEmptyText()
    {
        using var service = ServiceWith();
        // Whitespace-only input returns empty text even with no packs present.
        Assert.Equal("", service.Translate(" \n ", "en-US", "fr"));
    }
}
