/*
 * Picks one of four UI cultures from the operating system's installed UI language and looks up
 * resource strings for it, falling back to English and then to the key itself. Initialize sets the
 * process-wide UI culture; until it runs, UiCulture is the invariant culture.
 */
using System.Globalization;
using System.Resources;

namespace JalraVel.Services;

public static class Localization
{
    private static readonly ResourceManager Resources = new("JalraVel.Properties.Resources", typeof(Localization).Assembly);

    public static CultureInfo UiCulture { get; private set; } = CultureInfo.InvariantCulture;

    public static void Initialize()
    {
        UiCulture = CultureInfo.GetCultureInfo(GetSupportedCultureName(CultureInfo.InstalledUICulture));
        CultureInfo.CurrentUICulture = UiCulture;
        CultureInfo.DefaultThreadCurrentUICulture = UiCulture;
    }

    /// <summary>
    /// Traditional Chinese is tested before the general zh prefix, so zh-TW, zh-HK and zh-Hant-TW
    /// map to zh-Hant, zh-CN to zh-Hans, ja-JP to ja, and anything else, e.g. fr-FR, to en.
    /// </summary>
    public static string GetSupportedCultureName(CultureInfo installed)
    {
        var name = installed.Name;
        if (name.StartsWith("zh-Hant", StringComparison.OrdinalIgnoreCase) ||
            name.Equals("zh-TW", StringComparison.OrdinalIgnoreCase) ||
            name.Equals("zh-HK", StringComparison.OrdinalIgnoreCase))
        {
            return "zh-Hant";
        }

        if (name.StartsWith("zh", StringComparison.OrdinalIgnoreCase))
        {
            return "zh-Hans";
        }

        if (name.StartsWith("ja", StringComparison.OrdinalIgnoreCase))
        {
            return "ja";
        }

        return "en";
    }

    public static string Get(string key, params object[] arguments)
    {
        var template = Resources.GetString(key, UiCulture)
            ?? Resources.GetString(key, CultureInfo.GetCultureInfo("en"))
            ?? key;
        // Arguments are formatted with UiCulture; with none the template is returned unformatted,
        // so literal braces stay as written.
        return arguments.Length == 0 ? template : string.Format(UiCulture, template, arguments);
    }
}
