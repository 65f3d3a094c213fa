using System.Diagnostics.CodeAnalysis;


namespace Brimelor.App;


public class SubscribeView : global::Avalonia.Controls.UserControl
{
    public SubscribeView()
    {
        // Loads the paired SubscribeView.axaml; skipping it, or passing false, leaves the view
        // empty.
        InitializeComponent();
    }

    [global::System.CodeDom.Compiler.GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.1.6.0")]
    [global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
    public void InitializeComponent(bool loadXaml = true)
    {
        if (loadXaml)
        {
            global::Avalonia.Markup.Xaml.AvaloniaXamlLoader.Load(this);
        }
    }
}
