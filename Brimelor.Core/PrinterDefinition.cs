namespace Brimelor.Core;

/// <summary>
/// One configured printer as the shop sees it in Settings, with the one rule a
/// record can check on its own: the name and target are shaped like text a
/// dropdown can hold, and the numeric fields are within their ranges.
/// </summary>
/// <remarks>
/// <see cref="CharsPerLine"/> and the label dimensions have no business outside their
/// ranges: a printed label needs a size to be printed at, not the ESC/POS sentinel of zero.
/// </remarks>
public sealed class PrinterDefinition
{
    /// <summary>The longest printer name, in characters after trimming.</summary>
    public const int MaxNameLength = 64;

    /// <summary>The longest target (a Bluetooth MAC or a Windows printer name), in characters after trimming.</summary>
    public const int MaxTargetLength = 200;

    /// <summary>The narrowest line a receipt is printed at — below this the columns cannot fit.</summary>
    public const int MinCharsPerLine = 20;

    /// <summary>The widest line a receipt is printed at — above this no thermal paper prints.</summary>
    public const int MaxCharsPerLine = 80;

    /// <summary>The smallest side a label is printed at — below this the printer refuses the page.</summary>
    public const int MinLabelMm = 10;

    /// <summary>The longest side a label print request may name.</summary>
    public const int MaxLabelMm = 200;

    /// <summary>
    /// The constructor is the only way to set these get-only fields. Every field is checked here,
    /// so a built definition is always within these ranges.
    /// </summary>
    public PrinterDefinition(
        string name,
        PrinterKind kind,
        string target,
        int charsPerLine,
        int labelWidthMm,
        int labelHeightMm,
        WindowsPageLayout windowsLayout = WindowsPageLayout.ReceiptTop)
    {
        ArgumentNullException.ThrowIfNull(name);
        name = name.Trim();
        // Length is measured after trimming, so surrounding spaces do not count and a blank name
        // is refused.
        if (name.Length is > MaxNameLength or 0)
            throw new ArgumentException(
                $"A printer name is 1 to {MaxNameLength} characters after trimming.", nameof(name));

        // This is an explicit list, not Enum.IsDefined. A new PrinterKind member is refused here
        // until it is added to this list.
        if (kind is not (PrinterKind.EscPos or PrinterKind.Windows or PrinterKind.Console or PrinterKind.Preview))
            throw new ArgumentOutOfRangeException(nameof(kind), kind, "The printer kind is undefined.");

        ArgumentNullException.ThrowIfNull(target);
        target = target.Trim();
        if (target.Length is > MaxTargetLength or 0)
            throw new ArgumentException(
                $"A printer target is 1 to {MaxTargetLength} characters after trimming.", nameof(target));

        // All three ranges are inclusive: 20 and 80 columns, and 10 and 200 mm, are accepted. Zero
        // is refused.
        if (charsPerLine is < MinCharsPerLine or > MaxCharsPerLine)
            throw new ArgumentOutOfRangeException(
                nameof(charsPerLine),
                charsPerLine,
                $"charsPerLine must be within {MinCharsPerLine}..{MaxCharsPerLine}.");

        if (labelWidthMm is < MinLabelMm or > MaxLabelMm)
            throw new ArgumentOutOfRangeException(
                nameof(labelWidthMm),
                labelWidthMm,
                $"labelWidthMm must be within {MinLabelMm}..{MaxLabelMm}.");

        if (labelHeightMm is < MinLabelMm or > MaxLabelMm)
            throw new ArgumentOutOfRangeException(
                nameof(labelHeightMm),
                labelHeightMm,
                $"labelHeightMm must be within {MinLabelMm}..{MaxLabelMm}.");

        // Like the kind check, a new WindowsPageLayout member must be listed here before it is
        // accepted.
        if (windowsLayout is not (WindowsPageLayout.ReceiptTop or WindowsPageLayout.FullInvoice))
            throw new ArgumentOutOfRangeException(nameof(windowsLayout), windowsLayout, "The Windows page layout is undefined.");

        Name = name;
        Kind = kind;
        Target = target;
        CharsPerLine = charsPerLine;
        LabelWidthMm = labelWidthMm;
        LabelHeightMm = labelHeightMm;
        WindowsLayout = windowsLayout;
    }

    /// <summary>The shop's own name for this printer (64 chars max, trimmed).</summary>
    public string Name { get; }

    /// <summary>The gateway this row is actually wired through.</summary>
    public PrinterKind Kind { get; }

    /// <summary>The Bluetooth MAC, or the Windows printer name exactly as the spooler knows it.</summary>
    public string Target { get; }

    /// <summary>How many columns this printer prints per line (20‒80).</summary>
    public int CharsPerLine { get; }

    /// <summary>The sticker width in millimetres (10‒200).</summary>
    public int LabelWidthMm { get; }

    /// <summary>The sticker height in millimetres (10‒200).</summary>
    public int LabelHeightMm { get; }

    /// <summary>
    /// Where a Windows printer puts the receipt on the page: the top edge (the default) or
    /// the bottom.
    /// </summary>
    public WindowsPageLayout WindowsLayout { get; }
}

/// <summary>The shape of every configured printer row — the only place the app enumerates these.</summary>
public static class PrinterRules
{
    /// <summary>Trims a printer name and refuses anything the record's own rule does not accept.</summary>
    public static string NormalizeName(string name)
    {
        ArgumentNullException.ThrowIfNull(name);
        var trimmed = name.Trim();
        // Same rule and message as the PrinterDefinition constructor. Change both together, or a
        // name accepted here will fail there.
        if (trimmed.Length is > PrinterDefinition.MaxNameLength or 0)
            throw new ArgumentException(
                $"A printer name is 1 to {PrinterDefinition.MaxNameLength} characters after trimming.", nameof(name));
        return trimmed;
    }

    /// <summary>Trims a printer target and refuses anything the record's own rule does not accept.</summary>
    public static string NormalizeTarget(string target)
    {
        ArgumentNullException.ThrowIfNull(target);
        var trimmed = target.Trim();
        if (trimmed.Length is > PrinterDefinition.MaxTargetLength or 0)
            throw new ArgumentException(
                $"A printer target is 1 to {PrinterDefinition.MaxTargetLength} characters after trimming.", nameof(target));
        return trimmed;
    }

    /// <summary>Trims the name and target of a whole definition — the one normalization every caller shares.</summary>
    public static PrinterDefinition Normalize(PrinterDefinition definition)
    {
        ArgumentNullException.ThrowIfNull(definition);
        // Goes back through the constructor, so every range check runs again on the new copy. The
        // given definition is left as it was.
        return new PrinterDefinition(
            NormalizeName(definition.Name),
            definition.Kind,
            NormalizeTarget(definition.Target),
            definition.CharsPerLine,
            definition.LabelWidthMm,
            definition.LabelHeightMm,
            definition.WindowsLayout);
    }
}
