using System.Runtime.InteropServices;

namespace ImageClipboard.Tests;

/// <summary>
/// Plays another program on the same clipboard: puts raw formats on it and reads them back.
/// </summary>
internal static class OtherProgram
{
    public const uint CfDib = 8;
    public const uint CfDibV5 = 17;
    private const uint GmemMoveable = 0x0002;
    private const IntPtr HwndMessage = -3;

    public static uint PngFormat { get; } = RegisterClipboardFormat("PNG");

    public static void Put(params (uint Format, byte[] Data)[] formats)
    {
        var window = Open();
        try
        {
            Assert.True(EmptyClipboard());
            foreach (var (format, data) in formats)
            {
                var handle = GlobalAlloc(GmemMoveable, (nuint)data.Length);
                Marshal.Copy(data, 0, GlobalLock(handle), data.Length);
                GlobalUnlock(handle);
                Assert.NotEqual(IntPtr.Zero, SetClipboardData(format, handle));
            }
        }
        finally
        {
            Close(window);
        }
    }

    public static byte[]? Read(uint format)
    {
        var window = Open();
        try
        {
            var handle = GetClipboardData(format);
            if (handle == IntPtr.Zero)
            {
                return null;
            }

            var data = new byte[(int)GlobalSize(handle)];
            Marshal.Copy(GlobalLock(handle), data, 0, data.Length);
            GlobalUnlock(handle);
            return data;
        }
        finally
        {
            Close(window);
        }
    }

    /// <summary>
    /// Opens the clipboard with a window of its own, as programs do, and waits while a watcher holds
    /// it. Wine lets one OpenClipboard(NULL) take the clipboard over from another, but not from a
    /// window.
    /// </summary>
    private static IntPtr Open()
    {
        var window = CreateWindowEx(0, "STATIC", null, 0, 0, 0, 0, 0, HwndMessage, 0, 0, 0);
        Assert.True(SpinWait.SpinUntil(() => OpenClipboard(window), 2000));
        return window;
    }

    /// <summary>
    /// Closes the clipboard and destroys the window: a window that reads no messages would keep the
    /// service's EmptyClipboard waiting 5 s for its WM_DESTROYCLIPBOARD. The data stays.
    /// </summary>
    private static void Close(IntPtr window)
    {
        CloseClipboard();
        DestroyWindow(window);
    }

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr CreateWindowEx(uint exStyle, string className, string? windowName, uint style, int x, int y, int width, int height, IntPtr parent, IntPtr menu, IntPtr instance, IntPtr param);

    [DllImport("user32.dll")]
    private static extern bool DestroyWindow(IntPtr hWnd);

    [DllImport("user32.dll")]
    private static extern bool OpenClipboard(IntPtr hWndNewOwner);

    [DllImport("user32.dll")]
    private static extern bool CloseClipboard();

    [DllImport("user32.dll")]
    private static extern bool EmptyClipboard();

    [DllImport("user32.dll")]
    private static extern IntPtr SetClipboardData(uint uFormat, IntPtr hMem);

    [DllImport("user32.dll")]
    private static extern IntPtr GetClipboardData(uint uFormat);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern uint RegisterClipboardFormat(string format);

    [DllImport("kernel32.dll")]
    private static extern IntPtr GlobalAlloc(uint uFlags, nuint dwBytes);

    [DllImport("kernel32.dll")]
    private static extern IntPtr GlobalLock(IntPtr hMem);

    [DllImport("kernel32.dll")]
    private static extern bool GlobalUnlock(IntPtr hMem);

    [DllImport("kernel32.dll")]
    private static extern nuint GlobalSize(IntPtr hMem);
}
