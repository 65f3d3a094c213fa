/*
 * Avalonia user control whose constructor only builds its markup-defined content.
 */
using Avalonia.Controls;

namespace Brimelor.App
{
    public partial class StoreNameView : UserControl
    {
        public StoreNameView()
        {
            // Must run before any named child control is accessed.
            InitializeComponent();
        }
    }
}
