/*
 * Lets XAML fetch a localized string by key, looked up when the markup is loaded.
 */
using System.Windows.Markup;

namespace JalraVel.Services;

public sealed class LocExtension : MarkupExtension
{
    public LocExtension(string key)
    {
        Key = key;
    }

    public string Key { get; }

    public override object ProvideValue(IServiceProvider serviceProvider)
    {
        return Localization.Get(Key);
    }
}
