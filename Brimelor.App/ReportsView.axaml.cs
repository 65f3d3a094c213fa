/*
 * Code-behind for a user control whose layout comes from its markup.
 */
using Avalonia.Controls;

namespace Brimelor.App;

public partial class ReportsView : UserControl
{
    public ReportsView()
    {
        // Loads the paired AXAML content; without it the control stays empty.
        InitializeComponent();
    }
}
