/*
 * Exercises the catalog, Excel import and purchases screens against a real shop file. ChosenFiles
 * answers the file dialogs with fixed paths while real files carry the bytes, so a workbook the
 * screen writes can be edited with ClosedXML and read back. Amounts are typed in whole units and
 * stored in hundredths: the asserted rate shows "15" becoming 1_500, and the asserted preview
 * shows "1000" becoming 100_000.
 */
using Brimelor.App;
using Brimelor.App.Services;
using Brimelor.Core;
using ClosedXML.Excel;

namespace Brimelor.Tests.App;

/// <summary>A picker whose choices the test makes; the bytes go to and from real files.</summary>
public sealed class ChosenFiles(string? open = null, string? save = null) : IFilePicker
{
    /// <summary>
    /// Both dialogs return the path given at construction, or null when none was given.
    /// </summary>
    public Task<string?> SaveAsync(string suggestedFileName, string extension) => Task.FromResult(save);
    public Task<string?> OpenAsync(string fileTypeName, string[] patterns) => Task.FromResult(open);
    public Task<byte[]> ReadAllBytesAsync(string path) => File.ReadAllBytesAsync(path);
    public Task WriteAllBytesAsync(string path, byte[] content) => File.WriteAllBytesAsync(path, content);
}

public class StockScreensTests
{
    [Fact]
    public async Task Catalog_adds_edits_refuses_duplicates_archives_and_suggests_a_price()
    {
        using var services = new ShopServices();
        var catalog = new CatalogViewModel(services.Catalog(), services.User);
        catalog.NameText = "Kettle";
        catalog.PriceText = "350";
        catalog.MarginText = "20";
        await catalog.AddCommand.ExecuteAsync(null);
        catalog.NameText = "Charger";
        catalog.BarcodeText = "6221234567890";
        catalog.PriceText = "1200";
        catalog.MarginText = "10";
        await catalog.AddCommand.ExecuteAsync(null);
        Assert.Equal(2, catalog.Items.Count);

        catalog.SelectedItem = catalog.Items.Single(r => r.Name == "Kettle");
        // Renaming an item to another item's name is refused; the rename that follows, to a new
        // name, is accepted.
        catalog.NameText = "Charger";
        await catalog.SaveCommand.ExecuteAsync(null);
        Assert.Equal(Strings.OperationNotAllowed, catalog.Error);
        catalog.NameText = "Kettle 2L";
        await catalog.SaveCommand.ExecuteAsync(null);
        Assert.Contains(catalog.Items, r => r.Name == "Kettle 2L");

        var itemId = catalog.Items.Single(r => r.Name == "Kettle 2L").ItemId;
        // A rate of 1_500 and a dirham purchase at 100_000 give the price suggestion a cost to
        // work from.
        await services.Rates().RecordAsync(1_500);
        await services.Purchases().RecordInDirhamsAsync(itemId, 1, 100_000);
        catalog.SelectedItem = catalog.Items.Single(r => r.ItemId == itemId);
        await catalog.SuggestCommand.ExecuteAsync(null);
        await catalog.ApplySuggestionCommand.ExecuteAsync(null);
        // The applied suggestion is the sell price for that cost, that rate and the item's 20
        // margin, written without thousands separators.
        Assert.Equal(Money.FormatPounds(Pricing.SellPrice(100_000, 1_500, 20)).Replace(",", ""), catalog.PriceText);

        // Archiving keeps the item in the list and in the stock lines; only its IsArchived flag
        // changes.
        await catalog.ArchiveCommand.ExecuteAsync(null);
        Assert.True((await services.Catalog().FindAsync(itemId))!.IsArchived);
        Assert.Equal(2, catalog.Items.Count);
        Assert.Contains(catalog.StockLines, s => s.ItemId == itemId);
    }

    [Fact]
    public async Task Excel_template_is_written_read_back_filled_and_imported_and_error_rows_are_saved()
    {
        using var services = new ShopServices();
        // Kettle starts with 2 in stock.
        services.Stock("Kettle", 35_000, 2);
        await services.Rates().RecordAsync(1_500);
        var template = Path.Combine(services.Shop.Folder, "template.xlsx");
        var errors = Path.Combine(services.Shop.Folder, "errors.xlsx");
        // The same path is both saved to and opened, so the screen reads back the template it
        // wrote.
        var excel = new ExcelImportViewModel(new LocalExcelImportService(services.Gate, services.Session, services.Clock),
            new ChosenFiles(open: template, save: template), services.User);

        // The written template holds the existing Kettle, and read back untouched it gives a
        // single error row.
        await excel.CurrentTemplateCommand.ExecuteAsync(null);
        await excel.ChooseFileCommand.ExecuteAsync(null);
        Assert.Equal((0, 0, 1), (excel.NewCount, excel.AddStockCount, excel.ErrorCount)); // no quantity yet

        using (var workbook = new XLWorkbook(template))
        {
            var sheet = workbook.Worksheets.First();
            // Column 7 takes the quantity, so 3 more Kettles turn that row into a stock addition.
            // Row 3 is a new item with price and other fields filled in. Row 4, a Cable with only
            // a name and a quantity, stays an error.
            sheet.Cell(2, 7).SetValue("3");
            sheet.Cell(3, 1).SetValue("Charger Samsung A10");
            sheet.Cell(3, 2).SetValue("A10");
            sheet.Cell(3, 4).SetValue("1,200");
            sheet.Cell(3, 5).SetValue("40");
            sheet.Cell(3, 6).SetValue("درهم");
            sheet.Cell(3, 7).SetValue("2");
            sheet.Cell(4, 1).SetValue("Cable");
            sheet.Cell(4, 7).SetValue("1");
            workbook.Save();
        }

        await excel.ChooseFileCommand.ExecuteAsync(null);
        // The edited sheet gives one new item, one stock addition and one error.
        Assert.Equal((1, 1, 1), (excel.NewCount, excel.AddStockCount, excel.ErrorCount));
        await excel.ImportCommand.ExecuteAsync(null);
        Assert.True(excel.IsSuccessPhase, excel.Error);
        var charger = (await services.Catalog().ListAsync(false)).Single(i => i.Name == "Charger Samsung A10");
        Assert.Equal(2, charger.Quantity);
        // Kettle stock is 2 + 3 = 5, and the new charger starts at 2.
        Assert.Equal(5, (await services.Catalog().ListAsync(false)).Single(i => i.Name == "Kettle").Quantity);

        var errorsScreen = new ExcelImportViewModel(new LocalExcelImportService(services.Gate, services.Session, services.Clock),
            new ChosenFiles(save: errors), services.User);
        // The workbook is analyzed again straight from its bytes, without the open dialog, so the
        // errors command has rows to save.
        await errorsScreen.AnalyzeBytesAsync("template.xlsx", File.ReadAllBytes(template));
        await errorsScreen.ErrorsCommand.ExecuteAsync(null);
        using var saved = new XLWorkbook(errors);
        var row = saved.Worksheets.First().Row(2);
        // The error sheet keeps each failing row's cells and adds the reason in column 8, with the
        // first failing row on row 2.
        Assert.Equal(("Cable", Strings.ExcelErrorEmptyDevice), (row.Cell(1).GetString(), row.Cell(8).GetString()));
    }

    [Fact]
    public async Task Purchases_in_dirhams_need_a_rate_and_a_sold_purchase_cannot_be_reversed()
    {
        using var services = new ShopServices();
        var item = await services.Catalog().AddAsync(new CatalogItemRequest("Kettle", null, 35_000, 20));
        var rate = new DirhamRateViewModel(services.Rates(), services.User);
        PurchasesViewModel Screen() => new(services.Catalog(), services.Purchases(), services.Rates(), services.User);

        var purchases = Screen();
        await purchases.LoadAsync();
        // No rate is recorded yet, so buying in dirhams is not offered and a dirham purchase is
        // refused.
        Assert.False(purchases.CanBuyInDirhams);
        purchases.SelectedItemId = item.ItemId;
        purchases.IsDirhams = true;
        purchases.QuantityText = "2";
        purchases.UnitCostText = "1000";
        await purchases.RecordCommand.ExecuteAsync(null);
        Assert.Equal(Strings.DirhamRateMissing, purchases.Error);

        rate.RateText = "15";
        await rate.RecordCommand.ExecuteAsync(null);
        Assert.Equal(1_500, (await services.Rates().TodayAsync())!.PiastersPerDirham);

        // A fresh screen picks up the newly recorded rate when it loads.
        purchases = Screen();
        await purchases.LoadAsync();
        purchases.SelectedItemId = item.ItemId;
        purchases.IsDirhams = true;
        purchases.QuantityText = "2";
        purchases.UnitCostText = "1000";
        // The preview converts 2 units at 100_000 with the 1_500 rate, and the recorded row must
        // show the same figure.
        Assert.Equal(Money.FormatPounds(PurchaseCost.ToPiasters(2, 100_000, 1_500)), purchases.PreviewTotalText);
        await purchases.RecordCommand.ExecuteAsync(null);
        var row = Assert.Single(purchases.DayPurchases);
        Assert.Equal(Money.FormatPounds(PurchaseCost.ToPiasters(2, 100_000, 1_500)), row.TotalCostText);

        // Selling one of the bought Kettles makes the purchase no longer reversible.
        await services.Sales().PostAsync([new SaleLineRequest(item.ItemId, 1, 35_000)], 0);
        purchases.SelectedPurchase = row;
        await purchases.ReverseCommand.ExecuteAsync(null);
        Assert.Equal(Strings.PurchaseNotReversible, purchases.Error);
    }
}
