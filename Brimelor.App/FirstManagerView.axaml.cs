/*
 * Avalonia user control whose constructor loads its markup-defined layout.
 */
using Avalonia.Controls;

namespace Brimelor.App;

public partial class FirstManagerView : UserControl
{
    public FirstManagerView()
    {
        // Builds the child controls from the paired axaml markup.
        InitializeComponent();
    }
}
