using System.Text.Json;
using System.Text.Json.Serialization;
using Brimelor.Core;

namespace Brimelor.Devices;

/// <summary>
/// The printers this workstation has configured, kept as a JSON array of
/// <see cref="PrinterDefinition"/> fields in the program's data folder, and the receipt printer
/// that builds the bytes for each kind.
/// </summary>
public static class PrinterRegistry
{
    private static readonly JsonSerializerOptions Options = new()
    {
        PropertyNameCaseInsensitive = true,
        Converters = { new JsonStringEnumConverter() },
    };

    /// <summary>printers.json in the program's data folder, beside the shop file.</summary>
    public static string DefaultPath() => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create),
        "GarroVik",
        "Brimelor",
        "printers.json");

    /// <summary>The configured printers; none when the file does not exist.</summary>
    /// <exception cref="InvalidDataException">The file is not a list of printer definitions.</exception>
    public static IReadOnlyList<PrinterDefinition> Load(string path)
    {
        ArgumentException.ThrowIfNullOrEmpty(path);
        if (!File.Exists(path))
        {
            return [];
        }

        try
        {
            var definitions = JsonSerializer.Deserialize<List<PrinterDefinition>>(File.ReadAllText(path), Options) ?? [];
            return definitions.ConvertAll(PrinterRules.Normalize);
        }
        catch (Exception exception) when (exception is JsonException or ArgumentException)
        {
            throw new InvalidDataException("The printers file is not valid.", exception);
        }
    }

    /// <summary>The receipt printer that builds the bytes the definition's kind is sent.</summary>
    public static IReceiptPrinter ReceiptPrinter(PrinterDefinition definition)
    {
        ArgumentNullException.ThrowIfNull(definition);
        return definition.Kind switch
        {
            PrinterKind.EscPos => new EscPosReceiptPrinter(),
            PrinterKind.Windows => new WindowsReceiptPrinter(definition.WindowsLayout),
            PrinterKind.Console => new WindowsTextPrinter(),
            PrinterKind.Preview => new PreviewPrinter(),
            _ => throw new ArgumentOutOfRangeException(nameof(definition), definition.Kind, "This printer kind prints no receipt."),
        };
    }

    /// <summary>The receipt image as a PNG file.</summary>
    private sealed class PreviewPrinter : IReceiptPrinter
    {
        public byte[] Build(ReceiptDocument document) => ReceiptImageRenderer.RenderPng(document);
    }
}
