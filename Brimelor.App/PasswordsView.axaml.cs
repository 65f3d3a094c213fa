using Avalonia.Controls;

namespace Brimelor.App;

public partial class PasswordsView : UserControl
{
    public PasswordsView() => InitializeComponent();
}
