/*
 * Avalonia user control whose content is defined in its markup file.
 */
using Avalonia.Controls;

namespace Brimelor.App;

public partial class PurchasesView : UserControl
{
    public PurchasesView()
    {
        // Loads the markup-defined controls; they exist only after this runs.
        InitializeComponent();
    }
}
