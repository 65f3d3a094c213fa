/*
 * Holds a shop's name, phone, footer text and images, together with the rules that normalise them.
 * The StoreSettings constructor passes each argument through StoreSettingsRules, so a built
 * instance has a trimmed name of 1 to 40 characters and a phone and footer that are null or
 * trimmed non-empty text within their limits. Its images are null or copies of non-empty arrays of
 * at most 1 MiB that start with a PNG or JPEG marker. Any failing rule throws ArgumentException
 * out of the constructor.
 */
using System.Linq;

namespace Brimelor.Core;

public sealed class StoreSettings
{
    public StoreSettings(string shopName, string? shopPhone, string? footer, byte[]? logoPng = null, byte[]? stampPng = null, byte[]? signaturePng = null)
    {
        ShopName = StoreSettingsRules.NormalizeShopName(shopName);
        ShopPhone = StoreSettingsRules.NormalizeShopPhone(shopPhone);
        Footer = StoreSettingsRules.NormalizeFooter(footer);
        LogoPng = StoreSettingsRules.ValidateImage(logoPng);
        StampPng = StoreSettingsRules.ValidateImage(stampPng);
        SignaturePng = StoreSettingsRules.ValidateImage(signaturePng);
    }

    public string ShopName { get; }
    public string? ShopPhone { get; }
    public string? Footer { get; }
    public byte[]? LogoPng { get; }
    public byte[]? StampPng { get; }
    public byte[]? SignaturePng { get; }
}

public static class StoreSettingsRules
{
    public const int MaxShopNameLength = 40;
    public const int MaxShopPhoneLength = 40;
    public const int MaxFooterLength = 200;
    /// <summary>
    /// 1024 * 1024 = 1,048,576 bytes, the largest image accepted.
    /// </summary>
    public const int MaxImageBytes = 1024 * 1024;

    public static string NormalizeShopName(string name)
    {
        ArgumentNullException.ThrowIfNull(name);
        var trimmed = name.Trim();
        // For example, "  Corner Shop  " becomes "Corner Shop", while an empty or whitespace-only
        // name throws.
        if (trimmed.Length is < 1 or > MaxShopNameLength)
            throw new ArgumentException($"A shop name is 1 to {MaxShopNameLength} characters after trimming.", nameof(name));
        return trimmed;
    }

    public static string? NormalizeShopPhone(string? phone)
    {
        // Null and blank input both map to null, so an unset phone has a single representation.
        if (phone is null) return null;
        var trimmed = phone.Trim();
        if (trimmed.Length == 0) return null;
        if (trimmed.Length > MaxShopPhoneLength)
            throw new ArgumentException($"A shop phone is at most {MaxShopPhoneLength} characters after trimming.", nameof(phone));
        return trimmed;
    }

    public static string? NormalizeFooter(string? footer)
    {
        if (footer is null) return null;
        var trimmed = footer.Trim();
        // Whitespace-only footers become null, just as blank phones do.
        if (trimmed.Length == 0) return null;
        if (trimmed.Length > MaxFooterLength)
            throw new ArgumentException($"A footer is at most {MaxFooterLength} characters after trimming.", nameof(footer));
        return trimmed;
    }

    private static readonly byte[] PngSignature = [0x89, 0x50, 0x4E, 0x47];
    private static readonly byte[] JpegSoi = [0xFF, 0xD8, 0xFF];

    /// <summary>
    /// Null means no image. Any other array must be non-empty, within the size limit and begin with
    /// one of the two markers.
    /// </summary>
    public static byte[]? ValidateImage(byte[]? image)
    {
        if (image is null) return null;
        if (image.Length == 0) throw new ArgumentException("An image is not empty.", nameof(image));
        if (image.Length > MaxImageBytes) throw new ArgumentException($"An image is at most {MaxImageBytes} bytes.", nameof(image));
        if (!HasPrefix(image, PngSignature) && !HasPrefix(image, JpegSoi))
            throw new ArgumentException("An image starts with the PNG signature or the JPEG SOI.", nameof(image));
        // ToArray stores a copy, so later changes to the caller's array do not reach the settings.
        return image.ToArray();
    }

    private static bool HasPrefix(byte[] bytes, byte[] prefix)
    {
        // An array shorter than the prefix cannot match, and this check also keeps the loop within
        // bounds.
        if (bytes.Length < prefix.Length) return false;
        for (int i = 0; i < prefix.Length; i++)
            if (bytes[i] != prefix[i]) return false;
        return true;
    }
}
