using Brimelor.App;
using Brimelor.App.ViewModels;
using Brimelor.Client;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Media;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.Input;
using Brimelor.App.ViewModels.Sale;
using Brimelor.Core.Models;

namespace Brimelor.App;

public partial class SaleView : UserControl
{
    private void OnResultClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // Does nothing unless this view's DataContext is a search result and the view sits inside
        // a BrimelorWindow.
        if (DataContext is ProductSearchResultViewModel product && TopLevel.GetTopLevel(this) is BrimelorWindow window)
        {
            window.SelectSearchResult(product);
        }
    }
}
