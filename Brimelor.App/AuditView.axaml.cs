/*
 * Avalonia user control whose constructor loads the layout defined in its paired markup.
 */
using Avalonia.Controls;

namespace Brimelor.App;

public partial class AuditView : UserControl
{
    public AuditView()
    {
        InitializeComponent();
    }
}
