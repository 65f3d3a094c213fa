using Avalonia.Controls;
using Avalonia.VisualTree;

namespace Brimelor.App;

/// <summary>One search hit on the sale screen; a click adds its item to the basket.</summary>
public partial class SaleSearchRowView : UserControl
{
    public SaleSearchRowView()
    {
        InitializeComponent();
    }

    private async void OnResultClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // Does nothing unless this row shows a search hit inside a sale screen.
        if (DataContext is SaleSearchRow row && this.FindAncestorOfType<SaleView>()?.DataContext is SaleViewModel sale)
        {
            await sale.AddItemAsync(row.ItemId);
        }
    }
}
