/*
 * Avalonia user control whose constructor loads the layout declared in its XAML.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace Brimelor.App
{
  public partial class InvoicesView : UserControl
  {
    public InvoicesView()
    {
      InitializeComponent();
    }
  }
}
