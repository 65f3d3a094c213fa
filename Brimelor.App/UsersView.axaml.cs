/*
 * Avalonia user control whose constructor loads its paired XAML layout through
 * InitializeComponent.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace Brimelor.App;

public partial class UsersView : UserControl
{
    public UsersView()
    {
        InitializeComponent();
    }
}
