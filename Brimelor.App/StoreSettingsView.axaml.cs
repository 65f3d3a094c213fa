/*
 * Avalonia user control whose constructor builds its visual tree from the matching XAML markup.
 */
using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using Avalonia.Controls;

namespace Brimelor.App;

public partial class StoreSettingsView : UserControl
{
    public StoreSettingsView()
    {
        InitializeComponent();
    }
}
