using System.Runtime.InteropServices;

namespace ImageClipboard.Tests;

/// <summary>
/// Plays another program on the same clipboard: puts raw formats on it and reads them back.
/// </summary>
internal static class OtherProgram
{
    public const uint CfDib = 8;
    public const uint CfDibV5 = 17;

    public static uint PngFormat { get; } = RegisterClipboardFormat("PNG");

    public static void Put(params (uint Format, byte[] Data)[] formats)
    {
        Open();
        try
        {
            Assert.True(EmptyClipboard());
            foreach (var (format, data) in formats)
            {
                var handle = GlobalAlloc(0x0002, (nuint)data.Length);
                Marshal.Copy(data, 0, GlobalLock(handle), data.Length);
                GlobalUnlock(handle);
                Assert.NotEqual(IntPtr.Zero, SetClipboardData(format, handle));
            }
        }
        finally
        {
            CloseClipboard();
        }
    }

    public static byte[]? Read(uint format)
    {
        Open();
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
            CloseClipboard();
        }
    }

    /// <summary>
    /// Waits while a watcher holds the clipboard open.
    /// </summary>
    private static void Open()
    {
        Assert.True(SpinWait.SpinUntil(() => OpenClipboard(IntPtr.Zero), 2000));
    }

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
