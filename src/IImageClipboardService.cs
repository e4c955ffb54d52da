namespace Remotely.Desktop.Shared.Abstractions;

/// <summary>
/// Watches the clipboard for images, puts an image on it and reads the current one. Images are
/// handed in and out as encoded bytes (PNG when read from the clipboard).
/// </summary>
public interface IImageClipboardService
{
    event EventHandler<byte[]>? ClipboardImageChanged;

    void BeginWatching();

    Task SetImage(byte[] imageBytes);

    byte[]? GetCurrentImage();
}
