/*
 * Tests run ImageClipboardServiceWin against the real system clipboard, with OtherProgram acting
 * as a second program that places raw DIB formats and reads the registered PNG format back. Test
 * DIBs come from Dib, which writes a 40-byte header followed by raw pixel bytes. Each result is
 * checked by decoding the service's PNG with SkiaSharp into 0xAARRGGBB values that are compared
 * with the colour constants. Watching tests collect events in a BlockingCollection with timeouts,
 * then cancel the private watch through reflection.
 */
using System.Collections.Concurrent;
using System.Reflection;
using Remotely.Desktop.Shared.Abstractions;
using Remotely.Desktop.Win.Services;
using SkiaSharp;

// The tests share one clipboard.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ImageClipboard.Tests;

public class ImageClipboardServiceWinTests
{
    /// <summary>
    /// These are opaque colours in 0xAARRGGBB order, the same form in which Pixels returns
    /// SkiaSharp colours, so arrays compare directly.
    /// </summary>
    private const uint R = 0xFFFF0000, G = 0xFF00FF00, B = 0xFF0000FF, W = 0xFFFFFFFF, K = 0xFF000000;

    [Fact]
    public async Task SetImage_PutsThePictureAsDibAndThePngFormat()
    {
        var png = Png(2, 2, R, G, B, W);
        IImageClipboardService service = new ImageClipboardServiceWin();

        await service.SetImage(png);

        // The PNG format must hold the caller's bytes unchanged, while a second service instance
        // reads the picture back from the clipboard itself.
        Assert.Equal(png, OtherProgram.Read(OtherProgram.PngFormat));
        Assert.Equal([R, G, B, W], Pixels(new ImageClipboardServiceWin().GetCurrentImage(), 2, 2));
    }

    [Fact]
    public void GetCurrentImage_ReadsADibThatAnotherProgramPut()
    {
        // 32 bits, bottom-up: the blue row is stored first.
        OtherProgram.Put((OtherProgram.CfDib, Dib(1, 2, 32, 0, [0xFF, 0, 0, 0xFF, 0, 0, 0xFF, 0xFF])));
        IImageClipboardService service = new ImageClipboardServiceWin();

        // Pixel bytes are B,G,R,A, so the second stored row (0,0,FF,FF) is red and becomes the top
        // pixel, which gives [R, B].
        Assert.Equal([R, B], Pixels(service.GetCurrentImage(), 1, 2));
    }

    [Fact]
    public void BeginWatching_RaisesOnceForEachNewImage()
    {
        // Calling Put with no formats empties the clipboard, so only the two images put below can
        // raise events.
        OtherProgram.Put();
        var images = new BlockingCollection<byte[]>();
        IImageClipboardService service = new ImageClipboardServiceWin();
        service.ClipboardImageChanged += (_, png) => images.Add(png);

        service.BeginWatching();
        // As B,G,R, the bytes 0,0,FF are red; the fourth byte pads the 3-byte row to 4.
        OtherProgram.Put((OtherProgram.CfDib, Dib(1, 1, 24, 0, [0, 0, 0xFF, 0])));
        // Each image is taken before the next one is put, so the first event is seen before the
        // clipboard changes again.
        Assert.True(images.TryTake(out var first, 5000));
        OtherProgram.Put((OtherProgram.CfDib, Dib(1, 1, 24, 0, [0xFF, 0, 0, 0])));
        Assert.True(images.TryTake(out var second, 5000));

        Assert.Equal([R], Pixels(first, 1, 1));
        Assert.Equal([B], Pixels(second, 1, 1));
        // A further 1.5 s with no event shows that each image raised only once.
        Assert.False(images.TryTake(out _, 1500));
        StopWatching(service);
    }

    /// <summary>
    /// Each case holds DIB bytes and the expected pixels row-major from the top left, or null where
    /// no image must come back. In the first case the top row is the second stored row, whose
    /// triples 0,0,FF / 0,FF,0 / FF,0,0 give R, G, B.
    /// </summary>
    public static TheoryData<byte[], uint[]?> Dibs => new()
    {
        // 24 bits, width 3: rows of 9 bytes padded to 12, stored bottom-up.
        {
            Dib(3, 2, 24, 0,
            [
                0xFF, 0xFF, 0xFF, 0, 0, 0, 0, 0, 0xFF, 0, 0, 0,
                0, 0, 0xFF, 0, 0xFF, 0, 0xFF, 0, 0, 0, 0, 0,
            ]),
            [R, G, B, W, K, R]
        },
        // 32 bits, negative height: rows top-down; alpha 0 is made opaque.
        { Dib(1, -2, 32, 0, [0xFF, 0, 0, 0, 0, 0xFF, 0, 0xFF]), [B, G] },
        // BI_BITFIELDS after a 40-byte header: three masks, then the pixels.
        { Dib(1, 1, 32, 3, [0, 0, 0xFF, 0, 0, 0xFF, 0, 0, 0xFF, 0, 0, 0, 0, 0xFF, 0, 0xFF]), [G] },
        // Unsupported bit count.
        { Dib(1, 1, 16, 0, [0, 0, 0, 0]), null },
        // Shorter than a header.
        { Dib(1, 1, 32, 0, [])[..16], null },
    };

    [Theory]
    [MemberData(nameof(Dibs))]
    public void GetCurrentImage_ConvertsDibsToPng(byte[] dib, uint[]? expected)
    {
        // Put as CF_DIBV5 so that the bytes reach the service unchanged.
        OtherProgram.Put((OtherProgram.CfDibV5, dib));

        var png = new ImageClipboardServiceWin().GetCurrentImage();

        if (expected is null)
        {
            Assert.Null(png);
        }
        else
        {
            // The height comes from expected.Length / width rather than the header, so the
            // negative-height case is checked as 1×2.
            var width = BitConverter.ToInt32(dib, 4);
            Assert.Equal(expected, Pixels(png, width, expected.Length / width));
        }
    }

    [Fact]
    public void GetCurrentImage_TakesDibV5BeforeDib()
    {
        // Red goes in as CF_DIB and blue as CF_DIBV5; getting blue shows that CF_DIBV5 is read
        // first.
        OtherProgram.Put(
            (OtherProgram.CfDib, Dib(1, 1, 32, 0, [0, 0, 0xFF, 0xFF])),
            (OtherProgram.CfDibV5, Dib(1, 1, 32, 0, [0xFF, 0, 0, 0xFF])));

        Assert.Equal([B], Pixels(new ImageClipboardServiceWin().GetCurrentImage(), 1, 1));
    }

    [Fact]
    public void GetCurrentImage_HandsOutCopies()
    {
        OtherProgram.Put((OtherProgram.CfDib, Dib(1, 1, 32, 0, [0, 0, 0xFF, 0xFF])));
        var service = new ImageClipboardServiceWin();

        var first = service.GetCurrentImage()!;
        var original = first.ToArray();
        first[0] ^= 0xFF;
        service.GetCurrentImage()![0] ^= 0xFF;

        // Neither of the two writes reaches a later result, so each call returns its own array.
        Assert.Equal(original, service.GetCurrentImage());
    }

    [Fact]
    public async Task SetImage_IgnoresNullEmptyOversizedAndUndecodableInput()
    {
        OtherProgram.Put((OtherProgram.CfDib, Dib(1, 1, 32, 0, [0, 0xFF, 0, 0xFF])));
        var oversized = Png(1, 1, R);
        // Array.Resize pads with zeros to 20 × 1024 × 1024 + 1 = 20,971,521 bytes.
        Array.Resize(ref oversized, (20 * 1024 * 1024) + 1);
        var service = new ImageClipboardServiceWin();

        foreach (var input in new[] { null!, [], oversized, [1, 2, 3] })
        {
            await service.SetImage(input);
        }

        // No PNG format and the green DIB still present show that none of the four inputs touched
        // the clipboard.
        Assert.Null(OtherProgram.Read(OtherProgram.PngFormat));
        Assert.Equal([G], Pixels(service.GetCurrentImage(), 1, 1));
    }

    [Fact]
    public async Task BeginWatching_SkipsItsOwnImageAndStartsOneWatch()
    {
        var images = new BlockingCollection<byte[]>();
        var service = new ImageClipboardServiceWin();
        service.ClipboardImageChanged += (_, png) => images.Add(png);

        // A JPEG: the watcher reads the picture back from the clipboard as PNG, not as these bytes.
        using var jpeg = SKImage.FromEncodedData(Png(2, 1, G, B)).Encode(SKEncodedImageFormat.Jpeg, 100);
        await service.SetImage(jpeg.ToArray());
        service.BeginWatching();
        var watch = Field(service, "_watchTask");
        service.BeginWatching();

        // A second BeginWatching call must keep the same watch task.
        Assert.Same(watch, Field(service, "_watchTask"));
        // The image already on the clipboard, put there by this same service, must raise no event
        // after watching starts.
        Assert.False(images.TryTake(out _, 2000));
        StopWatching(service);
    }

    /// <summary>
    /// The null-forgiving operator makes a renamed or missing field throw here instead of returning
    /// null.
    /// </summary>
    private static object? Field(IImageClipboardService service, string name) =>
        typeof(ImageClipboardServiceWin).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(service);

    /// <summary>
    /// The service has no way to stop watching. Its watch is ended here, because under Wine a
    /// watcher's OpenClipboard(NULL) can take the clipboard over from the service in later tests.
    /// </summary>
    private static void StopWatching(IImageClipboardService service)
    {
        ((CancellationTokenSource)Field(service, "_watchCts")!).Cancel();
        ((Task)Field(service, "_watchTask")!).Wait();
    }

    /// <summary>
    /// Only size, width, height, planes, bit count and compression are set; the other header fields
    /// stay zero. For example, Dib(1, 1, 32, 0, four bytes) is 44 bytes long.
    /// </summary>
    private static byte[] Dib(int width, int height, short bitCount, int compression, byte[] pixels)
    {
        var dib = new byte[40 + pixels.Length];
        BitConverter.GetBytes(40).CopyTo(dib, 0);
        BitConverter.GetBytes(width).CopyTo(dib, 4);
        BitConverter.GetBytes(height).CopyTo(dib, 8);
        BitConverter.GetBytes((short)1).CopyTo(dib, 12);
        BitConverter.GetBytes(bitCount).CopyTo(dib, 14);
        BitConverter.GetBytes(compression).CopyTo(dib, 16);
        pixels.CopyTo(dib, 40);
        return dib;
    }

    private static byte[] Png(int width, int height, params uint[] colors)
    {
        using var bitmap = new SKBitmap(new SKImageInfo(width, height, SKColorType.Bgra8888, SKAlphaType.Unpremul));
        for (var i = 0; i < colors.Length; i++)
        {
            // Colour i goes to column i % width and row i / width, so the colours fill rows left
            // to right from the top.
            bitmap.SetPixel(i % width, i / width, colors[i]);
        }

        using var image = SKImage.FromBitmap(bitmap);
        using var encoded = image.Encode(SKEncodedImageFormat.Png, 100);
        return encoded.ToArray();
    }

    private static uint[] Pixels(byte[]? png, int width, int height)
    {
        Assert.NotNull(png);
        using var bitmap = SKBitmap.Decode(png);
        // The size is asserted before the pixels are read, so a wrongly sized image fails here
        // rather than as a pixel mismatch.
        Assert.Equal((width, height), (bitmap.Width, bitmap.Height));
        return [.. bitmap.Pixels.Select(pixel => (uint)pixel)];
    }
}
