/*
 * Avalonia user control whose constructor loads its paired markup layout.
 */
using Avalonia.Controls;

namespace Brimelor.App
{
    public partial class SignInView : UserControl
    {
        public SignInView()
        {
            // Without this call, none of the markup-defined content is created.
            this.InitializeComponent();
        }
    }
}
