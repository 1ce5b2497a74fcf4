/*
 * Wraps the user32 and gdi32 calls an overlay needs: extended window styles, the foreground
 * window, its client area in screen coordinates, and layered-window drawing. Present turns a GDI+
 * bitmap into a GDI bitmap, selects it into a memory DC compatible with the screen, and hands it
 * to UpdateLayeredWindow. It then releases every handle in reverse order of acquisition.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;

/// <summary>Win32 interop: layered windows, window styles, screen geometry</summary>
internal static class Win {
    public const int GWL_EXSTYLE = -20;
    /// <summary>
    /// Extended-style bits, combined with bitwise OR into the value read and written through
    /// GetWindowLong/SetWindowLong at index GWL_EXSTYLE.
    /// </summary>
    public const int WS_EX_LAYERED = 0x00080000;
    public const int WS_EX_TRANSPARENT = 0x00000020;
    public const int WS_EX_TOOLWINDOW = 0x00000080;
    public const int WS_EX_NOACTIVATE = 0x08000000;
    public const int WS_EX_TOPMOST = 0x00000008;

    [StructLayout(LayoutKind.Sequential)]
    public struct RECT { public int Left, Top, Right, Bottom; }

    [DllImport("user32", EntryPoint = "GetWindowLong")]
    public static extern int GetWindowLong(IntPtr h, int i);
    [DllImport("user32", EntryPoint = "SetWindowLong")]
    public static extern int SetWindowLong(IntPtr h, int i, int v);
    [DllImport("user32", EntryPoint = "GetForegroundWindow")]
    public static extern IntPtr GetForegroundWindow();
    [DllImport("user32", EntryPoint = "IsWindowVisible")]
    public static extern bool IsWindowVisible(IntPtr h);
    [DllImport("user32", EntryPoint = "IsIconic")]
    public static extern bool IsIconic(IntPtr h);
    [DllImport("user32", EntryPoint = "GetClientRect")]
    public static extern bool GetClientRect(IntPtr h, out RECT r);
    [DllImport("user32", EntryPoint = "ClientToScreen")]
    public static extern bool ClientToScreen(IntPtr h, ref Point p);

    [DllImport("user32", EntryPoint = "GetDC")]
    private static extern IntPtr GetDC(IntPtr h);
    [DllImport("user32", EntryPoint = "ReleaseDC")]
    private static extern int ReleaseDC(IntPtr h, IntPtr dc);
    [DllImport("gdi32", EntryPoint = "CreateCompatibleDC")]
    private static extern IntPtr CreateCompatibleDC(IntPtr dc);
    [DllImport("gdi32", EntryPoint = "DeleteDC")]
    private static extern bool DeleteDC(IntPtr dc);
    [DllImport("gdi32", EntryPoint = "SelectObject")]
    private static extern IntPtr SelectObject(IntPtr dc, IntPtr o);
    [DllImport("gdi32", EntryPoint = "DeleteObject")]
    private static extern bool DeleteObject(IntPtr o);
    [StructLayout(LayoutKind.Sequential)]
    private struct SIZE { public int cx, cy; }
    /// <summary>
    /// Pack = 1 keeps the four bytes adjacent so the struct matches the native BLENDFUNCTION
    /// layout.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    private struct BLEND { public byte Op, Flags, Alpha, Format; }
    [DllImport("user32", EntryPoint = "UpdateLayeredWindow")]
    private static extern bool UpdateLayeredWindow(IntPtr h, IntPtr dst, ref Point pos,
        ref SIZE size, IntPtr src, ref Point srcPos, int key, ref BLEND blend, int flags);

    /// <summary>Push a 32bpp premultiplied-alpha bitmap to a layered window</summary>
    public static void Present(IntPtr hwnd, Bitmap bmp, Point pos) {
        IntPtr sdc = GetDC(IntPtr.Zero);
        IntPtr mdc = CreateCompatibleDC(sdc);
        IntPtr hbmp = bmp.GetHbitmap(Color.FromArgb(0));
        IntPtr old = SelectObject(mdc, hbmp);
        SIZE size = new SIZE { cx = bmp.Width, cy = bmp.Height };
        Point src = Point.Empty;
        // Op 0 selects source-over blending, and Format 1 makes the bitmap's own alpha channel
        // decide per-pixel transparency. Alpha 255 adds no extra fade on top.
        BLEND b = new BLEND { Op = 0, Flags = 0, Alpha = 255, Format = 1 };
        // Flag 2 tells UpdateLayeredWindow to use the blend function, so the color key 0 is
        // ignored.
        UpdateLayeredWindow(hwnd, sdc, ref pos, ref size, mdc, ref src, 0, ref b, 2);
        // The original bitmap must be selected back first, because GDI will not delete a bitmap
        // still selected into a DC.
        SelectObject(mdc, old);
        DeleteObject(hbmp);
        DeleteDC(mdc);
        ReleaseDC(IntPtr.Zero, sdc);
    }
}
