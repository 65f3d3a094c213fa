/*
 * Prints one RGB page raster to a named Windows printer through the GDI spooler, and lists the
 * installed printer queues. PrintBitmap opens the printer, creates a device context that asks for
 * A4, and starts a job and a page. It then scales the raster from the page's dpi to the device's,
 * converts it to a padded BGR DIB, draws it with StretchDIBits, and ends the page and then the
 * job. ListInstalledPrinters calls EnumPrinters twice, once to size a buffer and once to fill it,
 * then copies and sorts the names. Both methods throw PlatformNotSupportedException off Windows
 * and IOException when a spooler or GDI call reports failure.
 */
using System.Runtime.InteropServices;

namespace Brimelor.Devices;

/// <summary>
/// Raw spooler path: an RGB page raster is drawn with GDI StretchDIBits onto a printer device
/// context.
/// </summary>
public interface IWindowsNativePrint
{
    /// <exception cref="PlatformNotSupportedException">Not running on Windows.</exception>
    /// <exception cref="System.IO.IOException">The printer is unavailable or the job fails.</exception>
    void PrintBitmap(string printerName, RgbPage page);

    /// <summary>Installed local and connected printer queue names, sorted ordinally.</summary>
    /// <exception cref="PlatformNotSupportedException">Not running on Windows.</exception>
    IReadOnlyList<string> ListInstalledPrinters();
}

/// <summary>
/// P/Invoke wrapper around the Windows print spooler GDI surface. A4 paper is requested regardless
/// of the driver's current paper size, and the raster is scaled to the device resolution and
/// centered on the printable area. The page raster is printed as a 24-bit RGB bitmap.
/// </summary>
public sealed class WindowsNativePrint : IWindowsNativePrint
{
    /// <summary>
    /// DmPapersize is the only dmFields bit set in PrintBitmap, so the driver is told that only
    /// dmPaperSize carries a value.
    /// </summary>
    private const uint DmPapersize = 0x00000002;
    private const short DmPaperA4 = 9;
    private const uint BiRgb = 0;
    private const uint DibRgbColors = 0;
    /// <summary>
    /// SrcCopy makes StretchDIBits overwrite the destination pixels with the source pixels instead
    /// of blending them.
    /// </summary>
    private const uint SrcCopy = 0x00CC0020;

    // EnumPrinters flags and status codes.
    private const uint PrinterEnumLocal = 0x00000002;
    private const uint PrinterEnumConnections = 0x00000004;
    /// <summary>
    /// The size probe in ListInstalledPrinters expects this error code; any other error code from
    /// the probe is treated as a failure.
    /// </summary>
    private const int ErrorInsufficientBuffer = 122;

    // GetDeviceCaps indices.
    private const int HorizontalRes = 8;
    private const int VerticalRes = 10;
    /// <summary>
    /// LOGPIXELSX/Y give the device's dots per inch and are used for scaling; HORZRES/VERTRES give
    /// the printable area in device pixels and are used for centering.
    /// </summary>
    private const int LogPixelsX = 88;
    private const int LogPixelsY = 90;

    /// <summary>
    /// SetLastError keeps the Win32 error so Marshal.GetLastPInvokeError can read it; only the
    /// EnumPrinters probe reads it.
    /// </summary>
    [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool OpenPrinter(string pPrinterName, out nint phPrinter, nint pDefault);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool ClosePrinter(nint hPrinter);

    // Probe with a null buffer to obtain the required buffer size; free the HGlobal allocation when done.
    [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool EnumPrinters(
        uint flags,
        nint name,
        uint level,
        nint pPrinterEnum,
        uint cbBuf,
        ref uint pcbNeeded,
        ref uint pcReturned);

    /// <summary>
    /// CreateDC receives the DEVMODE by reference so the driver can take the requested paper size
    /// from it.
    /// </summary>
    [DllImport("gdi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern nint CreateDC(
        string lpszDriver,
        string? lpszDeviceName,
        string? lpszOutput,
        ref DEVMODE lpInitData);

    [DllImport("gdi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern int StartDoc(nint hdc, ref DOCINFO lpdi);

    [DllImport("gdi32.dll", SetLastError = true)]
    private static extern int StartPage(nint hdc);

    [DllImport("gdi32.dll", SetLastError = true)]
    private static extern int EndPage(nint hdc);

    [DllImport("gdi32.dll", SetLastError = true)]
    private static extern int EndDoc(nint hdc);

    [DllImport("gdi32.dll", SetLastError = true)]
    private static extern bool DeleteDC(nint hdc);

    [DllImport("gdi32.dll", SetLastError = true)]
    private static extern int GetDeviceCaps(nint hdc, int nIndex);

    /// <summary>
    /// StretchDIBits returns the number of scan lines copied; PrintBitmap treats zero or less as
    /// failure.
    /// </summary>
    [DllImport("gdi32.dll", SetLastError = true)]
    private static extern int StretchDIBits(
        nint hdc,
        int xDest,
        int yDest,
        int cxDest,
        int cyDest,
        int xSrc,
        int ySrc,
        int cxSrc,
        int cySrc,
        nint lpBits,
        ref BITMAPINFO lpbmi,
        uint iUsage,
        uint rop);

    public void PrintBitmap(string printerName, RgbPage page)
    {
        if (!OperatingSystem.IsWindows())
        {
            throw new PlatformNotSupportedException("Windows spooler printing is only supported on Windows.");
        }

        // The name is checked before any handle is opened, so a bad argument leaves nothing to
        // release.
        ArgumentException.ThrowIfNullOrEmpty(printerName);

        // Both handles start at zero so the finally block releases only what was actually
        // acquired.
        var printerHandle = nint.Zero;
        var deviceContext = nint.Zero;
        try
        {
            // Opening the queue first turns an unknown printer name into an IOException before any
            // device context is created; the handle is held until the finally block closes it.
            if (!OpenPrinter(printerName, out printerHandle, nint.Zero))
            {
                throw new IOException("The printer is not available.");
            }

            // dmSize tells the driver how long the structure is, and dmDriverExtra stays 0, so no
            // private driver data follows it.
            var devMode = new DEVMODE
            {
                dmDeviceName = string.Empty,
                dmFormName = string.Empty,
                dmSize = (ushort)Marshal.SizeOf<DEVMODE>(),
                dmFields = DmPapersize,
                dmPaperSize = DmPaperA4,
            };

            // With "WINSPOOL" as the driver and the queue name as the device, CreateDC returns a
            // printer device context; zero means failure.
            deviceContext = CreateDC("WINSPOOL", printerName, null, ref devMode);
            if (deviceContext == nint.Zero)
            {
                throw new IOException("The printer driver could not be created.");
            }

            // A null lpszOutput sends the job to the printer rather than to a file; cbSize must
            // hold the marshaled structure size.
            var document = new DOCINFO
            {
                cbSize = Marshal.SizeOf<DOCINFO>(),
                lpszDocName = "Brimelor receipt",
                lpszOutput = null,
                lpszDatatype = null,
                fwType = 0,
            };

            // StartDoc returns a positive job identifier on success. StartDoc must come before
            // StartPage, drawing, EndPage and EndDoc, in that order.
            if (StartDoc(deviceContext, ref document) <= 0)
            {
                throw new IOException("The print job could not be started.");
            }

            if (StartPage(deviceContext) <= 0)
            {
                throw new IOException("The print page could not be started.");
            }

            // These four values are read after StartPage, from the device context created with the
            // A4 request.
            var logicalPixelsX = GetDeviceCaps(deviceContext, LogPixelsX);
            var logicalPixelsY = GetDeviceCaps(deviceContext, LogPixelsY);
            var printableWidth = GetDeviceCaps(deviceContext, HorizontalRes);
            var printableHeight = GetDeviceCaps(deviceContext, VerticalRes);

            // The page is scaled to the device resolution and centered on the printable area, where
            // the device context's origin already lies.
            var scaledWidthPx = Math.Max(1, (int)Math.Round(page.WidthPx * (double)logicalPixelsX / page.Dpi));
            // For example, a page 1654 px wide at 200 dpi on a device with 600 logical pixels per
            // inch becomes 1654 * 600 / 200 = 4962 device pixels; Math.Max keeps each size at
            // least 1.
            var scaledHeightPx = Math.Max(1, (int)Math.Round(page.HeightPx * (double)logicalPixelsY / page.Dpi));
            // Integer division centers the image. If the scaled image is wider than the printable
            // area, for example 4800 - 4962 = -162 / 2 = -81, the offset clamps to 0, so the image
            // starts at the origin and the excess falls off the right or bottom edge.
            var offsetX = Math.Max(0, (printableWidth - scaledWidthPx) / 2);
            var offsetY = Math.Max(0, (printableHeight - scaledHeightPx) / 2);

            // The conversion reorders channels and pads rows, so dib.Length can exceed the page's
            // pixel byte count.
            var dib = ToDibRows(page);
            // A negative biHeight marks a top-down DIB, so the first buffer row is the top of the
            // page, matching the row order ToDibRows writes. 24-bit uncompressed RGB needs no
            // colour table.
            var bitmapInfo = new BITMAPINFO
            {
                bmiHeader = new BITMAPINFOHEADER
                {
                    biSize = (uint)Marshal.SizeOf<BITMAPINFOHEADER>(),
                    biWidth = page.WidthPx,
                    biHeight = -page.HeightPx,
                    biPlanes = 1,
                    biBitCount = 24,
                    biCompression = BiRgb,
                    biSizeImage = (uint)dib.Length,
                },
            };

            // Pinning stops the garbage collector from moving the array while GDI reads it through
            // a raw pointer; the finally block unpins it even if drawing throws.
            var pixelHandle = GCHandle.Alloc(dib, GCHandleType.Pinned);
            try
            {
                // The whole source rectangle, from (0,0) to page.WidthPx by page.HeightPx, is
                // stretched into the scaled, centered destination rectangle.
                if (StretchDIBits(
                        deviceContext,
                        offsetX,
                        offsetY,
                        scaledWidthPx,
                        scaledHeightPx,
                        0,
                        0,
                        page.WidthPx,
                        page.HeightPx,
                        pixelHandle.AddrOfPinnedObject(),
                        ref bitmapInfo,
                        DibRgbColors,
                        SrcCopy) <= 0)
                {
                    throw new IOException("The page could not be rendered to the printer.");
                }
            }
            finally
            {
                pixelHandle.Free();
            }

            // EndPage must come before EndDoc; each returns zero or less on failure.
            if (EndPage(deviceContext) <= 0)
            {
                throw new IOException("The print page could not be finished.");
            }

            if (EndDoc(deviceContext) <= 0)
            {
                throw new IOException("The print job could not be finished.");
            }
        }
        finally
        {
            // Resources are released in reverse order of acquisition, and the zero checks make
            // this step safe after any earlier throw. The results of DeleteDC and ClosePrinter are
            // not checked.
            if (deviceContext != nint.Zero)
            {
                DeleteDC(deviceContext);
            }

            if (printerHandle != nint.Zero)
            {
                ClosePrinter(printerHandle);
            }
        }
    }

    /// <summary>
    /// GDI reads a 24-bit DIB as BGR pixels in rows padded to a multiple of 4 bytes; the page holds
    /// dense RGB rows.
    /// </summary>
    private static byte[] ToDibRows(RgbPage page)
    {
        // Each row of width*3 bytes is rounded up to a multiple of 4. For example, width 1654
        // gives 4962 + 3 = 4965, and & ~3 gives 4964, so 2 padding bytes stay zero; width 1 gives
        // 3 + 3 = 6, which rounds to 4.
        var stride = (page.WidthPx * 3 + 3) & ~3;
        // checked makes an oversized page throw OverflowException instead of allocating a buffer
        // of the wrong length.
        var dib = new byte[checked(stride * page.HeightPx)];
        for (var y = 0; y < page.HeightPx; y++)
        {
            for (var x = 0; x < page.WidthPx; x++)
            {
                // The source is indexed by dense rows of WidthPx * 3 bytes, while the target is
                // indexed by the padded stride.
                var source = ((y * page.WidthPx) + x) * 3;
                var target = (y * stride) + (x * 3);
                // The source holds R,G,B and the DIB wants B,G,R, so the first and third channels
                // swap and green stays in place.
                dib[target] = page.Pixels[source + 2];
                dib[target + 1] = page.Pixels[source + 1];
                dib[target + 2] = page.Pixels[source];
            }
        }

        return dib;
    }

    /// <summary>
    /// This method returns a new list on each call, and an empty array when the probe reports that
    /// no bytes are needed.
    /// </summary>
    public IReadOnlyList<string> ListInstalledPrinters()
    {
        if (!OperatingSystem.IsWindows())
        {
            throw new PlatformNotSupportedException("Windows spooler printing is only supported on Windows.");
        }

        uint needed = 0;
        uint returned = 0;
        // The flags combine local queues with connected (network) queues.
        var flags = PrinterEnumLocal | PrinterEnumConnections;

        // Size probe: a null buffer returns the required byte count; any failure other than
        // insufficient-buffer is an error, and needed == 0 means no printers are installed.
        if (!EnumPrinters(flags, nint.Zero, 2, nint.Zero, 0, ref needed, ref returned)
            && Marshal.GetLastPInvokeError() != ErrorInsufficientBuffer)
        {
            throw new IOException("The installed printers could not be enumerated.");
        }

        if (needed == 0)
        {
            return Array.Empty<string>();
        }

        // The buffer has the size the probe reported, and the finally block frees it on every path
        // out of this block.
        var buffer = Marshal.AllocHGlobal((int)needed);
        try
        {
            // The second call fills the buffer and sets returned to the entry count. Any failure
            // here throws, including a buffer that has grown too small since the probe.
            if (!EnumPrinters(flags, nint.Zero, 2, buffer, needed, ref needed, ref returned))
            {
                throw new IOException("The installed printers could not be enumerated.");
            }

            // The PRINTER_INFO_2 entries sit back to back at the start of the buffer, so entry i
            // begins i * structSize bytes in.
            var structSize = Marshal.SizeOf<PRINTER_INFO_2>();
            var names = new List<string>((int)returned);
            for (uint i = 0; i < returned; i++)
            {
                // The offset is multiplied in long before the cast to int.
                var info = Marshal.PtrToStructure<PRINTER_INFO_2>(buffer + (int)((long)i * structSize));
                // Entries with a null or empty name are skipped, so names can hold fewer than
                // returned entries. Each string is copied before the buffer is freed.
                if (info.pPrinterName != nint.Zero)
                {
                    var name = Marshal.PtrToStringUni(info.pPrinterName);
                    if (!string.IsNullOrEmpty(name))
                    {
                        names.Add(name);
                    }
                }
            }

            // The sort is ordinal and case-sensitive, and duplicate names are kept.
            names.Sort(StringComparer.Ordinal);
            return names;
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }
    }

    /// <summary>
    /// The field order and the 32-character inline strings mirror the Unicode DEVMODE layout that
    /// CreateDC reads. Fields that are not set stay zero.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DEVMODE
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string dmDeviceName;

        public ushort dmSpecVersion;
        public ushort dmDriverVersion;
        public ushort dmSize;
        public ushort dmDriverExtra;
        public uint dmFields;
        public short dmOrientation;
        public short dmPaperSize;
        public short dmPaperLength;
        public short dmPaperWidth;
        public short dmScale;
        public short dmCopies;
        public short dmDefaultSource;
        public short dmPrintQuality;
        public short dmColor;
        public short dmDuplex;
        public short dmYResolution;
        public short dmTTOption;
        public short dmCollate;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string dmFormName;

        public ushort dmLogPixels;
        public uint dmBitsPerPel;
        public uint dmPelsWidth;
        public uint dmPelsHeight;
        public uint dmDisplayFlags;
        public uint dmDisplayFrequency;
        public uint dmICMMethod;
        public uint dmICMIntent;
        public uint dmMediaType;
        public uint dmDitherType;
        public uint dmReserved1;
        public uint dmReserved2;
        public uint dmPanningWidth;
        public uint dmPanningHeight;
    }

    /// <summary>
    /// The strings are marshaled as pointers to UTF-16 text; cbSize must hold the marshaled size of
    /// this structure.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DOCINFO
    {
        public int cbSize;

        [MarshalAs(UnmanagedType.LPWStr)]
        public string? lpszDocName;

        [MarshalAs(UnmanagedType.LPWStr)]
        public string? lpszOutput;

        [MarshalAs(UnmanagedType.LPWStr)]
        public string? lpszDatatype;

        public int fwType;
    }

    /// <summary>
    /// The string fields are kept as raw pointers and read one by one with PtrToStringUni. The
    /// field order must match the native level-2 entry, because entries are stepped through by its
    /// size.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct PRINTER_INFO_2
    {
        public nint pServerName;
        public nint pPrinterName;
        public nint pShareName;
        public nint pPortName;
        public nint pDriverName;
        public nint pComment;
        public nint pLocation;
        public nint pDevMode;
        public nint pSepFile;
        public nint pPrintProcessor;
        public nint pDatatype;
        public nint pParameters;
        public nint pSecurityDescriptor;
        public uint Attributes;
        public uint Priority;
        public uint DefaultPriority;
        public uint StartTime;
        public uint UntilTime;
        public uint Status;
        public uint cJobs;
        public uint AveragePPM;
    }

    /// <summary>
    /// Only the header is declared, because a 24-bit BI_RGB bitmap carries no colour table.
    /// </summary>
    private struct BITMAPINFO
    {
        public BITMAPINFOHEADER bmiHeader;
    }

    /// <summary>
    /// The resolution and colour-count fields are left at zero.
    /// </summary>
    private struct BITMAPINFOHEADER
    {
        public uint biSize;
        public int biWidth;
        public int biHeight;
        public ushort biPlanes;
        public ushort biBitCount;
        public uint biCompression;
        public uint biSizeImage;
        public int biXPelsPerMeter;
        public int biYPelsPerMeter;
        public uint biClrUsed;
        public uint biClrImportant;
    }
}
