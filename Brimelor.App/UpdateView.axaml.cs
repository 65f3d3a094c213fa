/*
 * Avalonia user control whose constructor loads the content defined in its paired markup file.
 */
using Avalonia.Controls;

namespace Brimelor.App;

public partial class UpdateView : UserControl
{
    public UpdateView()
    {
        InitializeComponent();
    }
}
