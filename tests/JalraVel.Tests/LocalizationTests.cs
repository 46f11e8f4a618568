/*
 * Checks how Localization maps an installed culture onto its four supported cultures and how it
 * looks up strings. It also checks that the resources for each non-neutral culture hold exactly
 * the same keys as the neutral resources.
 */
using System.Collections;
using System.Globalization;
using System.Resources;
using JalraVel.Services;

namespace JalraVel.Tests;

public sealed class LocalizationTests
{
    [Theory]
    [InlineData("zh-TW", "zh-Hant")]
    [InlineData("zh-HK", "zh-Hant")]
    [InlineData("zh-Hant-MO", "zh-Hant")]
    [InlineData("zh-CN", "zh-Hans")]
    [InlineData("zh-SG", "zh-Hans")]
    [InlineData("ja-JP", "ja")]
    [InlineData("de-DE", "en")]
    [InlineData("", "en")]
    public void GetSupportedCultureName_MapsToOneOfFourCultures(string installed, string expected)
    {
        // Traditional Chinese regions and script map to zh-Hant, other Chinese regions to zh-Hans
        // and Japanese to ja; everything else, including the invariant culture from an empty name,
        // maps to en.
        Assert.Equal(expected, Localization.GetSupportedCultureName(CultureInfo.GetCultureInfo(installed)));
    }

    [Fact]
    public void Get_FormatsResourcesAndFallsBackToTheKey()
    {
        // An unknown key is returned unchanged instead of throwing.
        Assert.Equal("Missing_Key", Localization.Get("Missing_Key"));
        Assert.Contains("42", Localization.Get("Progress", 42));
        Assert.NotEqual("Status_Connected", Localization.Get("Status_Connected"));
    }

    [Fact]
    public void EveryCulture_HasEveryNeutralKey()
    {
        var resources = new ResourceManager("JalraVel.Properties.Resources", typeof(Localization).Assembly);
        // tryParents: false limits each set to the keys stored in that exact culture, so a missing
        // translation cannot be filled in from the neutral set.
        var keys = Keys(resources.GetResourceSet(CultureInfo.InvariantCulture, createIfNotExists: true, tryParents: false)!);
        Assert.Contains("DeviceVersion", keys);
        foreach (var culture in new[] { "zh-Hans", "zh-Hant", "ja" })
        {
            Assert.Equal(keys, Keys(resources.GetResourceSet(CultureInfo.GetCultureInfo(culture), createIfNotExists: true, tryParents: false)!));
        }
    }

    private static string[] Keys(ResourceSet set)
        => set.Cast<DictionaryEntry>().Select(entry => (string)entry.Key).Order().ToArray();
}
