/*
 * Avalonia user control whose constructor just loads the layout declared in its markup.
 */
using Avalonia.Controls;

namespace Brimelor.App;

public partial class CreateDatabaseView : UserControl
{
    public CreateDatabaseView()
    {
        InitializeComponent();
    }
}
