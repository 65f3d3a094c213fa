/*
 * Drives a three-step Excel invoice import: choose a file, review the analysed rows, then show the
 * result. Choosing a file reads its bytes through the picker and hands them to the import service,
 * which classifies every row and returns an ExcelImportFile. That result is kept in _file, and the
 * counts, cost and button text are computed from it on demand. Because those derived values are
 * not observable fields, every change to _file must be followed by NotifyFileChanged. Import sends
 * only the rows without errors, and the error rows can be exported to a separate workbook.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Media;
using Brimelor.Client;
using Brimelor.Core;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Brimelor.App;

/// <summary>إدخال فاتورة بإكسل — المسؤول وحده.</summary>
public sealed partial class ExcelImportViewModel : ObservableObject, IScreenLoad
{
    private readonly IExcelImportService _excel;
    private readonly Services.IFilePicker _picker;
    private readonly CurrentUser? _currentUser;
    private readonly Action? _closed;
    /// <summary>
    /// Null until an analysis succeeds, and reset to null by LoadAsync. While it is null, every
    /// count is 0 and TotalCostText is empty.
    /// </summary>
    private ExcelImportFile? _file;

    /// <summary>
    /// Setting this through the generated property runs OnPhaseChanged, which refreshes every step
    /// flag and both gated commands.
    /// </summary>
    [ObservableProperty]
    private ExcelPhase _phase;

    [ObservableProperty]
    private string? _error;

    [ObservableProperty]
    private bool _isBusy;

    [ObservableProperty]
    private string? _message;

    [ObservableProperty]
    private IReadOnlyList<ExcelPreviewRow> _rows = [];

    [ObservableProperty]
    private string _fileTitle = string.Empty;

    [ObservableProperty]
    private string _fileSheetText = string.Empty;

    [ObservableProperty]
    private string _successDetailText = string.Empty;

    /// <summary>
    /// The picker may be null. The template, choose-file and error-export paths then set Error and
    /// return instead of opening a dialog.
    /// </summary>
    public ExcelImportViewModel(
        IExcelImportService excel,
        Services.IFilePicker? picker,
        CurrentUser? currentUser = null,
        Action? closed = null)
    {
        _excel = excel ?? throw new ArgumentNullException(nameof(excel));
        _picker = picker;
        _currentUser = currentUser;
        _closed = closed;
        NewTemplateCommand = new AsyncRelayCommand(() => SaveTemplateAsync(false));
        CurrentTemplateCommand = new AsyncRelayCommand(() => SaveTemplateAsync(true));
        ChooseFileCommand = new AsyncRelayCommand(ChooseFileAsync);
        // Import is enabled only with the catalog permission and at least one row marked new or
        // add-stock. Both conditions are re-evaluated from NotifyFileChanged and OnPhaseChanged.
        ImportCommand = new AsyncRelayCommand(ImportAsync, () => CanImport && ImportableCount > 0);
        // This command has no permission check; it only needs at least one error row in the
        // current file.
        ErrorsCommand = new AsyncRelayCommand(ErrorsAsync, () => HasErrors);
        // With no callback supplied, Back does nothing.
        BackCommand = new RelayCommand(() => _closed?.Invoke());
    }

    /// <summary>إدخال الفاتورة امتياز المسؤول إطلاقًا.</summary>
    public bool CanImport => _currentUser?.Allows(Permission.ManageCatalog) == true;

    /// <summary>تظهر الخطوة المناسبة.</summary>
    public bool IsChoosePhase => Phase == ExcelPhase.Choose;

    /// <inheritdoc cref="IsChoosePhase" />
    public bool IsReviewPhase => Phase == ExcelPhase.Review;

    /// <inheritdoc cref="IsChoosePhase" />
    public bool IsSuccessPhase => Phase is ExcelPhase.Success;

    /// <summary>المعالج: خطوة منتهية.</summary>
    public bool IsStep1Done => Phase is ExcelPhase.Review or ExcelPhase.Success;

    /// <summary>المعالج: الخطوة الحالية.</summary>
    public bool IsStep1On => Phase == ExcelPhase.Choose;

    /// <inheritdoc cref="IsStep1Done" />
    public bool IsStep2Done => Phase == ExcelPhase.Success;

    /// <inheritdoc cref="IsStep1On" />
    public bool IsStep2On => Phase == ExcelPhase.Review;

    /// <inheritdoc cref="IsStep1On" />
    public bool IsStep3On => Phase == ExcelPhase.Success;

    /// <inheritdoc cref="ExcelImportFile.NewCount" />
    public int NewCount => _file?.NewCount ?? 0;

    /// <inheritdoc cref="ExcelImportFile.AddStockCount" />
    public int AddStockCount => _file?.AddStockCount ?? 0;

    /// <inheritdoc cref="ExcelImportFile.ErrorCount" />
    public int ErrorCount => _file?.ErrorCount ?? 0;

    /// <summary>كل ما يُستورد: <c>جديد + أرصدة</c>.</summary>
    public int ImportableCount => NewCount + AddStockCount;

    /// <inheritdoc cref="ExcelImportFile.TotalCostPiasters" />
    public string TotalCostText => _file is null
        ? string.Empty
        : Money.FormatPounds(
            (_file.TotalCostPiasters + Money.PiastersPerPound / 2) / Money.PiastersPerPound * Money.PiastersPerPound);

    /// <summary>زر الصفوف التي فيها خطأ ظاهر إطلاقًا.</summary>
    public bool HasErrors => ErrorCount > 0;

    /// <inheritdoc cref="ImportableCount" />
    public string ImportButtonText => $"إدخال الفاتورة ({ImportableCount})";

    /// <summary>أوامر المعالج: القوالب واختيار الملف والإدخال وملف الأخطاء.</summary>
    public IAsyncRelayCommand NewTemplateCommand { get; }

    /// <inheritdoc cref="NewTemplateCommand" />
    public IAsyncRelayCommand CurrentTemplateCommand { get; }

    /// <inheritdoc cref="NewTemplateCommand" />
    public IAsyncRelayCommand ChooseFileCommand { get; }

    /// <inheritdoc cref="NewTemplateCommand" />
    public IAsyncRelayCommand ImportCommand { get; }

    /// <inheritdoc cref="NewTemplateCommand" />
    public IAsyncRelayCommand ErrorsCommand { get; }

    /// <summary>عودة إلى الإدارة.</summary>
    public IRelayCommand BackCommand { get; }

    /// <summary>
    /// Returns the wizard to step 1 and drops any analysed file, so reopening the screen never
    /// shows a stale review. NotifyFileChanged is needed because _file is assigned directly and
    /// raises nothing.
    /// </summary>
    public Task LoadAsync()
    {
        Phase = ExcelPhase.Choose;
        Rows = [];
        _file = null;
        Error = null;
        Message = null;
        FileTitle = string.Empty;
        FileSheetText = string.Empty;
        SuccessDetailText = string.Empty;
        NotifyFileChanged();
        return Task.CompletedTask;
    }

    /// <summary>يحلّل ملفًا بمساره — الجزء الذي يستدعيه <see cref="ChooseFileCommand"/>، معرّض للاختبار.</summary>
    /// <param name="path">مسار الملف المختار.</param>
    /// <returns>تحليل الملف.</returns>
    public async Task AnalyzePathAsync(string path)
    {
        // Only the file name is passed on to the service, as the name of the file; the full path
        // is used just to read the bytes.
        string fileName = Path.GetFileName(path);
        byte[] content = await _picker.ReadAllBytesAsync(path);
        await AnalyzeBytesAsync(fileName, content);
    }

    /// <summary>يحلّل ملفًا محمّلًا في الذاكرة.</summary>
    /// <param name="fileName">اسمه.</param>
    /// <param name="content">محتواه.</param>
    /// <returns>التحليل.</returns>
    public async Task AnalyzeBytesAsync(string fileName, byte[] content)
    {
        // If the analysis throws, the previous _file, Rows and Phase stay as they were and only
        // Error changes.
        try
        {
            // السجل وحالة كل صف وتكلفة الفاتورة في خدمة واحدة — الواجهة لا تُعيد تفسيرها.
            ExcelImportFile file = await _excel.AnalyzeAsync(content, fileName);
            // _file is set before NotifyFileChanged so the derived counts read the new file. Phase
            // is set last so OnPhaseChanged re-checks the commands against that file.
            _file = file;
            Rows = file.Rows.Select(ToRow).ToList();
            FileTitle = file.FileName;
            FileSheetText = BuildSheetText(file);
            NotifyFileChanged();
            Error = null;
            Phase = ExcelPhase.Review;
        }
        catch (Exception ex)
        {
            Error = ErrorMessages.For(ex);
        }
    }

    /// <summary>
    /// Both templates are exported here: fill only changes the suggested file name and is passed
    /// through to ExportTemplateAsync. If the user cancels the save dialog, nothing is written and
    /// no message is shown.
    /// </summary>
    private async Task SaveTemplateAsync(bool fill)
    {
        if (_picker is null)
        {
            Error = "تعذّر فتح اختيار الملف؛ أعد المحاولة";
            return;
        }

        IsBusy = true;
        try
        {
            Error = null;
            string suggested = (fill
                ? "ملف بأصنافي الحالية"
                : "ملف فاتورة جديدة") + ".xlsx";
            string? path = await _picker.SaveAsync(suggested, ".xlsx");
            if (path is not null)
            {
                await _excel.ExportTemplateAsync(path, fill);
                Message = "حُفظ الملف في المكان الذي اخترته";
            }
        }
        catch (Exception ex)
        {
            Error = ErrorMessages.For(ex);
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// IsBusy covers the whole flow, dialog and analysis, because AnalyzeBytesAsync does not set it
    /// itself.
    /// </summary>
    private async Task ChooseFileAsync()
    {
        if (_picker is null)
        {
            Error = "تعذّر فتح اختيار الملف؛ أعد المحاولة";
            return;
        }

        IsBusy = true;
        try
        {
            Error = null;
            string[] filter =
            [
                "*.xlsx", "*.xls",
            ];
            string? path = await _picker.OpenAsync("Excel", filter);
            if (path is not null)
            {
                // A failure in the analysis is caught inside AnalyzeBytesAsync. A failure while
                // reading the file reaches the catch below.
                await AnalyzePathAsync(path);
            }
        }
        catch (Exception ex)
        {
            Error = ErrorMessages.For(ex);
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async Task ImportAsync()
    {
        // The guards are repeated because the method can run while the command's can-execute state
        // is stale.
        if (_file is null || !CanImport || ImportableCount == 0)
        {
            return;
        }

        IsBusy = true;
        try
        {
            Error = null;

            // Every row whose status is not Error is sent, so new rows and add-stock rows go in
            // one call under the analysed file's name.
            var rows = _file.Rows
                .Where(r => r.Status != ExcelRowStatus.Error)
                .ToList();
            ExcelImportResult result = await _excel.ImportAsync(FileTitle, rows);
            SuccessDetailText = $"{result.Lines} صنفًا · {result.Pieces} قطعة · "
                + Money.FormatPounds(result.TotalCostPiasters);
            // Moves to step 3 only on success. A failed import leaves the wizard on the review
            // step with Error set.
            Phase = ExcelPhase.Success;
        }
        catch (Exception ex)
        {
            Error = ErrorMessages.For(ex);
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// With no analysed file there is nothing to export, so the method returns without touching
    /// Error.
    /// </summary>
    private async Task ErrorsAsync()
    {
        if (_file is null)
        {
            return;
        }

        if (_picker is null)
        {
            Error = "تعذّر فتح اختيار الملف؛ أعد المحاولة";
            return;
        }

        IsBusy = true;
        try
        {
            Error = null;
            string? path = await _picker.SaveAsync("صفوف-الأخطاء.xlsx", ".xlsx");
            if (path is not null)
            {
                // The error rows are filtered only after a save path is chosen, so cancelling does
                // no work.
                var bad = _file.Rows.Where(r => r.Status == ExcelRowStatus.Error).ToList();
                await _excel.ExportErrorsAsync(path, bad);
                Message = "حُفظ الملف في المكان الذي اخترته";
            }
        }
        catch (Exception ex)
        {
            Error = ErrorMessages.For(ex);
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Generated hook called when Phase changes. It raises each Is… flag because they are computed
    /// from Phase and would otherwise never refresh in the view.
    /// </summary>
    partial void OnPhaseChanged(ExcelPhase value)
    {
        OnPropertyChanged(nameof(IsChoosePhase));
        OnPropertyChanged(nameof(IsReviewPhase));
        OnPropertyChanged(nameof(IsSuccessPhase));
        OnPropertyChanged(nameof(IsStep1Done));
        OnPropertyChanged(nameof(IsStep1On));
        OnPropertyChanged(nameof(IsStep2Done));
        OnPropertyChanged(nameof(IsStep2On));
        OnPropertyChanged(nameof(IsStep3On));
        ErrorsCommand.NotifyCanExecuteChanged();
        ImportCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Raises every value computed from _file and re-evaluates both gated commands. Call it after
    /// each assignment to _file.
    /// </summary>
    private void NotifyFileChanged()
    {
        OnPropertyChanged(nameof(NewCount));
        OnPropertyChanged(nameof(AddStockCount));
        OnPropertyChanged(nameof(ErrorCount));
        OnPropertyChanged(nameof(ImportableCount));
        OnPropertyChanged(nameof(TotalCostText));
        OnPropertyChanged(nameof(HasErrors));
        OnPropertyChanged(nameof(ImportButtonText));
        ErrorsCommand.NotifyCanExecuteChanged();
        ImportCommand.NotifyCanExecuteChanged();
    }

    private static string BuildSheetText(ExcelImportFile file)
    {
        // When the file carries no rate, the label reads "not recorded" instead of a formatted
        // amount.
        string rate = file.RatePiastersPerDirham is { } r
            ? Money.FormatPounds(r) + " جنيه"
            : "غير مسجّل";
        return string.Format(
            "الورقة الأولى · {0} صف · سعر الدرهم {1}",
            file.RowCount,
            rate);
    }

    private static ExcelPreviewRow ToRow(ExcelImportRow row)
    {
        // A negative parsed price means no usable value: the raw cell text is shown, or a dash if
        // the cell was empty.
        string salePrice = row.SalePricePiasters >= 0
            ? Money.FormatPounds(row.SalePricePiasters)
            : string.IsNullOrEmpty(row.SalePriceText)
                ? "—"
                : row.SalePriceText;
        string cost = string.IsNullOrEmpty(row.CostText)
            ? "—"
            : row.CostText;
        // The cell's own text wins when present. Otherwise Dirham shows as dirham and any other
        // currency as pound.
        string currency = string.IsNullOrWhiteSpace(row.CurrencyText)
            ? row.Currency == PurchaseCurrency.Dirham
                ? "درهم"
                : "جنيه"
            : row.CurrencyText.Trim();
        string quantity = string.IsNullOrEmpty(row.QuantityText)
            ? "—"
            : row.QuantityText;
        // An error row without an error code is labelled as an unknown item name.
        string status = row.Status switch
        {
            ExcelRowStatus.New => "✓ جديد",
            ExcelRowStatus.AddStock => string.Format(
                "● موجود — تُضاف الكمية {0}",
                row.Quantity),
            _ => $"✗ {Strings.ExcelError(row.ErrorCode ?? ExcelErrorCode.UnknownItemName)}",
        };
        // The background colour follows the same three-way split as the status text.
        IBrush bg = row.Status switch
        {
            ExcelRowStatus.New => ExcelPalette.Ok,
            ExcelRowStatus.AddStock => ExcelPalette.Warn,
            _ => ExcelPalette.Err,
        };
        return new ExcelPreviewRow(
            row.RowNumber,
            row.ItemName ?? string.Empty,
            row.DeviceName ?? string.Empty,
            salePrice,
            cost,
            currency,
            quantity,
            status,
            bg,
            row.Status == ExcelRowStatus.Error);
    }

    /// <summary>الخطوة الوحيدة المعروضة — المعالج ثلاث خطوات موجهة.</summary>
    public enum ExcelPhase
    {
        /// <summary>خطوة 1: اختيار الملف.</summary>
        Choose,

        /// <summary>خطوة 2: المراجعة.</summary>
        Review,

        /// <summary>خطوة 3: النتيجة.</summary>
        Success,
    }
}
