using System.Net;
using System.Net.Sockets;
using Brimelor.Core;

namespace Brimelor.Devices;

/// <summary>
/// Sends built receipt bytes to the printer by its kind: ESC/POS over a Bluetooth RFCOMM socket to
/// the target's address, the Windows spooler through <see cref="IWindowsNativePrint"/>, the text to
/// standard output, and the preview PNG to the target file.
/// </summary>
public sealed class PrinterSender(IWindowsNativePrint? windows = null) : IPrinterSender
{
    private readonly IWindowsNativePrint _windows = windows ?? new WindowsNativePrint();

    /// <exception cref="IOException">The printer could not be reached or the bytes not written.</exception>
    public void Send(PrinterDefinition printer, ReadOnlySpan<byte> bytes)
    {
        ArgumentNullException.ThrowIfNull(printer);
        switch (printer.Kind)
        {
            case PrinterKind.EscPos:
                SendBluetooth(printer.Target, bytes);
                break;
            case PrinterKind.Windows:
                _windows.PrintBitmap(printer.Target, RgbPng.Decode(bytes.ToArray()));
                break;
            case PrinterKind.Console:
                // The console printer's bytes are the UTF-8 text of the receipt.
                Console.Out.Write(System.Text.Encoding.UTF8.GetString(bytes));
                Console.Out.Flush();
                break;
            case PrinterKind.Preview:
                File.WriteAllBytes(printer.Target, bytes);
                break;
            default:
                throw new IOException("This printer kind prints no receipt.");
        }
    }

    private static void SendBluetooth(string target, ReadOnlySpan<byte> bytes)
    {
        var endPoint = new RfcommEndPoint(target);
        try
        {
            using var socket = new Socket(endPoint.AddressFamily, SocketType.Stream, RfcommEndPoint.Protocol);
            socket.Connect(endPoint);
            while (bytes.Length > 0)
            {
                bytes = bytes[socket.Send(bytes)..];
            }
        }
        catch (SocketException exception)
        {
            throw new IOException("The Bluetooth printer could not be reached.", exception);
        }
    }

    /// <summary>
    /// A Bluetooth RFCOMM address: the serial port profile on Windows (SOCKADDR_BTH), channel 1
    /// elsewhere (sockaddr_rc).
    /// </summary>
    private sealed class RfcommEndPoint : EndPoint
    {
        public const ProtocolType Protocol = (ProtocolType)3;
        private static readonly Guid SerialPortProfile = new("00001101-0000-1000-8000-00805F9B34FB");
        private readonly byte[] _address;

        public RfcommEndPoint(string mac)
        {
            var parts = mac.Split(':', '-');
            if (parts.Length != 6)
            {
                throw new IOException("The Bluetooth printer address is not a MAC address.");
            }

            // Least significant byte first, as both socket address layouts store it.
            _address = new byte[6];
            for (var i = 0; i < 6; i++)
            {
                if (!byte.TryParse(parts[5 - i], System.Globalization.NumberStyles.HexNumber, null, out _address[i]))
                {
                    throw new IOException("The Bluetooth printer address is not a MAC address.");
                }
            }
        }

        public override AddressFamily AddressFamily =>
            OperatingSystem.IsWindows() ? (AddressFamily)32 : (AddressFamily)31;

        public override SocketAddress Serialize()
        {
            if (OperatingSystem.IsWindows())
            {
                // Packed: family (2), 64-bit address (8), service class GUID (16), port 0 (4).
                var windows = new SocketAddress(AddressFamily, 30);
                for (var i = 0; i < 6; i++)
                {
                    windows[2 + i] = _address[i];
                }

                var service = SerialPortProfile.ToByteArray();
                for (var i = 0; i < service.Length; i++)
                {
                    windows[10 + i] = service[i];
                }

                return windows;
            }

            // family (2), bdaddr (6), channel.
            var rfcomm = new SocketAddress(AddressFamily, 10);
            for (var i = 0; i < 6; i++)
            {
                rfcomm[2 + i] = _address[i];
            }

            rfcomm[8] = 1;
            return rfcomm;
        }
    }
}
