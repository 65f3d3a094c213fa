namespace Brimelor.App;

public partial class ExpensesView : Avalonia.Controls.UserControl
{
    /// <summary>
    /// Default constructor for <see cref="ExpensesView"/>.
    /// </summary>
    public ExpensesView()
    {
        // Loads the paired AXAML markup; without this call the view stays empty.
        this.InitializeComponent();
    }
}
