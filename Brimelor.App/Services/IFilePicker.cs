namespace Brimelor.App.Services;

/// <summary>Choosing files to open or save, and reading and writing their bytes.</summary>
public interface IFilePicker
{
    /// <summary>The chosen path to save to, or null when nothing was chosen.</summary>
    Task<string?> SaveAsync(string suggestedFileName, string extension);

    /// <summary>The chosen file to open, or null when nothing was chosen.</summary>
    Task<string?> OpenAsync(string fileTypeName, string[] patterns);

    Task<byte[]> ReadAllBytesAsync(string path);

    Task WriteAllBytesAsync(string path, byte[] content);
}
