/*
 * Avalonia user control whose constructor only loads its XAML-defined layout.
 */
namespace Brimelor.App
{
	using global::Avalonia.Controls;
	public partial class PendingView : UserControl
	{
		public PendingView()
		{
			this.InitializeComponent();
		}
	}
}
