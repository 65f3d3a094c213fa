/*
 * Avalonia user control whose code-behind only loads its AXAML-defined layout.
 */
using Avalonia.Controls;

namespace Brimelor.App;

public partial class RecoverWithKeyView : UserControl
{
    public RecoverWithKeyView()
    {
        InitializeComponent();
    }
}
