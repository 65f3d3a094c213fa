/*
 * Reports every pointer press or move and every key down or up in the window to the idle lock
 * passed to SetIdleLock; until that call, input is ignored.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Brimelor.App.Services;

namespace Brimelor.App;

public partial class MainWindow : Window
{
    private IdleLock? _idleLock;

    public void SetIdleLock(IdleLock idleLock) => _idleLock = idleLock;

    public MainWindow()
    {
        InitializeComponent();

        // handledEventsToo makes input that a child control has already handled still count as
        // activity.
        AddHandler(PointerPressedEvent, (_, _) => _idleLock?.Touch(), handledEventsToo: true);
        AddHandler(PointerMovedEvent, (_, _) => _idleLock?.Touch(), handledEventsToo: true);
        AddHandler(KeyDownEvent, (_, _) => _idleLock?.Touch(), handledEventsToo: true);
        AddHandler(KeyUpEvent, (_, _) => _idleLock?.Touch(), handledEventsToo: true);
    }
}
