using Avalonia.Controls;
using Avalonia.Platform.Storage;

namespace Brimelor.App.Services;

/// <summary>
/// File dialogs and file bytes backed by an Avalonia storage provider.
/// </summary>
/// <remarks>
/// <para>
/// <see cref="TopLevel.StorageProvider"/> abstracts the platform: the native
/// dialogs on Windows and macOS, and the XDG desktop portal on Linux.
/// </para>
/// <para>
/// <see cref="IFilePicker.ReadAllBytesAsync"/> and
/// <see cref="IFilePicker.WriteAllBytesAsync"/> go through
/// <see cref="System.IO.File"/> on the local path the pickers return.
/// </para>
/// </remarks>
public sealed class AvaloniaFilePicker : IFilePicker
{
    private readonly TopLevel _topLevel;

    /// <param name="topLevel">The main window; dialogs parent to it.</param>
    public AvaloniaFilePicker(TopLevel topLevel) =>
        _topLevel = topLevel ?? throw new ArgumentNullException(nameof(topLevel));

    /// <summary>
    /// The extension should carry its dot: ".xlsx" gives the pattern "*.xlsx". Returns null when
    /// the dialog is cancelled.
    /// </summary>
    public async Task<string?> SaveAsync(string suggestedFileName, string extension)
    {
        var options = new FilePickerSaveOptions
        {
            SuggestedFileName = suggestedFileName,
            FileTypeChoices = new[] { new FilePickerFileType("Excel") { Patterns = new[] { "*" + extension } } },
        };
        // The result is null when the user cancels.
        var target = await _topLevel.StorageProvider.SaveFilePickerAsync(options);
        return LocalPath(target?.Path);
    }

    public async Task<string?> OpenAsync(string fileTypeName, string[] patterns)
    {
        var options = new FilePickerOpenOptions
        {
            AllowMultiple = false,
            FileTypeFilter = new[] { new FilePickerFileType(fileTypeName) { Patterns = patterns } },
        };
        var files = await _topLevel.StorageProvider.OpenFilePickerAsync(options);
        // An empty list means the dialog was cancelled. AllowMultiple is false, so at most the
        // first file matters.
        return files.Count > 0 ? LocalPath(files[0].Path) : null;
    }

    /// <summary>
    /// Both byte helpers go straight to System.IO, so they need the local path that the pickers
    /// return.
    /// </summary>
    public Task<byte[]> ReadAllBytesAsync(string path) => File.ReadAllBytesAsync(path);

    public Task WriteAllBytesAsync(string path, byte[] content) => File.WriteAllBytesAsync(path, content);

    /// <summary>
    /// Turns the picker's file URI into a file-system path. A null URI stays null.
    /// </summary>
    private static string? LocalPath(Uri? uri) => uri?.LocalPath;
}
