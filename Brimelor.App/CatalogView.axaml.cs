/*
 * Avalonia user control whose content comes from its paired markup file.
 */
using Avalonia.Controls;

namespace Brimelor.App;

public partial class CatalogView : UserControl
{
    public CatalogView()
    {
        // Loads that markup, building the control's child elements.
        InitializeComponent();
    }
}
