/*
 * Classify walks the spreadsheet rows once, in order, and gives each row exactly one outcome. That
 * outcome is an error row, a new catalog item, or stock added to an item found by barcode or by
 * full name. Across rows it shares the lookups built from the catalog and the sets of names and
 * barcodes claimed by earlier accepted new rows, so the first of two duplicate rows wins. Field
 * checks run in a fixed order, and the first failure decides the error code. Each accepted row
 * adds its RowTotal to a running sum, which is returned in the ExcelImportFile along with the
 * counts.
 */
namespace Brimelor.Core;

/// <summary>
/// Spreadsheet rows become import rows, classified against the catalog: a new product, stock added to an existing
/// one, or an error. Costs are read in the row's purchase currency — fils for a dirham row, piasters for a pound
/// row — and only a dirham row needs the shop's rate.
/// </summary>
public static class ExcelCatalog
{
    /// <summary>
    /// piastersPerDirham may be null: a dirham row then fails with DirhamRateMissing once its other
    /// checks pass, and pound rows are unaffected. A null catalog item or a null raw row throws
    /// instead of becoming an error row.
    /// </summary>
    public static ExcelImportFile Classify(
        IReadOnlyList<CatalogItem> existing, long? piastersPerDirham, IReadOnlyList<ExcelRawRow> rawRows)
    {
        ArgumentNullException.ThrowIfNull(existing);
        ArgumentNullException.ThrowIfNull(rawRows);

        // Rows match an existing item by barcode first, then by exact name under an Ordinal compare.
        var byBarcode = new Dictionary<string, CatalogItem>(StringComparer.Ordinal);
        var byName = new Dictionary<string, CatalogItem>(StringComparer.Ordinal);
        // When two catalog items share a barcode or a name, the later one in the list overwrites
        // the earlier in the lookup, so a match goes to the last.
        foreach (var item in existing)
        {
            if (item is null)
            {
                throw new ArgumentException("The catalog list has a null item.", nameof(existing));
            }

            if (item.Barcode is not null)
            {
                byBarcode[item.Barcode] = item;
            }

            byName[item.Name] = item;
        }

        // These hold only keys from accepted new rows of this file. Catalog names are not added,
        // because a row carrying a catalog name matches that item and never reaches the duplicate
        // checks.
        var takenNames = new HashSet<string>(StringComparer.Ordinal);
        var takenBarcodes = new HashSet<string>(StringComparer.Ordinal);
        var rows = new List<ExcelImportRow>();
        // This is the checked sum of RowTotal over accepted rows, so a file whose total overflows
        // throws OverflowException.
        long totalFils = 0;
        int newCount = 0, addCount = 0, errorCount = 0;

        foreach (var raw in rawRows)
        {
            if (raw is null)
            {
                throw new ArgumentException("The raw rows list has a null element.", nameof(rawRows));
            }

            // Fields are trimmed once here, and every row built below, error or accepted, carries
            // the trimmed text rather than the raw cell.
            var itemName = raw.ItemName.Trim();
            var device = raw.DeviceName.Trim();
            var barcode = raw.Barcode.Trim();
            var priceText = raw.SalePriceText.Trim();
            var costText = raw.CostText.Trim();
            var currencyText = raw.CurrencyText.Trim();
            var quantityText = raw.QuantityText.Trim();

            // An empty or zero quantity buys nothing, and the purchase refuses it, so it is an
            // invalid quantity. NumberStyles.None refuses signs, separators and spaces, so "-3" and
            // "1,000" are invalid quantities too. Quantity is checked before the name, so it is the
            // error reported first.
            if (!long.TryParse(quantityText, System.Globalization.NumberStyles.None,
                    System.Globalization.CultureInfo.InvariantCulture, out var quantity)
                || quantity == 0)
            {
                // A quantity beyond the range of long also fails TryParse and lands here.
                errorCount++;
                // Rows rejected before the currency is read are recorded with Pound, no unit costs
                // and -1 for the sale amount.
                rows.Add(ErrorRow(raw, itemName, device, barcode, priceText, costText, currencyText, quantityText,
                    0, PurchaseCurrency.Pound, null, null, -1, ExcelErrorCode.InvalidQuantity));
                continue;
            }

            // Only the item name must be non-empty here; an empty device matters only for a new
            // product.
            if (itemName.Length == 0)
            {
                errorCount++;
                rows.Add(ErrorRow(raw, itemName, device, barcode, priceText, costText, currencyText, quantityText,
                    quantity, PurchaseCurrency.Pound, null, null, -1, ExcelErrorCode.EmptyName));
                continue;
            }

            var fullName = FullName(itemName, device);

            // The cell must equal one of the two words exactly after trimming. An empty cell reads
            // as pounds, and any other text is UnknownCurrency.
            PurchaseCurrency? currency = currencyText switch
            {
                "" or "جنيه" => PurchaseCurrency.Pound,
                "درهم" => PurchaseCurrency.Dirham,
                _ => null,
            };
            if (currency is null)
            {
                errorCount++;
                rows.Add(ErrorRow(raw, itemName, device, barcode, priceText, costText, currencyText, quantityText,
                    quantity, PurchaseCurrency.Pound, null, null, -1, ExcelErrorCode.UnknownCurrency));
                continue;
            }

            string? normalizedBarcode = null;
            // The barcode is already trimmed and non-empty, so NormalizeBarcode either returns it
            // unchanged or throws. A barcode that is too long or holds a space or another
            // disallowed character becomes InvalidBarcode.
            if (barcode.Length != 0)
            {
                try
                {
                    normalizedBarcode = CatalogRules.NormalizeBarcode(barcode);
                }
                catch (ArgumentException)
                {
                    errorCount++;
                    rows.Add(ErrorRow(raw, itemName, device, barcode, priceText, costText, currencyText, quantityText,
                        quantity, currency.Value, null, null, -1, ExcelErrorCode.InvalidBarcode));
                    continue;
                }
            }

            CatalogItem? existingItem = null;
            // A barcode that matches no catalog item still lets the name decide: a row with an
            // unknown barcode and a catalog item's full name adds stock to that item.
            if (normalizedBarcode is not null && byBarcode.TryGetValue(normalizedBarcode, out var byIdentity))
            {
                existingItem = byIdentity;
            }
            else if (byName.TryGetValue(fullName, out var byFullName))
            {
                existingItem = byFullName;
            }

            // -1 marks a sale amount that is absent or failed to parse. It stays on the row either
            // way, and only a new product is rejected for it.
            long saleAmount = -1;
            var priceInvalid = false;
            if (priceText.Length != 0)
            {
                try
                {
                    // Any exception from parsing, not only a format error, marks the price
                    // invalid; the error itself is raised later, and only for a new product.
                    saleAmount = ParsePoundsLenient(priceText);
                }
                catch (Exception)
                {
                    priceInvalid = true;
                }
            }

            // A purchase cost is read in its purchase currency.
            var costMissing = costText.Length == 0;
            var costInvalid = false;
            long? unitFils = null, unitPiasters = null;
            if (!costMissing)
            {
                try
                {
                    // The row's currency decides which one of unitFils and unitPiasters a parsed
                    // cost sets; the other stays null.
                    if (currency.Value == PurchaseCurrency.Dirham) unitFils = ParseDirhamsLenient(costText); else unitPiasters = ParsePoundsLenient(costText);
                }
                catch (Exception)
                {
                    costInvalid = true;
                }
            }

            if (existingItem is null)
            {
                // A new product needs a device, a name and barcode no earlier row took, a price and a cost — each
                // an error, in this order; a blank barcode is fine.
                if (device.Length == 0)
                {
                    errorCount++;
                    rows.Add(ErrorRow(raw, itemName, device, barcode, priceText, costText, currencyText, quantityText,
                        quantity, currency.Value, unitFils, unitPiasters, saleAmount, ExcelErrorCode.EmptyDevice));
                    continue;
                }

                // For example, two new rows named "Screen" with device "Redmi 9" both give "Screen
                // Redmi 9"; the first is New and the second is DuplicateName.
                if (takenNames.Contains(fullName))
                {
                    errorCount++;
                    rows.Add(ErrorRow(raw, itemName, device, barcode, priceText, costText, currencyText, quantityText,
                        quantity, currency.Value, unitFils, unitPiasters, saleAmount, ExcelErrorCode.DuplicateName));
                    continue;
                }

                // A blank barcode is never recorded, so any number of new rows may leave it empty.
                if (normalizedBarcode is not null && takenBarcodes.Contains(normalizedBarcode))
                {
                    errorCount++;
                    rows.Add(ErrorRow(raw, itemName, device, barcode, priceText, costText, currencyText, quantityText,
                        quantity, currency.Value, unitFils, unitPiasters, saleAmount, ExcelErrorCode.DuplicateBarcode));
                    continue;
                }

                if (priceText.Length == 0)
                {
                    errorCount++;
                    rows.Add(ErrorRow(raw, itemName, device, barcode, priceText, costText, currencyText, quantityText,
                        quantity, currency.Value, unitFils, unitPiasters, saleAmount, ExcelErrorCode.MissingPrice));
                    continue;
                }

                if (priceInvalid)
                {
                    errorCount++;
                    rows.Add(ErrorRow(raw, itemName, device, barcode, priceText, costText, currencyText, quantityText,
                        quantity, currency.Value, unitFils, unitPiasters, saleAmount, ExcelErrorCode.InvalidPrice));
                    continue;
                }

                if (costMissing)
                {
                    errorCount++;
                    rows.Add(ErrorRow(raw, itemName, device, barcode, priceText, costText, currencyText, quantityText,
                        quantity, currency.Value, unitFils, unitPiasters, saleAmount, ExcelErrorCode.MissingCostNew));
                    continue;
                }

                if (costInvalid)
                {
                    errorCount++;
                    rows.Add(ErrorRow(raw, itemName, device, barcode, priceText, costText, currencyText, quantityText,
                        quantity, currency.Value, unitFils, unitPiasters, saleAmount, ExcelErrorCode.InvalidCost));
                    continue;
                }

                // The rate is needed only for the total, so it is checked last; a dirham row that
                // fails an earlier check reports that error even when the rate is missing.
                if (currency == PurchaseCurrency.Dirham && piastersPerDirham is null)
                {
                    errorCount++;
                    rows.Add(ErrorRow(raw, itemName, device, barcode, priceText, costText, currencyText, quantityText,
                        quantity, currency.Value, unitFils, unitPiasters, saleAmount, ExcelErrorCode.DirhamRateMissing));
                    continue;
                }

                // Name and barcode are claimed only after every check has passed, so a rejected
                // row never blocks a later row with the same name or barcode.
                takenNames.Add(fullName);
                if (normalizedBarcode is not null)
                {
                    takenBarcodes.Add(normalizedBarcode);
                }

                totalFils = checked(totalFils + RowTotal(quantity, currency.Value, unitFils, unitPiasters, piastersPerDirham));
                newCount++;
                // A new row has no item id yet and no error code.
                rows.Add(new ExcelImportRow(raw.RowNumber, itemName, device, barcode, priceText, costText,
                    currencyText, quantityText, quantity, currency.Value, unitFils, unitPiasters, saleAmount,
                    null, ExcelRowStatus.New, null));
                continue;
            }

            // An existing product gets stock added; the row still has to say what it cost.
            if (costMissing)
            {
                // Device, price and duplicate checks do not apply here. Several rows may add stock
                // to the same item.
                errorCount++;
                rows.Add(ErrorRow(raw, itemName, device, barcode, priceText, costText, currencyText, quantityText,
                    quantity, currency.Value, unitFils, unitPiasters, saleAmount, ExcelErrorCode.MissingCostExisting));
                continue;
            }

            if (costInvalid)
            {
                errorCount++;
                rows.Add(ErrorRow(raw, itemName, device, barcode, priceText, costText, currencyText, quantityText,
                    quantity, currency.Value, unitFils, unitPiasters, saleAmount, ExcelErrorCode.InvalidCost));
                continue;
            }

            if (currency == PurchaseCurrency.Dirham && piastersPerDirham is null)
            {
                errorCount++;
                rows.Add(ErrorRow(raw, itemName, device, barcode, priceText, costText, currencyText, quantityText,
                    quantity, currency.Value, unitFils, unitPiasters, saleAmount, ExcelErrorCode.DirhamRateMissing));
                continue;
            }

            // An added-stock row keeps whatever the price cell parsed to, or -1, even though no
            // price check applied, and it points at the matched item's id.
            totalFils = checked(totalFils + RowTotal(quantity, currency.Value, unitFils, unitPiasters, piastersPerDirham));
            addCount++;
            rows.Add(new ExcelImportRow(raw.RowNumber, itemName, device, barcode, priceText, costText,
                currencyText, quantityText, quantity, currency.Value, unitFils, unitPiasters, saleAmount,
                existingItem.ItemId, ExcelRowStatus.AddStock, null));
        }

        // Each row took exactly one of the three counts, so new, add and error together equal
        // rawRows.Count, which is passed alongside them.
        return new ExcelImportFile(string.Empty, rows, rawRows.Count, newCount, addCount, errorCount, totalFils, piastersPerDirham);
    }

    /// <summary>
    /// The name a row's item is matched, checked and stored under: the device joins the name unless
    /// the name already holds it.
    /// </summary>
    public static string FullName(string itemName, string device) =>
        device.Length == 0 || itemName.Contains(device, StringComparison.OrdinalIgnoreCase)
            ? itemName
            : string.Concat(itemName, " ", device).Trim();

    /// <summary>This row's purchase total in piasters; a dirham row converts at the shop's rate.</summary>
    private static long RowTotal(long quantity, PurchaseCurrency currency, long? unitFils, long? unitPiasters, long? piastersPerDirham)
    {
        // Callers reach this only after the cost parsed in the row's currency and, for a dirham
        // row, a rate exists, so the forced values are present. A pound total is quantity times
        // unit piasters, checked for overflow; a dirham conversion is left to PurchaseCost.
        return currency is not PurchaseCurrency.Dirham
            ? checked(quantity * unitPiasters!.Value)
            : PurchaseCost.ToPiasters(quantity, unitFils!.Value, piastersPerDirham!.Value);
    }

    /// <summary>
    /// Amounts may carry a thousands comma and surrounding spaces; both are stripped before parsing.
    /// </summary>
    private static long ParsePoundsLenient(string text) => Money.ParsePounds(Strip(text));
    /// <summary>
    /// Dirham cost cells are stripped the same way as pound cells before Money.ParseDirhams.
    /// </summary>
    private static long ParseDirhamsLenient(string text) => Money.ParseDirhams(Strip(text));

    /// <summary>
    /// Every comma and every whitespace character is removed wherever it sits, not only at the
    /// ends. Both "1, 250" and "12,50" become "1250" before parsing, so where a comma stands is
    /// never checked.
    /// </summary>
    private static string Strip(string text)
    {
        var builder = new System.Text.StringBuilder(text.Length);
        foreach (var c in text)
        {
            if (c != ',' && !char.IsWhiteSpace(c))
            {
                builder.Append(c);
            }
        }

        return builder.ToString();
    }

    /// <summary>
    /// Every error row has no item id and the Error status. The caller chooses which values to
    /// pass, so later errors keep the parsed costs and the sale amount.
    /// </summary>
    private static ExcelImportRow ErrorRow(ExcelRawRow raw, string itemName, string device, string barcode,
        string priceText, string costText, string currencyText, string quantityText, long quantity, PurchaseCurrency currency, long? unitFils, long? unitPiasters,
        long salePiasters, ExcelErrorCode errorCode) => new(
            raw.RowNumber, itemName, device, barcode, priceText, costText, currencyText, quantityText,
            quantity, currency, unitFils, unitPiasters, salePiasters, null, ExcelRowStatus.Error, errorCode);
}
