using Avalonia.Controls;

namespace Brimelor.App;

public partial class VerifyCodeView : UserControl
{
    public VerifyCodeView()
    {
        InitializeComponent();
    }
}
