namespace Brimelor.Core;

/// <summary>
/// Splits a product's displayed name into its part and the device it fits. The device starts at the first word,
/// after the first, that is a known brand ("iphone 13 pro max"); a name with no such word is one token with an
/// empty device.
/// </summary>
public static class CatalogNames
{
    /// <summary>The device brands, lowercase; a word equal to one starts the device.</summary>
    private static readonly string[] DeviceBrands =
    [
        "samsung", "iphone", "redmi", "xiaomi", "poco", "tecno", "infinix", "itel",
        "oppo", "realme", "vivo", "huawei", "honor", "nokia", "motorola", "lenovo",
        "zte", "alcatel", "google", "oneplus",
    ];

    /// <summary>
    /// Splits a displayed name into its part and its device. A splitting name's device keeps the name's own words;
    /// a name with none is its whole self and no device.
    /// </summary>
    public static (string Part, string Device) SplitPartAndDevice(string name)
    {
        // Only ' ' separates words, so runs of spaces give no empty words. A tab stays inside a
        // word, and that word then matches no brand.
        var words = name.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        for (var i = 1; i < words.Length; i++) // word 0 never starts the device: an empty part has nothing to display
        {
            // A word must equal a brand in full once lowercased. "iPhone" matches, but "iPhone13"
            // does not.
            if (Array.IndexOf(DeviceBrands, words[i].ToLowerInvariant()) >= 0)
            {
                // "screen protector iphone 13" gives ("screen protector", "iphone 13"). Both
                // halves are rejoined with single spaces.
                return (string.Join(' ', words[..i]), string.Join(' ', words[i..]));
            }
        }

        // No brand was found, so the name comes back as given, including any extra or edge spaces.
        return (name, string.Empty);
    }
}
