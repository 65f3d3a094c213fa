/*
 * Builds, in code, the visual template for one row of a sale: a bordered five-column grid holding
 * the part name and device, a quantity stepper, an editable unit price, the line amount and a
 * remove button. Every displayed value and command comes from a ReflectionBinding by property
 * name, so each resolves against whatever DataContext the row receives, and a misspelled name only
 * shows up at runtime. CreateIcon supplies the stroked vector glyphs for the buttons, taking their
 * colours from this view's resources.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Shapes = Avalonia.Controls.Shapes;

namespace Brimelor.App;

public partial class SaleView : UserControl
{
    /// <summary>
    /// Creates a fresh control tree on each call, so every row owns its own controls and only the
    /// DataContext differs between rows.
    /// </summary>
    private Control BuildSaleLine()
    {
        var line = new Border
        {
            Padding = new Thickness(24, 0, 24, 0)
        };
        line.Classes.Add("line");
        // Toggles the "last" style class from the row's IsLast value, so styles can treat the
        // final row differently from the others.
        line.BindClass("last", new ReflectionBinding("IsLast"), null);

        // The first column is star-sized and takes whatever width remains after the fixed
        // 180+110+140+32 = 462 pixels, plus the 48 pixels of Border padding.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,180,110,140,32"),
            Height = 52
        };
        line.Child = grid;

        // Part name and device
        var nameStack = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(nameStack, 0);
        // The tooltip shows the full Name because partText below may be cut off with an ellipsis
        // in the narrow star column.
        nameStack.Bind(ToolTip.TipProperty, new ReflectionBinding("Name"));

        var partText = new TextBlock
        {
            FontSize = 16,
            FontWeight = FontWeight.Medium,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        partText.Bind(TextBlock.TextProperty, new ReflectionBinding("PartText"));
        nameStack.Children.Add(partText);

        var deviceText = new TextBlock
        {
            FontSize = 12,
            VerticalAlignment = VerticalAlignment.Center
        };
        deviceText.Classes.Add("muted");
        deviceText.Bind(TextBlock.TextProperty, new ReflectionBinding("DeviceText"));
        nameStack.Children.Add(deviceText);

        grid.Children.Add(nameStack);

        // Quantity stepper
        var quantityStack = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 4,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(quantityStack, 1);

        var decrementButton = new Button
        {
            Content = CreateIcon("M5 12h14", "AccentBrush")
        };
        decrementButton.Classes.Add("step");
        decrementButton.Bind(Button.CommandProperty, new ReflectionBinding("DecrementCommand"));
        AutomationProperties.SetName(decrementButton, "إنقاص الكمية");
        quantityStack.Children.Add(decrementButton);

        var quantityBox = new TextBox();
        quantityBox.Classes.Add("qty");
        quantityBox.Classes.Add("numberText");
        // Quantity is bound as text, so parsing and rejecting bad input is left to the
        // QuantityText property on the data side.
        quantityBox.Bind(TextBox.TextProperty, new ReflectionBinding("QuantityText"));
        quantityStack.Children.Add(quantityBox);

        var incrementButton = new Button
        {
            Content = CreateIcon("M5 12h14 M12 5v14", "AccentBrush")
        };
        incrementButton.Classes.Add("step");
        incrementButton.Bind(Button.CommandProperty, new ReflectionBinding("IncrementCommand"));
        AutomationProperties.SetName(incrementButton, "زيادة الكمية");
        quantityStack.Children.Add(incrementButton);

        grid.Children.Add(quantityStack);

        // Unit price, shown as text with an editable overlay
        var pricePanel = new Panel();
        Grid.SetColumn(pricePanel, 2);

        var priceDisplay = new TextBlock
        {
            FontSize = 14,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center
        };
        priceDisplay.Bind(TextBlock.TextProperty, new ReflectionBinding("UnitPriceDisplay"));
        priceDisplay.Classes.Add("numberText");
        pricePanel.Children.Add(priceDisplay);

        var priceBox = new TextBox
        {
            FontSize = 14
        };
        priceBox.Classes.Add("numberText");
        priceBox.Classes.Add("overlay");
        priceBox.Bind(TextBox.TextProperty, new ReflectionBinding("UnitPriceText"));
        // The price box is disabled whenever CanEditPrice is false, leaving the value read-only
        // for that row.
        priceBox.Bind(InputElement.IsEnabledProperty, new ReflectionBinding("CanEditPrice"));
        AutomationProperties.SetName(priceBox, "السعر");
        pricePanel.Children.Add(priceBox);

        grid.Children.Add(pricePanel);

        // Line amount
        var amountText = new TextBlock
        {
            FontSize = 16,
            FontWeight = FontWeight.Medium,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(amountText, 3);
        amountText.Bind(TextBlock.TextProperty, new ReflectionBinding("AmountText"));
        amountText.Classes.Add("numberText");
        grid.Children.Add(amountText);

        // Remove button
        var removeButton = new Button
        {
            Width = 32,
            Padding = new Thickness(0, 0, 0, 0),
            Content = CreateIcon("M8 8l8 8 M16 8l-8 8", "MutedBrush")
        };
        Grid.SetColumn(removeButton, 4);
        removeButton.Classes.Add("ghost");
        removeButton.Classes.Add("remove");
        removeButton.Bind(Button.CommandProperty, new ReflectionBinding("RemoveCommand"));
        // The tooltip and the accessible name use the same text, so sighted and screen-reader
        // users get one label.
        ToolTip.SetTip(removeButton, "حذف");
        AutomationProperties.SetName(removeButton, "حذف");
        grid.Children.Add(removeButton);

        return line;
    }

    /// <summary>
    /// Parses SVG-style path data; with Stretch.None the coordinates are drawn as written inside
    /// the 24 by 24 box. The brush is looked up once at creation, so later resource changes don't
    /// reach the icon, and a missing key or a non-brush resource leaves Stroke null through the
    /// "as" cast, drawing nothing.
    /// </summary>
    private Shapes.Path CreateIcon(string data, string brushKey)
    {
        return new Shapes.Path
        {
            Data = Geometry.Parse(data),
            Width = 24,
            Height = 24,
            Stretch = Stretch.None,
            Stroke = this.FindResource(brushKey) as IBrush,
            StrokeThickness = 2,
            StrokeLineCap = PenLineCap.Round
        };
    }
}
