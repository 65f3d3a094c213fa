using Avalonia.Controls;
using Avalonia.Input.Platform;

namespace Brimelor.App;

/// <summary>Puts text on the clipboard of the window that holds a control.</summary>
public static class ClipboardText
{
    /// <returns>Whether the text reached the clipboard.</returns>
    public static async Task<bool> CopyAsync(Control control, string text)
    {
        var clipboard = TopLevel.GetTopLevel(control)?.Clipboard;
        if (clipboard is null)
        {
            return false;
        }

        try
        {
            await clipboard.SetTextAsync(text);
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }
}
