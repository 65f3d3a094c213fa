/*
 * Declares one contract for sending raw bytes to a configured printer.
 */
using Brimelor.Core;

namespace Brimelor.Devices;

public interface IPrinterSender
{
    void Send(PrinterDefinition printer, ReadOnlySpan<byte> bytes);
}
