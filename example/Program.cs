// Does the part of the desktop app that creates the image clipboard service and uses it.
using Remotely.Desktop.Shared.Abstractions;
using Remotely.Desktop.Win.Services;

IImageClipboardService clipboard = new ImageClipboardServiceWin();

// The list patterns accept exactly "watch", or "set" or "get" followed by one file path; any other
// word or argument count prints the usage line.
switch (args)
{
    case ["watch"]:
        var count = 0;
        clipboard.ClipboardImageChanged += (_, png) =>
        {
            // Interlocked.Increment numbers the files clipboard-1.png, clipboard-2.png and so on,
            // so each new image gets its own file.
            var file = $"clipboard-{Interlocked.Increment(ref count)}.png";
            File.WriteAllBytes(file, png);
            Console.WriteLine($"{file}: {png.Length} bytes");
        };
        clipboard.BeginWatching();
        Console.WriteLine("Watching the clipboard for images. Press Enter to stop.");
        // Blocking on ReadLine keeps the process alive while the watch runs, because the interface
        // offers no way to stop watching.
        Console.ReadLine();
        break;
    case ["set", var file]:
        await clipboard.SetImage(File.ReadAllBytes(file));
        break;
    case ["get", var file]:
        var image = clipboard.GetCurrentImage();
        if (image is null)
        {
            Console.WriteLine("There is no image on the clipboard.");
        }
        else
        {
            File.WriteAllBytes(file, image);
        }
        break;
    default:
        Console.WriteLine("Usage: watch | set FILE | get FILE");
        break;
}
