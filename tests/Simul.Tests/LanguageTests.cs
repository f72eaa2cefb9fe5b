/*
 * Checks that DetectUiLanguage maps a given culture to a UI language, with zh-HK going to
 * Traditional Chinese like zh-TW, and that the Strings indexer returns a missing key unchanged.
 */
using System.Globalization;
using Simul.Core;

namespace Simul.Tests;

public class LanguageTests
{
    [Theory]
    [InlineData("zh-TW", UiLanguage.TraditionalChinese)]
    [InlineData("zh-HK", UiLanguage.TraditionalChinese)]
    [InlineData("zh-CN", UiLanguage.SimplifiedChinese)]
    [InlineData("en-US", UiLanguage.English)]
    public void UiLanguageFollowsTheCulture(string culture, UiLanguage expected) => Assert.Equal(expected, Languages.DetectUiLanguage(new CultureInfo(culture)));

    [Fact]
    public void UnknownStringKeyReturnsItself() => Assert.Equal("NoSuchKey", new Strings()["NoSuchKey"]);
}
