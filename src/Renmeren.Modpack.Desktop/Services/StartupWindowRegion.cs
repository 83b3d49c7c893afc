/*
 * Hides a window on Windows by giving it an empty window region, and puts the former region back
 * on disposal. Suppress copies the window's current region, or notes that it has none, then
 * applies an empty region without redrawing. Dispose restores the saved region with a redraw. If
 * any step of Suppress fails, the partly built instance is disposed before the exception is
 * rethrown.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using Avalonia.Controls;

namespace Renmeren.Modpack.Desktop.Services;

internal sealed class StartupWindowRegion : IDisposable
{
    private IntPtr _window;
    private IntPtr _previous;
    private bool _suppressed;

    private StartupWindowRegion(IntPtr window) => _window = window;

    internal static StartupWindowRegion Suppress(Window window)
    {
        if (!OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException();
        var handle = window.TryGetPlatformHandle()?.Handle ?? IntPtr.Zero;
        if (handle == IntPtr.Zero)
            throw new InvalidOperationException("Startup window handle unavailable.");
        var region = new StartupWindowRegion(handle);
        try
        {
            // GetWindowRgn copies into an existing region handle, so a placeholder must be created
            // first; a zero result means the window had no region, and the zero handle later makes
            // SetWindowRgn remove the region entirely.
            region._previous = CreateRectRgn(0, 0, 0, 0);
            if (region._previous == IntPtr.Zero)
                throw new Win32Exception();
            if (GetWindowRgn(handle, region._previous) == 0)
            {
                DeleteObject(region._previous);
                region._previous = IntPtr.Zero;
            }
            var empty = CreateRectRgn(0, 0, 0, 0);
            if (empty == IntPtr.Zero)
                throw new Win32Exception();
            // After a successful SetWindowRgn the system owns the region handle, so the empty
            // region is deleted only when the call fails.
            if (SetWindowRgn(handle, empty, false) == 0)
            {
                // The error code is read before DeleteObject, which could overwrite the thread's
                // last error.
                var error = Marshal.GetLastWin32Error();
                DeleteObject(empty);
                throw new Win32Exception(error);
            }
            region._suppressed = true;
            return region;
        }
        catch
        {
            region.Dispose();
            throw;
        }
    }

    public void Dispose()
    {
        try
        {
            // If the window no longer exists, nothing is restored, but the finally block still
            // frees the saved region.
            if (_suppressed && IsWindow(_window))
            {
                if (SetWindowRgn(_window, _previous, true) == 0)
                    throw new Win32Exception();
                // The system now owns the restored region, so the field is cleared to keep the
                // finally block from deleting it; if the call failed, the handle is still ours and
                // gets deleted there.
                _previous = IntPtr.Zero;
            }
        }
        finally
        {
            if (_previous != IntPtr.Zero)
                DeleteObject(_previous);
            _previous = IntPtr.Zero;
            _suppressed = false;
            // Clearing every field makes a second Dispose do nothing.
            _window = IntPtr.Zero;
        }
    }

    [DllImport("gdi32.dll", SetLastError = true)]
    private static extern IntPtr CreateRectRgn(int left, int top, int right, int bottom);
    [DllImport("gdi32.dll")]
    private static extern bool DeleteObject(IntPtr value);
    [DllImport("user32.dll", SetLastError = true)]
    private static extern int GetWindowRgn(IntPtr window, IntPtr region);
    [DllImport("user32.dll", SetLastError = true)]
    private static extern int SetWindowRgn(IntPtr window, IntPtr region, [MarshalAs(UnmanagedType.Bool)] bool redraw);
    [DllImport("user32.dll")]
    private static extern bool IsWindow(IntPtr window);
}
