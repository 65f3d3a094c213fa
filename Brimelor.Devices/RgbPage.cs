using System;
using System.Linq;

namespace Brimelor.Devices;

/// <summary>One page of drawing: width, height, density, and a dense RGB pixel array.</summary>
public readonly record struct RgbPage
{
    /// <summary>RGB page with the given width, height, density, and pixels.</summary>
    /// <param name="widthPx">The page width in pixels; at least 1.</param>
    /// <param name="heightPx">The page height in pixels; at least 1.</param>
    /// <param name="dpi">The page density; at least 1.</param>
    /// <param name="pixels">A dense RGB array whose length is width × height × 3.</param>
    /// <exception cref="ArgumentOutOfRangeException"><paramref name="widthPx"/>, <paramref name="heightPx"/>, or <paramref name="dpi"/> is less than 1.</exception>
    /// <exception cref="ArgumentException"><paramref name="pixels"/> length is not width × height × 3.</exception>
    public RgbPage(int widthPx, int heightPx, int dpi, byte[] pixels)
    {
        // These checks run before the multiplication, so the expected length is always positive.
        ArgumentOutOfRangeException.ThrowIfLessThan(widthPx, 1);
        ArgumentOutOfRangeException.ThrowIfLessThan(heightPx, 1);
        ArgumentOutOfRangeException.ThrowIfLessThan(dpi, 1);
        ArgumentNullException.ThrowIfNull(pixels);

        // The multiplication is checked, so an overflowing width × height × 3 throws
        // OverflowException instead of wrapping to a wrong length.
        var expected = checked(widthPx * heightPx * 3);
        if (pixels.Length != expected)
        {
            throw new ArgumentException(
                "The pixel array length must equal width × height × 3.",
                nameof(pixels));
        }

        WidthPx = widthPx;
        HeightPx = heightPx;
        Dpi = dpi;
        // The array is copied, so later changes to the caller's array do not alter the page.
        Pixels = pixels.ToArray();
    }

    /// <summary>The page width in pixels.</summary>
    public int WidthPx { get; }

    /// <summary>The page height in pixels.</summary>
    public int HeightPx { get; }

    /// <summary>The page density.</summary>
    public int Dpi { get; }

    /// <summary>The dense RGB pixel array.</summary>
    public byte[] Pixels { get; }
}
