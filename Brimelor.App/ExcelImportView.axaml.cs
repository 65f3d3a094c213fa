/*
 * Avalonia user control whose constructor only loads its XAML-defined layout.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace Brimelor.App;

public partial class ExcelImportView : UserControl
{
    public ExcelImportView()
    {
        InitializeComponent();
    }
}
