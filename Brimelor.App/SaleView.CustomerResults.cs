/*
 * Builds in code the control tree for one customer search result and reacts when it is clicked.
 * The tree is a button holding a grid with name and phone, a wholesale or retail chip, the prior
 * balance, and an Enter badge shown only on the first result. Every value comes from a
 * ReflectionBinding against the DataContext the button inherits or is given. On click, the row's
 * Id goes to SaleViewModel.SelectCustomerAsync. Theme values are read once through Resource<T>
 * when the item is built.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;

namespace Brimelor.App;

public partial class SaleView : UserControl
{
    /// <summary>
    /// Returns default when the key is missing or holds another type, so an absent brush leaves the
    /// property unset and an absent CornerRadius gives square corners; the value is copied once and
    /// does not follow later resource changes.
    /// </summary>
    private T? Resource<T>(string key) =>
        this.TryFindResource(key, out var value) && value is T typed ? typed : default;

    /// <summary>Picks the clicked customer for the sale.</summary>
    private async void OnCustomerClick(object? sender, RoutedEventArgs e)
    {
        // Both checks must pass: a button whose DataContext is not a CustomerRow, or a view not
        // bound to a SaleViewModel, makes the click do nothing.
        if (sender is Control { DataContext: CustomerRow row } && DataContext is SaleViewModel sale)
        {
            await sale.SelectCustomerAsync(row.Id);
        }
    }

    private Control BuildCustomerResultItem()
    {
        var button = new Button();
        button.Classes.Add("result");
        // Toggles the "first" style class with the row's IsFirst value, so styles can mark the top
        // result that the Enter badge belongs to.
        button.BindClass("first", new ReflectionBinding("IsFirst"), null!);
        // Click is raised on the button itself, so listening on the Direct and Bubble routes
        // catches it here.
        button.AddHandler(Button.ClickEvent, new System.EventHandler<RoutedEventArgs>(OnCustomerClick),
            RoutingStrategies.Direct | RoutingStrategies.Bubble);

        // With "*,Auto,150,Auto" the name takes all leftover width, the chip column fits its chip,
        // and the balance gets a fixed 150, so the balances line up from row to row.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto,150,Auto")
        };
        button.Content = grid;

        // الاسم والهاتف
        var nameRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(nameRow, 0);
        grid.Children.Add(nameRow);

        var nameText = new TextBlock { FontSize = 14 };
        nameText.Bind(TextBlock.TextProperty, new ReflectionBinding("Name"));
        nameRow.Children.Add(nameText);

        var phoneText = new TextBlock
        {
            FontSize = 12,
            VerticalAlignment = VerticalAlignment.Center
        };
        phoneText.Bind(TextBlock.TextProperty, new ReflectionBinding("Phone"));
        phoneText.Classes.Add("numberText");
        phoneText.Classes.Add("muted");
        nameRow.Children.Add(phoneText);

        // نوع العميل
        var typePanel = new Panel { Margin = new Thickness(12, 0, 12, 0) };
        Grid.SetColumn(typePanel, 1);
        grid.Children.Add(typePanel);

        // This chip and the retail chip share one Panel cell and overlap; their opposite bindings
        // keep exactly one of them visible.
        var wholesaleChip = new Border
        {
            CornerRadius = Resource<CornerRadius>("ChipRadius"),
            Padding = new Thickness(10, 3, 10, 3),
            Background = Resource<IBrush>("AccentSoftBrush")
        };
        wholesaleChip.Bind(Visual.IsVisibleProperty, new ReflectionBinding("IsWholesale"));
        wholesaleChip.Child = new TextBlock
        {
            Text = "جملة معتمد",
            FontSize = 11,
            Foreground = Resource<IBrush>("AccentBrush")
        };
        typePanel.Children.Add(wholesaleChip);

        var retailChip = new Border
        {
            CornerRadius = Resource<CornerRadius>("ChipRadius"),
            Padding = new Thickness(10, 3, 10, 3),
            Background = Resource<IBrush>("GlassBrush")
        };
        // The leading "!" negates IsWholesale, so this chip shows when the other is hidden.
        retailChip.Bind(Visual.IsVisibleProperty, new ReflectionBinding("!IsWholesale"));
        var retailText = new TextBlock { Text = "قطاعي", FontSize = 11 };
        retailText.Classes.Add("muted");
        retailChip.Child = retailText;
        typePanel.Children.Add(retailChip);

        // الرصيد الآجل
        var balanceRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(balanceRow, 2);
        grid.Children.Add(balanceRow);

        var balanceLabel = new TextBlock { Text = "آجل سابق", FontSize = 12 };
        balanceLabel.Classes.Add("muted");
        balanceRow.Children.Add(balanceLabel);

        var balanceText = new TextBlock
        {
            FontSize = 12,
            FontWeight = FontWeight.SemiBold
        };
        balanceText.Bind(TextBlock.TextProperty, new ReflectionBinding("BalanceText"));
        balanceText.Classes.Add("numberText");
        balanceRow.Children.Add(balanceText);

        // شارة Enter للنتيجة الأولى
        var badgePanel = new Panel { Width = 56 };
        Grid.SetColumn(badgePanel, 3);
        grid.Children.Add(badgePanel);

        var enterBadge = new Border
        {
            CornerRadius = Resource<CornerRadius>("BadgeRadius"),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(6, 1, 6, 1),
            BorderBrush = Resource<IBrush>("AccentLineBrush"),
            VerticalAlignment = VerticalAlignment.Center
        };
        enterBadge.Bind(Visual.IsVisibleProperty, new ReflectionBinding("IsFirst"));
        var enterText = new TextBlock
        {
            Text = "Enter",
            FontSize = 11,
            HorizontalAlignment = HorizontalAlignment.Center,
            Foreground = Resource<IBrush>("AccentBrush")
        };
        enterText.Classes.Add("numberText");
        enterBadge.Child = enterText;
        badgePanel.Children.Add(enterBadge);

        // The button is the root that gets returned, and its bindings resolve only once a row
        // object is its DataContext.
        return button;
    }
}
