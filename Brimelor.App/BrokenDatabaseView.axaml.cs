using Avalonia.Controls;

namespace Brimelor.App;

public partial class BrokenDatabaseView : UserControl
{
    public BrokenDatabaseView()
    {
        InitializeComponent();
    }
}
