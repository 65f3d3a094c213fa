using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace Brimelor.App;

/// <summary>
/// واجهة الصندوق: إيداع أو سحب.
/// </summary>
public partial class CashView : UserControl
{
    /// <summary>
    /// Initializes a new instance of the <see cref="CashView"/> class.
    /// </summary>
    public CashView()
    {
        InitializeComponent();
    }
}
