namespace Brimelor.Devices;

/// <summary>
/// A 1-bit image: rows of <see cref="RowBytes"/> bytes, pixels packed most significant bit first,
/// a set bit white and a clear bit black ink.
/// </summary>
internal sealed record MonochromeImage(int Width, int Height, byte[] Bits, int RowBytes);
