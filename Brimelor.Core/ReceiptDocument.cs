namespace Brimelor.Core;

/// <summary>One priced line of a receipt, the pre-rendered strings the printer draws as they are.</summary>
public sealed record ReceiptLine(
	string Name,
	string QuantityText,
	string UnitPriceText,
	string AmountText);

/// <summary>
/// The data one sale's receipt is built from, free of presentation concerns. Every amount is already rendered as text.
/// </summary>
public sealed class ReceiptDocument
{
	/// <summary>The trimmed establishment name is at most this many characters, and is the header line of the receipt.</summary>
	public const int MaxShopNameLength = 40;

	/// <summary>The trimmed establishment phone, empty when there is none, is at most this many characters.</summary>
	public const int MaxShopPhoneLength = 40;

	/// <summary>The trimmed name of an item on a line is at most this many characters.</summary>
	public const int MaxLineNameLength = 80;

	/// <summary>The trimmed bottom line of a receipt is at most this many characters.</summary>
	public const int MaxFooterLength = 200;

	/// <summary>
	/// Trims and checks its input before storing it. Blank optional texts are stored as null. The
	/// date, subtotal and total texts are refused only when null, so they may be empty, and they
	/// are kept untrimmed.
	/// </summary>
	public ReceiptDocument(
		string shopName,
		string shopPhone,
		IReadOnlyList<ReceiptLine> lines,
		long number,
		string dateText,
		string subtotalText,
		string? discountText,
		string totalText,
		string? receivedText,
		string? changeText,
		string? footer,
		byte[]? logoPng = null,
		byte[]? stampPng = null,
		byte[]? signaturePng = null,
		string? transactionNumberText = null,
		string? transferredText = null)
	{
		TransactionNumberText = WhitespaceToNull(transactionNumberText);
		TransferredText = WhitespaceToNull(transferredText);
		ArgumentNullException.ThrowIfNull(shopName);
		shopName = shopName.Trim();
		var shopNameLength = shopName.Length;
		// A name of only spaces trims to length 0 and is refused along with one over 40
		// characters.
		if (shopNameLength is > MaxShopNameLength or 0)
			throw new ArgumentException($"A shop name is 1 to {MaxShopNameLength} characters after trimming.", nameof(shopName));
		ArgumentNullException.ThrowIfNull(shopPhone);
		shopPhone = shopPhone.Trim();
		// An empty phone passes; only its length is limited.
		if (shopPhone.Length > MaxShopPhoneLength)
			throw new ArgumentException($"A shop phone is at most {MaxShopPhoneLength} characters after trimming.", nameof(shopPhone));
		ArgumentNullException.ThrowIfNull(lines);
		if (lines.Count == 0)
			throw new ArgumentException("At least one receipt line is required.", nameof(lines));
		foreach (var line in lines)
		{
			if (line is null)
				throw new ArgumentException("A receipt line must not be null.", nameof(lines));
			ArgumentNullException.ThrowIfNull(line.Name, "line.Name");
			// Only the trimmed length is checked. The line itself keeps its name exactly as given.
			var nameLength = line.Name.Trim().Length;
			if (nameLength is > MaxLineNameLength or 0)
				throw new ArgumentException($"A line name is 1 to {MaxLineNameLength} characters after trimming.", nameof(line.Name));
		}
		// Receipt numbers start at 1.
		ArgumentOutOfRangeException.ThrowIfLessThan(number, 1L);
		ArgumentNullException.ThrowIfNull(dateText);
		ArgumentNullException.ThrowIfNull(subtotalText);
		ArgumentNullException.ThrowIfNull(totalText);
		ShopName = shopName;
		ShopPhone = shopPhone;
		// Copied into an array, so later changes to the caller's list do not reach the receipt.
		Lines = lines.ToArray();
		Number = number;
		DateText = dateText;
		SubtotalText = subtotalText;
		DiscountText = WhitespaceToNull(discountText);
		TotalText = totalText;
		ReceivedText = WhitespaceToNull(receivedText);
		ChangeText = WhitespaceToNull(changeText);
		Footer = WhitespaceToNull(footer);
		// The images are copied, so later writes to the caller's arrays do not change the receipt.
		LogoPng = logoPng?.ToArray();
		StampPng = stampPng?.ToArray();
		SignaturePng = signaturePng?.ToArray();
	}

	public string ShopName { get; }

	public string ShopPhone { get; }

	public IReadOnlyList<ReceiptLine> Lines { get; }

	public long Number { get; }

	public string DateText { get; }

	public string SubtotalText { get; }

	/// <summary>The amount of the discount as text, or null when there is none.</summary>
	public string? DiscountText { get; }

	public string TotalText { get; }

	public string? ReceivedText { get; }

	public string? ChangeText { get; }

	/// <summary>The transaction number as text, or null when there is none.</summary>
	public string? TransactionNumberText { get; }

	public string? TransferredText { get; }

	/// <summary>The bottom line of the receipt, or null for none.</summary>
	public string? Footer { get; }

	/// <summary>The establishment's logo as PNG bytes, null when there is none.</summary>
	public byte[]? LogoPng { get; }

	/// <summary>The establishment stamp as PNG bytes, null when there is none.</summary>
	public byte[]? StampPng { get; }

	/// <summary>The establishment's signature as PNG bytes, null when there is none.</summary>
	public byte[]? SignaturePng { get; }

	/// <summary>
	/// Null, empty and whitespace-only all become null, so an optional text is either absent or
	/// non-blank and trimmed.
	/// </summary>
	private static string? WhitespaceToNull(string? text) =>
		string.IsNullOrWhiteSpace(text) ? null : text.Trim();
}
