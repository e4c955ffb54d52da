/*
 * Copies images between the Windows clipboard and callers as encoded bytes, and polls the
 * clipboard to raise an event when a different image appears. Reads take the clipboard's
 * device-independent bitmap (DIB) and re-encode it as PNG, while writes decode the caller's bytes
 * with SkiaSharp and place both a 32-bit DIB and the original bytes on the clipboard. A
 * lock-guarded cache holds a SHA-256 hash and a copy of the last seen or set image. Both the
 * poller and writes update this cache, so an image this class sets can be recognised when it is
 * read back. BeginWatching must be called for ClipboardImageChanged to fire.
 */
using Remotely.Desktop.Shared.Abstractions;
using SkiaSharp;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;

namespace Remotely.Desktop.Win.Services;

internal sealed class ImageClipboardServiceWin : IImageClipboardService
{
    /// <summary>
    /// Standard Win32 clipboard format ids and the movable-memory allocation flag; MaxImageBytes
    /// (20 MiB) bounds encoded images in both directions.
    /// </summary>
    private const uint CfDib = 8;
    private const uint CfDibV5 = 17;
    private const uint GmemMoveable = 0x0002;
    private const int MaxImageBytes = 20 * 1024 * 1024;

    private readonly object _sync = new();
    /// <summary>
    /// The clipboard format id is registered by name once, when the type initialises; registering
    /// the same name returns the same id in every process, so other programs can read it.
    /// </summary>
    private static readonly uint CfPng = RegisterClipboardFormat("PNG");
    private CancellationTokenSource? _watchCts;
    private Task? _watchTask;
    /// <summary>
    /// Hash and bytes are always replaced together under _sync; the hash is what the poller
    /// compares against to decide whether the image changed.
    /// </summary>
    private byte[]? _lastImageHash;
    private byte[]? _lastImageBytes;

    public event EventHandler<byte[]>? ClipboardImageChanged;

    public void BeginWatching()
    {
        // Only one poll loop runs at a time: a second call while the task is still running returns
        // without starting another.
        lock (_sync)
        {
            if (_watchTask is not null && !_watchTask.IsCompleted)
            {
                return;
            }

            _watchCts = new CancellationTokenSource();
            _watchTask = Task.Run(() => WatchClipboard(_watchCts.Token));
        }
    }

    public async Task SetImage(byte[] imageBytes)
    {
        // Null, empty or over-limit input is dropped silently, so the returned task just
        // completes.
        if (imageBytes is not { Length: > 0 } || imageBytes.Length > MaxImageBytes)
        {
            return;
        }

        // The work runs on a new background thread set to single-threaded apartment, and the
        // awaited task finishes when that thread finishes or faults.
        await RunOnStaThread(() =>
        {
            SetClipboardImage(imageBytes);
        }).ConfigureAwait(false);
    }

    public byte[]? GetCurrentImage()
    {
        lock (_sync)
        {
            // A cached image is returned as a copy so callers cannot change the cached array; only
            // when nothing is cached is the clipboard read directly.
            if (_lastImageBytes is { Length: > 0 })
            {
                return _lastImageBytes.ToArray();
            }
        }

        var bytes = ReadClipboardImage();
        if (bytes is not { Length: > 0 } || bytes.Length > MaxImageBytes)
        {
            return null;
        }

        // A fresh read also seeds the cache, so the poller will not report this same image as a
        // change later.
        lock (_sync)
        {
            _lastImageHash = SHA256.HashData(bytes);
            _lastImageBytes = bytes.ToArray();
            return _lastImageBytes.ToArray();
        }
    }

    private async Task WatchClipboard(CancellationToken cancellationToken)
    {
        // Polls about every 700 ms until the token is cancelled or the process begins shutting
        // down.
        while (!cancellationToken.IsCancellationRequested && !Environment.HasShutdownStarted)
        {
            try
            {
                var bytes = ReadClipboardImage();
                if (bytes is { Length: > 0 } && bytes.Length <= MaxImageBytes)
                {
                    var hash = SHA256.HashData(bytes);
                    var changed = false;
                    lock (_sync)
                    {
                        // Comparing hashes rather than bytes keeps the stored state small; on the
                        // first poll the stored hash is null, so any image counts as changed.
                        if (!hash.AsSpan().SequenceEqual(_lastImageHash))
                        {
                            _lastImageHash = hash;
                            _lastImageBytes = bytes.ToArray();
                            changed = true;
                        }
                    }

                    // The event is raised outside the lock, so handlers can call GetCurrentImage
                    // without deadlocking.
                    if (changed)
                    {
                        ClipboardImageChanged?.Invoke(this, bytes);
                    }
                }
            }
            catch
            {
            }

            try
            {
                await Task.Delay(700, cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }

    [SupportedOSPlatform("windows")]
    private void SetClipboardImage(byte[] imageBytes)
    {
        using var source = SKImage.FromEncodedData(imageBytes);
        if (source is null || source.Width <= 0 || source.Height <= 0)
        {
            return;
        }

        // Drawing the decoded image onto a BGRA premultiplied canvas gives a known
        // 4-bytes-per-pixel layout whatever the source format was.
        using var bitmap = new SKBitmap(new SKImageInfo(source.Width, source.Height, SKColorType.Bgra8888, SKAlphaType.Premul));
        using (var canvas = new SKCanvas(bitmap))
        {
            canvas.DrawImage(source, 0, 0);
            canvas.Flush();
        }

        // Header fields: size 40, width, positive height (bottom-up rows), one plane, 32 bits per
        // pixel, no compression, and the pixel byte count; the remaining header bytes stay zero
        // from allocation.
        var rowBytes = checked(bitmap.Width * 4);
        var pixelBytes = checked(rowBytes * bitmap.Height);
        var dib = new byte[checked(40 + pixelBytes)];
        WriteInt32(dib, 0, 40);
        WriteInt32(dib, 4, bitmap.Width);
        WriteInt32(dib, 8, bitmap.Height);
        WriteInt16(dib, 12, 1);
        WriteInt16(dib, 14, 32);
        WriteInt32(dib, 16, 0);
        WriteInt32(dib, 20, pixelBytes);

        // Rows are copied one at a time because bitmap.RowBytes may be wider than width*4; each
        // source row y lands at DIB row height-y-1, e.g. with height 4, row 0 goes to offset
        // 40+3*rowBytes.
        var row = new byte[rowBytes];
        for (var y = 0; y < bitmap.Height; y++)
        {
            Marshal.Copy(IntPtr.Add(bitmap.GetPixels(), y * bitmap.RowBytes), row, 0, rowBytes);
            Buffer.BlockCopy(row, 0, dib, 40 + ((bitmap.Height - y - 1) * rowBytes), rowBytes);
        }

        // The watcher reads the image back from the DIB as PNG, so the hash stored below is of that
        // PNG, worked out before the clipboard is opened.
        var dibPngHash = SHA256.HashData(ConvertDibToPng(dib)!);

        // Opening the clipboard can fail while another process holds it, so up to five attempts
        // are made, 30 ms apart; once it opens, every path returns after that single attempt.
        for (var attempt = 0; attempt < 5; attempt++)
        {
            if (!OpenClipboard(IntPtr.Zero))
            {
                Thread.Sleep(30);
                continue;
            }

            try
            {
                if (!EmptyClipboard())
                {
                    return;
                }

                var dibHandle = GlobalAlloc(GmemMoveable, (nuint)dib.Length);
                if (dibHandle == IntPtr.Zero)
                {
                    return;
                }

                var dibData = GlobalLock(dibHandle);
                if (dibData == IntPtr.Zero)
                {
                    GlobalFree(dibHandle);
                    return;
                }

                try
                {
                    Marshal.Copy(dib, 0, dibData, dib.Length);
                }
                finally
                {
                    GlobalUnlock(dibHandle);
                }

                // After SetClipboardData succeeds the clipboard owns the memory, so the handle is
                // freed only when the call fails.
                if (SetClipboardData(CfDib, dibHandle) == IntPtr.Zero)
                {
                    GlobalFree(dibHandle);
                }

                // The registered format gets the caller's original encoded bytes unchanged, not a
                // re-encoding.
                var pngHandle = GlobalAlloc(GmemMoveable, (nuint)imageBytes.Length);
                if (pngHandle != IntPtr.Zero)
                {
                    var pngData = GlobalLock(pngHandle);
                    if (pngData != IntPtr.Zero)
                    {
                        try
                        {
                            Marshal.Copy(imageBytes, 0, pngData, imageBytes.Length);
                        }
                        finally
                        {
                            GlobalUnlock(pngHandle);
                        }
                    }

                    if (pngData == IntPtr.Zero || SetClipboardData(CfPng, pngHandle) == IntPtr.Zero)
                    {
                        GlobalFree(pngHandle);
                    }
                }

                // Recording the DIB-derived PNG hash means a later poll that produces the same PNG
                // finds it equal and raises no event for this write.
                lock (_sync)
                {
                    _lastImageHash = dibPngHash;
                    _lastImageBytes = imageBytes.ToArray();
                }
                return;
            }
            finally
            {
                // Runs on every return after a successful open, including the early failure
                // returns.
                CloseClipboard();
            }
        }
    }

    private static Task RunOnStaThread(Action action)
    {
        // Continuations run asynchronously so the awaiting code does not resume on the STA thread
        // itself.
        var completion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var thread = new Thread(() =>
        {
            try
            {
                action();
                completion.SetResult();
            }
            catch (Exception ex)
            {
                completion.SetException(ex);
            }
        })
        {
            IsBackground = true
        };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return completion.Task;
    }

    [SupportedOSPlatform("windows")]
    private static byte[]? ReadClipboardImage()
    {
        // Three attempts 30 ms apart; null is returned if the clipboard never opens or holds no
        // DIB.
        for (var attempt = 0; attempt < 3; attempt++)
        {
            if (!OpenClipboard(IntPtr.Zero))
            {
                Thread.Sleep(30);
                continue;
            }

            try
            {
                // The extended DIB format is preferred when offered; ConvertDibToPng reads its
                // larger header size from the data.
                var format = IsClipboardFormatAvailable(CfDibV5)
                    ? CfDibV5
                    : CfDib;

                var handle = GetClipboardData(format);
                if (handle == IntPtr.Zero)
                {
                    return null;
                }

                // Raw DIBs are uncompressed, so up to twice MaxImageBytes (40 MiB) is allowed
                // here; a size beyond int range makes the checked cast throw.
                var size = checked((int)GlobalSize(handle).ToUInt64());
                if (size <= 0 || size > MaxImageBytes * 2)
                {
                    return null;
                }

                var data = GlobalLock(handle);
                if (data == IntPtr.Zero)
                {
                    return null;
                }

                try
                {
                    var dib = new byte[size];
                    Marshal.Copy(data, dib, 0, size);
                    return ConvertDibToPng(dib);
                }
                finally
                {
                    GlobalUnlock(handle);
                }
            }
            finally
            {
                CloseClipboard();
            }
        }

        return null;
    }

    private static byte[]? ConvertDibToPng(byte[] dib)
    {
        if (dib.Length < 40)
        {
            return null;
        }

        var headerSize = ReadInt32(dib, 0);
        var width = ReadInt32(dib, 4);
        var signedHeight = ReadInt32(dib, 8);
        var bitCount = ReadInt16(dib, 14);
        var compression = ReadInt32(dib, 16);
        // Only uncompressed or mask-described 24- and 32-bit DIBs of at least a 40-byte header are
        // accepted; anything else returns null.
        if (headerSize < 40 || width <= 0 || signedHeight == 0 || bitCount is not (24 or 32))
        {
            return null;
        }

        var height = Math.Abs(signedHeight);
        // Rows are padded to 4-byte multiples, e.g. width 3 at 24 bits: (72+31)/32*4 = 12 bytes
        // per row.
        var srcStride = checked(((width * bitCount) + 31) / 32 * 4);
        var pixelOffset = headerSize;
        // With a plain 40-byte header and compression 3 or 6, three 4-byte colour masks sit
        // between header and pixels, so the pixels start 12 bytes later.
        if (compression is 3 or 6 && headerSize == 40)
        {
            pixelOffset += 12;
        }

        if (pixelOffset < 0 || pixelOffset + (srcStride * height) > dib.Length)
        {
            return null;
        }

        using var target = new SKBitmap(new SKImageInfo(width, height, SKColorType.Bgra8888, SKAlphaType.Unpremul));
        // This buffer holds the whole image, width*height*4 bytes, and is copied into the bitmap in
        // one step.
        var pixels = new byte[checked(width * height * 4)];
        for (var y = 0; y < height; y++)
        {
            // A positive height means rows are stored bottom-up, so row y reads from height-y-1; a
            // negative height is already top-down.
            var sourceRow = signedHeight > 0 ? height - y - 1 : y;
            var sourceOffset = pixelOffset + (sourceRow * srcStride);
            var targetOffset = y * width * 4;
            if (bitCount == 32)
            {
                Buffer.BlockCopy(dib, sourceOffset, pixels, targetOffset, width * 4);
                for (var i = 3; i < width * 4; i += 4)
                {
                    // A zero alpha byte is read as opaque, so a DIB whose fourth byte is all zeros
                    // comes out visible instead of fully transparent; fully transparent pixels
                    // therefore become opaque too.
                    if (pixels[targetOffset + i] == 0)
                    {
                        pixels[targetOffset + i] = 255;
                    }
                }
            }
            else
            {
                // 24-bit pixels are expanded to BGRA with alpha set to 255.
                for (var x = 0; x < width; x++)
                {
                    var src = sourceOffset + (x * 3);
                    var dst = targetOffset + (x * 4);
                    pixels[dst] = dib[src];
                    pixels[dst + 1] = dib[src + 1];
                    pixels[dst + 2] = dib[src + 2];
                    pixels[dst + 3] = 255;
                }
            }
        }

        Marshal.Copy(pixels, 0, target.GetPixels(), pixels.Length);
        using var image = SKImage.FromBitmap(target);
        using var encoded = image.Encode(SKEncodedImageFormat.Png, 100);
        // Null is returned if Skia cannot encode the bitmap.
        return encoded?.ToArray();
    }

    /// <summary>
    /// These helpers use the machine's byte order, which matches the little-endian DIB layout on
    /// little-endian hosts.
    /// </summary>
    private static void WriteInt16(byte[] buffer, int offset, short value)
    {
        BitConverter.GetBytes(value).CopyTo(buffer, offset);
    }

    private static void WriteInt32(byte[] buffer, int offset, int value)
    {
        BitConverter.GetBytes(value).CopyTo(buffer, offset);
    }

    private static short ReadInt16(byte[] buffer, int offset)
    {
        return BitConverter.ToInt16(buffer, offset);
    }

    private static int ReadInt32(byte[] buffer, int offset)
    {
        return BitConverter.ToInt32(buffer, offset);
    }

    [DllImport("user32.dll", SetLastError = true)]
    [SupportedOSPlatform("windows")]
    private static extern bool OpenClipboard(IntPtr hWndNewOwner);

    [DllImport("user32.dll", SetLastError = true)]
    [SupportedOSPlatform("windows")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool CloseClipboard();

    [DllImport("user32.dll", SetLastError = true)]
    [SupportedOSPlatform("windows")]
    private static extern bool EmptyClipboard();

    [DllImport("user32.dll", SetLastError = true)]
    [SupportedOSPlatform("windows")]
    private static extern IntPtr SetClipboardData(uint uFormat, IntPtr hMem);

    [DllImport("user32.dll", SetLastError = true)]
    [SupportedOSPlatform("windows")]
    private static extern IntPtr GetClipboardData(uint uFormat);

    [DllImport("user32.dll", SetLastError = true)]
    [SupportedOSPlatform("windows")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool IsClipboardFormatAvailable(uint format);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    [SupportedOSPlatform("windows")]
    private static extern uint RegisterClipboardFormat(string format);

    [DllImport("kernel32.dll", SetLastError = true)]
    [SupportedOSPlatform("windows")]
    private static extern IntPtr GlobalAlloc(uint uFlags, nuint dwBytes);

    [DllImport("kernel32.dll", SetLastError = true)]
    [SupportedOSPlatform("windows")]
    private static extern IntPtr GlobalFree(IntPtr hMem);

    [DllImport("kernel32.dll", SetLastError = true)]
    [SupportedOSPlatform("windows")]
    private static extern IntPtr GlobalLock(IntPtr hMem);

    [DllImport("kernel32.dll", SetLastError = true)]
    [SupportedOSPlatform("windows")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GlobalUnlock(IntPtr hMem);

    [DllImport("kernel32.dll", SetLastError = true)]
    [SupportedOSPlatform("windows")]
    private static extern nuint GlobalSize(IntPtr hMem);
}
