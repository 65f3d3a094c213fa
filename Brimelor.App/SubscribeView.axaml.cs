/*
 * Avalonia user control whose constructor only loads its markup layout.
 */
using System.Diagnostics.CodeAnalysis;


namespace Brimelor.App;


public partial class SubscribeView : global::Avalonia.Controls.UserControl
{
    public SubscribeView()
    {
        // Must run before any named child control is accessed.
        InitializeComponent();
    }
}
