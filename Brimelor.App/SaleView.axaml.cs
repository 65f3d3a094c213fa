/*
 * Lays out the whole point-of-sale screen in code as a right-to-left, two-column grid. One side
 * holds the search box, customer picker, debt-settlement form and invoice lines; the other holds
 * the customer card, totals, payment choice, complete button and last receipt. Every value and
 * command comes from the DataContext through string-path reflection bindings, and styling comes
 * from theme resources looked up once by key, so a mistyped path or key shows up only at runtime.
 * Several panels share one grid cell and take turns through bound IsVisible flags. Two key
 * handlers route Enter in the search box and F9 anywhere to the SaleViewModel.
 */
using System;
using System.Text.Json.Serialization;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Brimelor.Client;
using Brimelor.Data;
using Brimelor.Devices;
using Avalonia.Media;

namespace Brimelor.App;

public partial class SaleView : UserControl
{
    /// <summary>
    /// The tree is created once, here; a later DataContext change needs no rebuild because every
    /// binding re-resolves against the new context.
    /// </summary>
    public SaleView()
    {
        InitializeComponent();
    }

    /// <summary>Enter adds what the search box matches.</summary>
    private async void OnSearchKeyDown(object? sender, KeyEventArgs e)
    {
        // The handler needs the view model itself; with any other DataContext the key is left
        // unhandled and routes on as usual.
        if (DataContext is not SaleViewModel sale)
        {
            return;
        }

        // Only Enter is acted on; every other key is left to the TextBox.
        if (e.Key == Key.Enter)
        {
            // Handled is set before the await because the handler returns to the router at its
            // first await, and setting the flag afterwards would be too late to affect routing.
            e.Handled = true;
            await sale.AddFromSearchAsync();
        }
    }

    /// <summary>F9 completes the sale from anywhere on the screen.</summary>
    protected override async void OnKeyDown(KeyEventArgs e)
    {
        // The base call runs first so the control's own key handling still happens before F9 is
        // checked.
        base.OnKeyDown(e);
        // F9 is taken only when the command reports it can run; otherwise the key stays unhandled.
        // Because KeyDown bubbles, the key reaches this override from whichever child has focus,
        // unless something handled it on the way.
        if (e.Key == Key.F9 && DataContext is SaleViewModel sale && sale.CompleteSaleCommand.CanExecute(null))
        {
            // As in the Enter handler, Handled must be set before the first await to count.
            e.Handled = true;
            await sale.CompleteSaleCommand.ExecuteAsync(null);
        }
    }

    /// <summary>
    /// Builds the tree: right-to-left flow for the whole view, two non-hit-testable glow layers
    /// placed before the layout so they draw underneath and let pointer input pass through, and a
    /// grid of a stretching sale column, a 16-wide gap and a 396-wide checkout column. With
    /// RightToLeft flow, column 0 is placed at the right edge. The name scope is attached to the
    /// view and completed only after BuildSaleColumn has registered "SearchBox" in it, so that name
    /// can be looked up from this control.
    /// </summary>
    private void InitializeComponent()
    {
        var nameScope = new NameScope();

        FlowDirection = FlowDirection.RightToLeft;
        SetResource(this, TemplatedControl.FontFamilyProperty, "TextFont");

        var mintGlow = new Border { IsHitTestVisible = false };
        SetResource(mintGlow, Border.BackgroundProperty, "GlowMintBrush");

        var blueGlow = new Border { IsHitTestVisible = false };
        SetResource(blueGlow, Border.BackgroundProperty, "GlowBlueBrush");

        var saleColumn = BuildSaleColumn(nameScope);
        Grid.SetColumn(saleColumn, 0);

        var checkoutColumn = BuildCheckoutColumn();
        Grid.SetColumn(checkoutColumn, 2);

        var layout = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,16,396"),
            Margin = new Thickness(16),
            Children = { saleColumn, checkoutColumn },
        };

        Content = new Panel { Children = { mintGlow, blueGlow, layout } };

        NameScope.SetNameScope(this, nameScope);
        nameScope.Complete();
    }

    /// <summary>
    /// Stacks the search box in row 0, a shared results cell in row 1 and the invoice in row 2. Row
    /// 1 holds three panels, the customer results, the settle form and the item search results,
    /// each shown by its own flag, so normally one of them is visible at a time.
    /// </summary>
    private Grid BuildSaleColumn(INameScope nameScope)
    {
        var column = new Grid { RowDefinitions = new RowDefinitions("Auto,Auto,*") };

        // The name is both set on the control and registered in the scope passed in by
        // InitializeComponent; the scope is what name lookups search.
        var searchBox = new TextBox { Name = "SearchBox", Classes = { "smart" } };
        nameScope.Register("SearchBox", searchBox);
        Grid.SetRow(searchBox, 0);
        // TextBox.Text binds two-way by default, so typing writes SearchText back to the view
        // model before Enter is pressed.
        BindPath(searchBox, TextBox.TextProperty, "SearchText");
        // The placeholder is bound as well, so the view model decides what the empty box prompts
        // for.
        BindPath(searchBox, TextBox.PlaceholderTextProperty, "SearchWatermarkText");
        // Attached to the box itself, so Enter is acted on only for key presses routed through the
        // search box; handledEventsToo is left false, so a key already handled earlier on the
        // route does not arrive here.
        searchBox.AddHandler(KeyDownEvent, OnSearchKeyDown, RoutingStrategies.Direct | RoutingStrategies.Bubble);

        // The icon geometry is a circle of radius 7 plus a short diagonal stroke, stretched
        // uniformly into 20 by 20.
        var searchIcon = new Avalonia.Controls.Shapes.Path
        {
            Data = Geometry.Parse("M11 4a7 7 0 1 0 0 14a7 7 0 1 0 0-14z M20 20l-4-4"),
            Width = 20,
            Height = 20,
            Stretch = Stretch.Uniform,
            StrokeThickness = 2,
            StrokeLineCap = PenLineCap.Round,
            Margin = new Thickness(0, 0, 12, 0),
        };
        // Only the stroke comes from the theme; no fill is set, so the shape draws as an outline.
        SetResource(searchIcon, Shape.StrokeProperty, "AccentBrush");
        searchBox.InnerLeftContent = searchIcon;

        var searchHint = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 4,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(12, 0, 0, 0),
            Children = { MutedText("الكمية * الاسم ثم", 12), MutedText("Enter", 12) },
        };
        // The "!" prefix in the path negates the boolean, so the hint shows only while
        // IsCustomerMode is false.
        BindPath(searchHint, IsVisibleProperty, "!IsCustomerMode");
        searchBox.InnerRightContent = searchHint;
        column.Children.Add(searchBox);

        // Each customer row comes from BuildCustomerResultItem; the template ignores its item
        // argument because the returned control gets the row object as its DataContext and binds
        // to it itself.
        var customerRows = new ItemsControl
        {
            ItemTemplate = new FuncDataTemplate<object>((_, _) => BuildCustomerResultItem()),
        };
        BindPath(customerRows, ItemsControl.ItemsSourceProperty, "CustomerRows");

        var newCustomerText = new TextBlock { FontSize = 14 };
        BindPath(newCustomerText, TextBlock.TextProperty, "NewCustomerText");
        SetResource(newCustomerText, TextBlock.ForegroundProperty, "AccentBrush");

        // The add-customer button sits under the list inside the same frame, shows only while
        // CanAddCustomer is true and takes its label from NewCustomerText.
        var addCustomerButton = new Button { Classes = { "result" }, Content = newCustomerText };
        BindPath(addCustomerButton, Button.CommandProperty, "AddNewCustomerCommand");
        BindPath(addCustomerButton, IsVisibleProperty, "CanAddCustomer");

        var customerResults = new Border
        {
            Classes = { "glass" },
            Margin = new Thickness(0, 16, 0, 0),
            Padding = new Thickness(6),
            Child = new StackPanel { Children = { customerRows, addCustomerButton } },
        };
        Grid.SetRow(customerResults, 1);
        BindPath(customerResults, IsVisibleProperty, "HasCustomerResults");
        column.Children.Add(customerResults);

        // Added after the customer results and before the search results, which decides which of
        // the three draws on top if their flags are ever true together.
        var settlePanel = BuildSettlePanel();
        Grid.SetRow(settlePanel, 1);
        column.Children.Add(settlePanel);

        // Search rows use SaleSearchRowView, a separate control, which receives each search row
        // object as its DataContext.
        var searchRows = new ItemsControl
        {
            ItemTemplate = new FuncDataTemplate<object>((_, _) => new SaleSearchRowView()),
        };
        BindPath(searchRows, ItemsControl.ItemsSourceProperty, "SearchRows");

        var searchResults = new Border
        {
            Classes = { "glass" },
            Margin = new Thickness(0, 16, 0, 0),
            Padding = new Thickness(6),
            Child = searchRows,
        };
        // Shares row 1 with the customer results and the settle form; added last, it draws over
        // them if shown at the same time.
        Grid.SetRow(searchResults, 1);
        BindPath(searchResults, IsVisibleProperty, "HasSearchResults");
        column.Children.Add(searchResults);

        // Row 2 is the only star row, so the invoice panel gets whatever height the search box and
        // the visible row-1 panel leave.
        var invoicePanel = BuildInvoicePanel();
        Grid.SetRow(invoicePanel, 2);
        column.Children.Add(invoicePanel);

        return column;
    }

    /// <summary>
    /// Builds the settle-debt form: a header with the customer name, a field grid, and a footer
    /// with the balance after payment beside the current balance and the record button.
    /// </summary>
    private Border BuildSettlePanel()
    {
        var customerName = MutedText(null, 12);
        Grid.SetColumn(customerName, 1);
        customerName.VerticalAlignment = VerticalAlignment.Center;
        BindPath(customerName, TextBlock.TextProperty, "CustomerName");

        var header = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            Children =
            {
                new TextBlock { Text = "سداد من الرصيد الآجل", FontSize = 16, FontWeight = FontWeight.SemiBold },
                customerName,
            },
        };

        // Labels go in rows 0 and 4 and fields in rows 2 and 6, with 6- and 12-high spacers
        // between; content uses columns 0 and 2 around a 16 gap. The first column holds the amount
        // and the bank transaction number, the second the method buttons and the note.
        var fields = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,16,*"),
            RowDefinitions = new RowDefinitions("Auto,6,Auto,12,Auto,6,Auto"),
        };

        var amountLabel = MutedText("المبلغ المسدَّد", 12);
        Grid.SetRow(amountLabel, 0);
        Grid.SetColumn(amountLabel, 0);
        fields.Children.Add(amountLabel);

        // The amount field stacks three layers in one Panel: a themed frame, a TextBlock showing
        // SettleAmountDisplay, and the editable TextBox added last. Being on top, the box takes
        // pointer and keyboard input and writes SettleAmountText, while the display text is a
        // separate bound value.
        var amountFrame = new Border { Classes = { "glass" } };
        SetResource(amountFrame, Border.CornerRadiusProperty, "FieldRadius");
        SetResource(amountFrame, Border.BorderBrushProperty, "AccentLineBrush");

        var amountDisplay = new TextBlock
        {
            Classes = { "numberText" },
            FontSize = 19,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(14, 0, 14, 0),
        };
        BindPath(amountDisplay, TextBlock.TextProperty, "SettleAmountDisplay");
        SetResource(amountDisplay, TextBlock.ForegroundProperty, "AccentBrush");

        var amountBox = new TextBox { Classes = { "numberText", "overlay" } };
        BindPath(amountBox, TextBox.TextProperty, "SettleAmountText");
        // The automation name gives assistive tools a label, since the visible label is a separate
        // TextBlock not linked to the box.
        AutomationProperties.SetName(amountBox, "المبلغ المسدَّد");

        var amountField = new Panel { Height = 46, Children = { amountFrame, amountDisplay, amountBox } };
        Grid.SetRow(amountField, 2);
        Grid.SetColumn(amountField, 0);
        fields.Children.Add(amountField);

        var methodLabel = MutedText("طريقة السداد", 12);
        Grid.SetRow(methodLabel, 0);
        Grid.SetColumn(methodLabel, 2);
        fields.Children.Add(methodLabel);

        // Both buttons send SelectSettleMethodCommand, with "cash" or "bank" as parameter; their
        // "on" class follows IsSettleCash and IsSettleBank, so the view model decides which one
        // looks selected.
        var methods = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,8,*"),
            Children =
            {
                PayButton("نقدًا", "IsSettleCash", "SelectSettleMethodCommand", "cash", 0),
                PayButton("بنكك", "IsSettleBank", "SelectSettleMethodCommand", "bank", 2),
            },
        };
        Grid.SetRow(methods, 2);
        Grid.SetColumn(methods, 2);
        fields.Children.Add(methods);

        var transactionLabel = new TextBlock { Text = "رقم العملية", FontSize = 12 };
        Grid.SetRow(transactionLabel, 4);
        Grid.SetColumn(transactionLabel, 0);
        SetResource(transactionLabel, TextBlock.ForegroundProperty, "AccentBrush");
        // The transaction label and box are both bound to IsSettleBank, so they hide together for
        // a cash settlement; the note in the second column stays visible either way.
        BindPath(transactionLabel, IsVisibleProperty, "IsSettleBank");
        fields.Children.Add(transactionLabel);

        var transactionBox = new TextBox { Classes = { "numberText" } };
        Grid.SetRow(transactionBox, 6);
        Grid.SetColumn(transactionBox, 0);
        BindPath(transactionBox, TextBox.TextProperty, "SettleTransactionText");
        BindPath(transactionBox, IsVisibleProperty, "IsSettleBank");
        AutomationProperties.SetName(transactionBox, "رقم العملية");
        fields.Children.Add(transactionBox);

        var noteLabel = MutedText("ملاحظة (اختياري)", 12);
        Grid.SetRow(noteLabel, 4);
        Grid.SetColumn(noteLabel, 2);
        fields.Children.Add(noteLabel);

        var noteBox = new TextBox();
        Grid.SetRow(noteBox, 6);
        Grid.SetColumn(noteBox, 2);
        BindPath(noteBox, TextBox.TextProperty, "SettleNoteText");
        AutomationProperties.SetName(noteBox, "ملاحظة (اختياري)");
        fields.Children.Add(noteBox);

        // The footer reads as balance after payment, then "from", then the current balance, in one
        // horizontal StackPanel so both amounts stay on a single line.
        var balanceAfterLabel = MutedText("الرصيد بعد السداد", 12);
        balanceAfterLabel.VerticalAlignment = VerticalAlignment.Center;

        var balanceAfter = new TextBlock { Classes = { "numberText" }, FontSize = 19, FontWeight = FontWeight.Bold };
        BindPath(balanceAfter, TextBlock.TextProperty, "BalanceAfterText");
        SetResource(balanceAfter, TextBlock.ForegroundProperty, "AccentBrush");

        var fromLabel = MutedText("من", 12);
        fromLabel.VerticalAlignment = VerticalAlignment.Center;

        var currentBalance = new TextBlock
        {
            Classes = { "numberText", "muted" },
            FontSize = 12,
            VerticalAlignment = VerticalAlignment.Center,
        };
        BindPath(currentBalance, TextBlock.TextProperty, "CustomerBalanceText");

        // The record button runs RecordPaymentCommand and, as a command-bound Button, is enabled
        // only while that command can execute.
        var recordButton = new Button
        {
            Classes = { "primary" },
            MinHeight = 50,
            Padding = new Thickness(28, 0, 28, 0),
            Content = "تسجيل السداد",
        };
        Grid.SetColumn(recordButton, 1);
        BindPath(recordButton, Button.CommandProperty, "RecordPaymentCommand");

        var footer = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            Children =
            {
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 6,
                    VerticalAlignment = VerticalAlignment.Center,
                    Children = { balanceAfterLabel, balanceAfter, fromLabel, currentBalance },
                },
                recordButton,
            },
        };

        var panel = new Border
        {
            Classes = { "glass" },
            Margin = new Thickness(0, 16, 0, 0),
            Padding = new Thickness(20, 16, 20, 16),
            Child = new StackPanel { Spacing = 12, Children = { header, fields, footer } },
        };
        // Shown only in settle mode, in the same row-1 cell as the two results panels.
        BindPath(panel, IsVisibleProperty, "IsSettleMode");
        return panel;
    }

    /// <summary>
    /// Builds the invoice card: a title row with the invoice number and item and piece counts, the
    /// column headers, a scrolling list of sale lines, and an error line. Rows are
    /// Auto,Auto,*,Auto, so only the lines list stretches and scrolls while the error stays pinned
    /// below it.
    /// </summary>
    private Border BuildInvoicePanel()
    {
        var invoiceNumber = new TextBlock
        {
            Classes = { "numberText", "muted" },
            FontSize = 16,
            VerticalAlignment = VerticalAlignment.Center,
        };
        BindPath(invoiceNumber, TextBlock.TextProperty, "InvoiceNumberText");

        var itemCount = new TextBlock { Classes = { "numberText" }, FontSize = 11 };
        BindPath(itemCount, TextBlock.TextProperty, "ItemCountText");
        SetResource(itemCount, TextBlock.ForegroundProperty, "AccentBrush");

        var itemsLabel = new TextBlock { Text = "الأصناف", FontSize = 11 };
        SetResource(itemsLabel, TextBlock.ForegroundProperty, "AccentBrush");

        var dot = new Ellipse
        {
            Width = 3,
            Height = 3,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(2, 0, 2, 0),
        };
        SetResource(dot, Shape.FillProperty, "AccentBrush");

        var pieceCount = new TextBlock { Classes = { "numberText" }, FontSize = 11 };
        BindPath(pieceCount, TextBlock.TextProperty, "PieceCountText");
        SetResource(pieceCount, TextBlock.ForegroundProperty, "AccentBrush");

        var piecesLabel = new TextBlock { Text = "القطع", FontSize = 11 };
        SetResource(piecesLabel, TextBlock.ForegroundProperty, "AccentBrush");

        // The chip shows the item count and piece count, both formatted by the view model, each
        // followed by its label, with a small accent dot between the two pairs.
        var countChip = new Border
        {
            Padding = new Thickness(10, 3, 10, 3),
            VerticalAlignment = VerticalAlignment.Center,
            Child = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 4,
                Children = { itemCount, itemsLabel, dot, pieceCount, piecesLabel },
            },
        };
        SetResource(countChip, Border.CornerRadiusProperty, "ChipRadius");
        SetResource(countChip, Border.BackgroundProperty, "AccentSoftBrush");

        var title = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 12,
            Height = 46,
            Children =
            {
                new TextBlock
                {
                    Text = "فاتورة جملة",
                    FontSize = 16,
                    FontWeight = FontWeight.SemiBold,
                    VerticalAlignment = VerticalAlignment.Center,
                },
                invoiceNumber,
                countChip,
            },
        };
        Grid.SetRow(title, 0);

        var itemHeader = MutedText("الصنف", 12);
        Grid.SetColumn(itemHeader, 0);
        itemHeader.VerticalAlignment = VerticalAlignment.Center;

        var quantityHeader = MutedText("الكمية", 12);
        Grid.SetColumn(quantityHeader, 1);
        quantityHeader.HorizontalAlignment = HorizontalAlignment.Center;
        quantityHeader.VerticalAlignment = VerticalAlignment.Center;

        var unitPriceHeader = MutedText("سعر الوحدة", 12);
        Grid.SetColumn(unitPriceHeader, 2);
        unitPriceHeader.HorizontalAlignment = HorizontalAlignment.Left;
        unitPriceHeader.VerticalAlignment = VerticalAlignment.Center;

        var totalHeader = MutedText("الإجمالي", 16);
        Grid.SetColumn(totalHeader, 3);
        totalHeader.HorizontalAlignment = HorizontalAlignment.Left;
        totalHeader.VerticalAlignment = VerticalAlignment.Center;

        // Column widths *,180,110,140,32. Headers line up with the line rows only if BuildSaleLine
        // uses the same widths. The last 32 column has no header.
        var columnHeaders = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,180,110,140,32"),
            Height = 40,
            Children = { itemHeader, quantityHeader, unitPriceHeader, totalHeader },
        };
        Grid.SetRow(columnHeaders, 1);

        // The template ignores the item; each control from BuildSaleLine binds against its own
        // line object as DataContext.
        var lines = new ItemsControl
        {
            ItemTemplate = new FuncDataTemplate<object>((_, _) => BuildSaleLine()),
        };
        BindPath(lines, ItemsControl.ItemsSourceProperty, "Lines");

        // The -24 horizontal margin cancels the panel's 24 horizontal padding, so the lines run
        // edge to edge; ClipToBounds on the panel keeps them inside its border. The vertical bar
        // appears only when the lines overflow.
        var linesScroller = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Margin = new Thickness(-24, 0, -24, 0),
            Content = lines,
        };
        Grid.SetRow(linesScroller, 2);

        var error = new TextBlock { TextWrapping = TextWrapping.Wrap };
        Grid.SetRow(error, 3);
        BindPath(error, TextBlock.TextProperty, "Error");
        SetResource(error, TextBlock.ForegroundProperty, "NoBrush");
        // ObjectConverters.IsNotNull turns Error into the boolean IsVisible needs, so the row
        // hides only while Error is null.
        error.Bind(IsVisibleProperty, new ReflectionBinding("Error") { Converter = ObjectConverters.IsNotNull });

        var panel = new Border
        {
            Classes = { "glass" },
            Margin = new Thickness(0, 16, 0, 0),
            Padding = new Thickness(24, 10, 24, 10),
            ClipToBounds = true,
            Child = new Grid
            {
                RowDefinitions = new RowDefinitions("Auto,Auto,*,Auto"),
                Children = { title, columnHeaders, linesScroller, error },
            },
        };
        SetResource(panel, Border.CornerRadiusProperty, "PanelRadius");
        return panel;
    }

    /// <summary>
    /// Builds the 396-wide checkout column, from the customer card down to the last receipt.
    /// </summary>
    private Grid BuildCheckoutColumn()
    {
        // Layout: customer in row 0, totals in row 2, the total card in row 4 (the only star row,
        // which absorbs spare height), payment methods in row 6, the bank panel in row 7 and the
        // complete button in row 9. Rows 1, 3, 5 and 8 are 16 spacers, so the bank panel sits
        // flush under the methods.
        // The cash panel shares row 7 with the bank panel, and the last receipt sits in row 11 under
        // the complete button.
        var column = new Grid { RowDefinitions = new RowDefinitions("Auto,16,Auto,16,*,16,Auto,Auto,16,Auto,16,Auto") };

        var customerName = new TextBlock { FontSize = 16, FontWeight = FontWeight.Medium };
        BindPath(customerName, TextBlock.TextProperty, "CustomerName");

        var wholesaleLabel = new TextBlock { Text = "جملة معتمد", FontSize = 11 };
        SetResource(wholesaleLabel, TextBlock.ForegroundProperty, "AccentBrush");

        // The wholesale chip shows only for IsWholesaleCustomer; the set HorizontalAlignment keeps
        // it from stretching across the card.
        var wholesaleChip = new Border
        {
            Padding = new Thickness(10, 2, 10, 2),
            HorizontalAlignment = HorizontalAlignment.Left,
            Child = wholesaleLabel,
        };
        SetResource(wholesaleChip, Border.CornerRadiusProperty, "ChipRadius");
        SetResource(wholesaleChip, Border.BackgroundProperty, "AccentSoftBrush");
        BindPath(wholesaleChip, IsVisibleProperty, "IsWholesaleCustomer");

        var balance = new TextBlock { Classes = { "numberText" }, FontSize = 12 };
        Grid.SetColumn(balance, 1);
        BindPath(balance, TextBlock.TextProperty, "CustomerBalanceText");

        var balanceRow = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            Margin = new Thickness(0, 4, 0, 0),
            Children = { MutedText("رصيد آجل سابق", 12), balance },
        };
        // Balance row, settle button and cash-customer button are all gated on HasCustomer, so
        // with no customer picked the card shows just its label, the name line and the chip if
        // set.
        BindPath(balanceRow, IsVisibleProperty, "HasCustomer");

        var settleButton = new Button
        {
            Classes = { "settle" },
            HorizontalAlignment = HorizontalAlignment.Left,
            Content = "تسديد",
        };
        BindPath(settleButton, IsVisibleProperty, "HasCustomer");
        // Runs ToggleSettleCommand; the settle form in the sale column is shown through
        // IsSettleMode.
        BindPath(settleButton, Button.CommandProperty, "ToggleSettleCommand");

        var clearCustomerButton = new Button
        {
            Classes = { "ghost" },
            HorizontalAlignment = HorizontalAlignment.Left,
            Content = "زبون نقدي",
        };
        // Back to a cash customer, shown only while a customer is picked.
        BindPath(clearCustomerButton, IsVisibleProperty, "HasCustomer");
        BindPath(clearCustomerButton, Button.CommandProperty, "ClearCustomerCommand");

        // The whole customer card is itself a button running ToggleCustomerModeCommand, with the
        // settle and cash-customer buttons nested inside its content.
        var customerButton = new Button
        {
            Classes = { "customer" },
            Content = new StackPanel
            {
                Spacing = 4,
                Children =
                {
                    MutedText("الزبون", 12), customerName, wholesaleChip, balanceRow,
                    new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { settleButton, clearCustomerButton } },
                },
            },
        };
        Grid.SetRow(customerButton, 0);
        // BindClass adds the "on" class while IsCustomerMode is true and removes it when false;
        // the same flag hides the search hint.
        customerButton.BindClass("on", new ReflectionBinding("IsCustomerMode"), null);
        BindPath(customerButton, Button.CommandProperty, "ToggleCustomerModeCommand");
        AutomationProperties.SetName(customerButton, "الزبون");
        column.Children.Add(customerButton);

        var subtotalLabel = MutedText("المجموع", 14);
        subtotalLabel.VerticalAlignment = VerticalAlignment.Center;

        var subtotal = new TextBlock
        {
            Classes = { "numberText" },
            FontSize = 14,
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(subtotal, 1);
        BindPath(subtotal, TextBlock.TextProperty, "SubtotalText");

        // MinHeight 30 on both total rows keeps them the same height whether the row holds plain
        // text or the overlaid discount box.
        var subtotalRow = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            MinHeight = 30,
            Children = { subtotalLabel, subtotal },
        };

        var discountLabel = MutedText("خصم الجملة", 14);
        discountLabel.VerticalAlignment = VerticalAlignment.Center;

        var discountDisplay = new TextBlock
        {
            Classes = { "numberText" },
            FontSize = 14,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center,
        };
        BindPath(discountDisplay, TextBlock.TextProperty, "DiscountDisplayText");
        SetResource(discountDisplay, TextBlock.ForegroundProperty, "NoBrush");

        // Same overlay as the settle amount: DiscountDisplayText is shown beneath, and this box,
        // added last, takes input into DiscountText. The field is 140 wide.
        var discountBox = new TextBox { Classes = { "numberText", "overlay" }, MinHeight = 30 };
        BindPath(discountBox, TextBox.TextProperty, "DiscountText");
        AutomationProperties.SetName(discountBox, "الخصم");

        var discountField = new Panel { Width = 140, Children = { discountDisplay, discountBox } };
        Grid.SetColumn(discountField, 1);

        var discountRow = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            MinHeight = 30,
            Children = { discountLabel, discountField },
        };
        // The whole discount row hides while CanDiscount is false, leaving only the subtotal.
        BindPath(discountRow, IsVisibleProperty, "CanDiscount");

        var totalsPanel = new Border
        {
            Classes = { "glass" },
            Padding = new Thickness(18, 12, 18, 12),
            Child = new StackPanel { Spacing = 2, Children = { subtotalRow, discountRow } },
        };
        Grid.SetRow(totalsPanel, 2);
        column.Children.Add(totalsPanel);

        var totalLabel = new TextBlock { Text = "الإجمالي المستحق", FontSize = 14 };
        SetResource(totalLabel, TextBlock.ForegroundProperty, "AccentBrush");

        var total = new TextBlock
        {
            Classes = { "numberText" },
            FontWeight = FontWeight.Bold,
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        BindPath(total, TextBlock.TextProperty, "TotalText");
        // If the TotalFontSize key is not found, SetResource leaves the size unset and the
        // TextBlock keeps its inherited or default size.
        SetResource(total, TextBlock.FontSizeProperty, "TotalFontSize");
        SetResource(total, TextBlock.ForegroundProperty, "AccentBrush");

        var currency = MutedText("جنيه سوداني", 14);
        currency.HorizontalAlignment = HorizontalAlignment.Left;

        // The card sits in the column's only star row, so it takes the spare height and its
        // content is centred vertically within it.
        var totalCard = new Border
        {
            Padding = new Thickness(22),
            BorderThickness = new Thickness(1),
            Child = new StackPanel
            {
                VerticalAlignment = VerticalAlignment.Center,
                Spacing = 6,
                Children = { totalLabel, total, currency },
            },
        };
        Grid.SetRow(totalCard, 4);
        SetResource(totalCard, Border.CornerRadiusProperty, "PanelRadius");
        SetResource(totalCard, Border.BackgroundProperty, "TotalCardBrush");
        SetResource(totalCard, Border.BorderBrushProperty, "AccentLineBrush");
        column.Children.Add(totalCard);

        // The three method buttons share SelectPaymentCommand with parameters "cash", "bank" and
        // "credit"; each lights up from its own flag, IsCash, IsBank or IsCredit.
        var paymentMethods = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,8,*,8,*"),
            Children =
            {
                PayButton("نقدًا", "IsCash", "SelectPaymentCommand", "cash", 0),
                PayButton("بنكك", "IsBank", "SelectPaymentCommand", "bank", 2),
                PayButton("آجل", "IsCredit", "SelectPaymentCommand", "credit", 4),
            },
        };
        Grid.SetRow(paymentMethods, 6);
        column.Children.Add(paymentMethods);

        var bankPanel = BuildBankPanel();
        Grid.SetRow(bankPanel, 7);
        column.Children.Add(bankPanel);

        // Credit has no panel in row 7: with IsCash and IsBank both false, both panels are hidden
        // and the Auto row takes no height.
        var cashPanel = BuildCashPanel();
        Grid.SetRow(cashPanel, 7);
        column.Children.Add(cashPanel);

        var completeLabel = new TextBlock
        {
            Text = "إتمام البيع",
            FontSize = 19,
            FontWeight = FontWeight.Bold,
            VerticalAlignment = VerticalAlignment.Center,
        };
        SetResource(completeLabel, TextBlock.ForegroundProperty, "OnAccentBrush");

        var completeDot = new Ellipse { Width = 4, Height = 4, VerticalAlignment = VerticalAlignment.Center };
        SetResource(completeDot, Shape.FillProperty, "OnAccentBrush");

        // The F9 text is only a label; the key itself is wired in OnKeyDown, which runs this same
        // CompleteSaleCommand.
        var shortcut = new TextBlock
        {
            Text = "F9",
            Classes = { "numberText" },
            FontSize = 14,
            VerticalAlignment = VerticalAlignment.Center,
        };
        SetResource(shortcut, TextBlock.ForegroundProperty, "OnAccentBrush");

        var completeButton = new Button
        {
            Classes = { "primary" },
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Content = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                Children = { completeLabel, completeDot, shortcut },
            },
        };
        Grid.SetRow(completeButton, 9);
        // Binding the command disables the button whenever CompleteSaleCommand cannot execute, the
        // same check F9 makes before running it.
        BindPath(completeButton, Button.CommandProperty, "CompleteSaleCommand");
        column.Children.Add(completeButton);

        // The receipt panel takes the last row, after a 16 spacer, and hides itself while
        // LastReceipt is null.
        var receiptPanel = BuildReceiptPanel();
        Grid.SetRow(receiptPanel, 11);
        column.Children.Add(receiptPanel);

        return column;
    }

    /// <summary>
    /// What the customer handed over for a cash sale, and the change that is due.
    /// </summary>
    private Border BuildCashPanel()
    {
        var receivedLabel = new TextBlock { Text = "المدفوع", FontSize = 12, VerticalAlignment = VerticalAlignment.Center };
        SetResource(receivedLabel, TextBlock.ForegroundProperty, "AccentBrush");

        // ReceivedText binds two-way, so the typed amount reaches the view model; the change shown
        // below is a separate value, ChangeText, drawn in the OK brush.
        var receivedBox = new TextBox { Classes = { "numberText" } };
        Grid.SetColumn(receivedBox, 2);
        BindPath(receivedBox, TextBox.TextProperty, "ReceivedText");
        AutomationProperties.SetName(receivedBox, "المدفوع");

        var change = new TextBlock { Classes = { "numberText" }, FontSize = 16, VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(change, 2);
        BindPath(change, TextBlock.TextProperty, "ChangeText");
        SetResource(change, TextBlock.ForegroundProperty, "OkBrush");

        var changeLabel = MutedText("الباقي", 12);
        changeLabel.VerticalAlignment = VerticalAlignment.Center;

        // Both rows use a 110,8,* grid, the same as the bank panel, so labels line up whichever
        // panel shows in the shared row.
        var panel = new Border
        {
            Classes = { "glass" },
            Padding = new Thickness(14, 10, 14, 10),
            Margin = new Thickness(0, 12, 0, 0),
            Child = new StackPanel
            {
                Spacing = 8,
                Children =
                {
                    new Grid { ColumnDefinitions = new ColumnDefinitions("110,8,*"), Children = { receivedLabel, receivedBox } },
                    new Grid { ColumnDefinitions = new ColumnDefinitions("110,8,*"), Children = { changeLabel, change } },
                },
            },
        };
        // The received amount matters only when the sale is paid in cash.
        BindPath(panel, IsVisibleProperty, "IsCash");
        return panel;
    }

    /// <summary>
    /// The receipt of the sale just booked, with the printer to send it to.
    /// </summary>
    private Border BuildReceiptPanel()
    {
        // Receipt values use dotted paths through LastReceipt on the view's DataContext, so they
        // read from whichever receipt object that property holds.
        var number = new TextBlock { Classes = { "numberText" }, FontSize = 14, VerticalAlignment = VerticalAlignment.Center };
        BindPath(number, TextBlock.TextProperty, "LastReceipt.Number");

        var total = new TextBlock { Classes = { "numberText" }, FontSize = 14, VerticalAlignment = VerticalAlignment.Center };
        BindPath(total, TextBlock.TextProperty, "LastReceipt.TotalText");
        SetResource(total, TextBlock.ForegroundProperty, "AccentBrush");

        // Each receipt line is a three-column grid: the name takes the rest of the width and is
        // trimmed with an ellipsis when too long, then quantity and amount sized to their text.
        // The bindings inside resolve against each line object.
        var lines = new ItemsControl
        {
            ItemTemplate = new FuncDataTemplate<object>((_, _) =>
            {
                var name = new TextBlock { FontSize = 12, TextTrimming = TextTrimming.CharacterEllipsis };
                BindPath(name, TextBlock.TextProperty, "Name");
                var quantity = new TextBlock { Classes = { "numberText" }, FontSize = 12, Margin = new Thickness(8, 0, 8, 0) };
                Grid.SetColumn(quantity, 1);
                BindPath(quantity, TextBlock.TextProperty, "QuantityText");
                var amount = new TextBlock { Classes = { "numberText" }, FontSize = 12 };
                Grid.SetColumn(amount, 2);
                BindPath(amount, TextBlock.TextProperty, "AmountText");
                return new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto"), Children = { name, quantity, amount } };
            }),
        };
        BindPath(lines, ItemsControl.ItemsSourceProperty, "LastReceipt.Lines");

        // The printer list and its selection bind to Printers and SelectedPrinter on the view's
        // DataContext, not on LastReceipt; items show by their Name and the placeholder shows
        // while nothing is selected.
        var printers = new ComboBox
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            DisplayMemberBinding = new ReflectionBinding("Name"),
            PlaceholderText = "طابعة",
        };
        BindPath(printers, ItemsControl.ItemsSourceProperty, "Printers");
        // TwoWay, so picking a printer writes SelectedPrinter back and a value set in the view
        // model selects the matching item.
        printers.Bind(SelectingItemsControl.SelectedItemProperty, new ReflectionBinding("SelectedPrinter") { Mode = BindingMode.TwoWay });

        // No CommandParameter is set, so PrintCommand receives neither the receipt nor the printer
        // from the button.
        var print = new Button { Classes = { "outline" }, Content = "طباعة" };
        Grid.SetColumn(print, 2);
        BindPath(print, Button.CommandProperty, "PrintCommand");

        var panel = new Border
        {
            Classes = { "glass" },
            Padding = new Thickness(14, 10, 14, 10),
            Child = new StackPanel
            {
                Spacing = 8,
                Children =
                {
                    new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { MutedText("رقم الفاتورة", 12), number, total } },
                    lines,
                    new Grid { ColumnDefinitions = new ColumnDefinitions("*,8,Auto"), Children = { printers, print } },
                },
            },
        };
        // IsNotNull turns LastReceipt into the visibility flag, so the panel shows whenever
        // LastReceipt is non-null.
        panel.Bind(IsVisibleProperty, new ReflectionBinding("LastReceipt") { Converter = ObjectConverters.IsNotNull });
        return panel;
    }

    /// <summary>
    /// Bank-payment details shown while IsBank is true: the transaction number and an optional
    /// transferred amount. The panel shares row 7 with the cash panel and takes the accent border
    /// brush.
    /// </summary>
    private Border BuildBankPanel()
    {
        var transactionLabel = new TextBlock
        {
            Text = "رقم العملية",
            FontSize = 12,
            VerticalAlignment = VerticalAlignment.Center,
        };
        SetResource(transactionLabel, TextBlock.ForegroundProperty, "AccentBrush");

        var transactionBox = new TextBox { Classes = { "numberText" } };
        Grid.SetColumn(transactionBox, 2);
        BindPath(transactionBox, TextBox.TextProperty, "TransactionNumberText");
        AutomationProperties.SetName(transactionBox, "رقم العملية");

        var transactionRow = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("110,8,*"),
            Children = { transactionLabel, transactionBox },
        };

        // The two-line label says the transferred amount is needed only if it differs from the
        // total.
        var transferredLabel = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center,
            Children = { MutedText("المبلغ المحوَّل", 12), MutedText("إن اختلف عن الإجمالي", 11) },
        };

        var transferredFrame = new Border { Classes = { "glass" } };
        SetResource(transferredFrame, Border.CornerRadiusProperty, "FieldRadius");

        var transferredDisplay = new TextBlock
        {
            Classes = { "numberText" },
            FontSize = 14,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(12, 0, 12, 0),
        };
        BindPath(transferredDisplay, TextBlock.TextProperty, "TransferredDisplayText");

        // Same three-layer overlay as the settle amount: frame, TransferredDisplayText underneath,
        // and the editable box on top writing TransferredAmountText.
        var transferredBox = new TextBox { Classes = { "numberText", "overlay" } };
        BindPath(transferredBox, TextBox.TextProperty, "TransferredAmountText");
        AutomationProperties.SetName(transferredBox, "المبلغ المحوَّل (اختياري)");

        var transferredField = new Panel { Children = { transferredFrame, transferredDisplay, transferredBox } };
        Grid.SetColumn(transferredField, 2);

        var transferredRow = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("110,8,*"),
            Children = { transferredLabel, transferredField },
        };

        var panel = new Border
        {
            Classes = { "glass" },
            Padding = new Thickness(14, 10, 14, 10),
            Margin = new Thickness(0, 12, 0, 0),
            Child = new StackPanel { Spacing = 8, Children = { transactionRow, transferredRow } },
        };
        BindPath(panel, IsVisibleProperty, "IsBank");
        SetResource(panel, Border.BorderBrushProperty, "AccentLineBrush");
        return panel;
    }

    /// <summary>
    /// Shorthand for secondary text, giving the "muted" class and a size. Passing null leaves Text
    /// empty for callers that bind it afterwards.
    /// </summary>
    private static TextBlock MutedText(string? text, double fontSize) =>
        new() { Text = text, Classes = { "muted" }, FontSize = fontSize };

    /// <summary>
    /// Builds one payment-method toggle. The string parameter goes with every click to the bound
    /// command, and the "on" class tracks the boolean at selectedPath, so selection state lives in
    /// the view model and the button only reflects it.
    /// </summary>
    private static Button PayButton(string text, string selectedPath, string commandPath, string parameter, int column)
    {
        var button = new Button { Classes = { "pay" }, Content = text, CommandParameter = parameter };
        Grid.SetColumn(button, column);
        button.BindClass("on", new ReflectionBinding(selectedPath), null);
        BindPath(button, Button.CommandProperty, commandPath);
        return button;
    }

    /// <summary>
    /// ReflectionBinding resolves the path by reflection against the DataContext at runtime, using
    /// the property's default mode, which is two-way for TextBox.Text; a mistyped path is not a
    /// compile error.
    /// </summary>
    private static void BindPath(AvaloniaObject target, AvaloniaProperty property, string path) =>
        target.Bind(property, new ReflectionBinding(path));

    /// <summary>
    /// Looks the key up once in application resources for the current theme variant and stores the
    /// result as a local value, so a later theme switch does not update it. With no Application or
    /// no such key, the property is left untouched.
    /// </summary>
    private static void SetResource(AvaloniaObject target, AvaloniaProperty property, string key)
    {
        if (Application.Current is { } app && app.TryFindResource(key, app.ActualThemeVariant, out var value))
        {
            target.SetValue(property, value);
        }
    }
}
