/*
 * Avalonia user control code-behind; its constructor only builds the markup-defined layout.
 */
using Avalonia.Controls;

namespace Brimelor.App;

public partial class SignupView : UserControl
{
    public SignupView()
    {
        // Loads the paired XAML, without which the control shows nothing.
        InitializeComponent();
    }
}
