using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace NorraDex.Client.Sidecar.Printing;

/// <summary>
/// Waits for a visible top-level window of this process to appear and raises it
/// to the foreground.
/// </summary>
internal static class NativeWindowActivator
{
    /// <summary>
    /// ShowWindow command that restores a minimized window before it is raised.
    /// </summary>
    private const int SW_RESTORE = 9;

    /// <summary>
    /// Checks every 100 ms until a window appears, the timeout passes or the token is cancelled.
    /// Timeout and cancellation both return without throwing.
    /// </summary>
    public static async Task ForceForegroundNewWindowAsync(
        TimeSpan timeout,
        CancellationToken cancellationToken)
    {
        var deadline = DateTime.UtcNow + timeout;
        while (!cancellationToken.IsCancellationRequested && DateTime.UtcNow < deadline)
        {
            var hwnd = FindFirstVisibleTopLevelWindow();
            if (hwnd != nint.Zero)
            {
                ForceForeground(hwnd);
                return;
            }

            try { await Task.Delay(100, cancellationToken); }
            catch (OperationCanceledException) { break; }
        }
    }

    /// <summary>
    /// Returns the first visible top-level window of this process in EnumWindows order, or zero
    /// when there is none.
    /// </summary>
    private static nint FindFirstVisibleTopLevelWindow()
    {
        var currentPid = (uint)Environment.ProcessId;
        nint result = nint.Zero;
        EnumWindows((hwnd, _) =>
        {
            GetWindowThreadProcessId(hwnd, out var pid);
            if (pid != currentPid) return true;
            if (!IsWindowVisible(hwnd)) return true;
            result = hwnd;
            // Returning false stops the enumeration at the first match.
            return false;
        }, nint.Zero);
        return result;
    }

    // SetForegroundWindow alone fails if this process does not own the current
    // foreground thread. Attach the foreground thread's input queue to the calling
    // thread first, then promote the window, and detach again afterwards.
    private static void ForceForeground(nint hWnd)
    {
        var fgThread = GetWindowThreadProcessId(GetForegroundWindow(), out _);
        var currentThread = GetCurrentThreadId();
        var attached = false;
        // Attaching is skipped for the calling thread itself and for thread id 0, which is
        // returned when no window has the foreground.
        if (fgThread != 0 && fgThread != currentThread)
            attached = AttachThreadInput(fgThread, currentThread, true);
        try
        {
            ShowWindow(hWnd, SW_RESTORE);
            BringWindowToTop(hWnd);
            SetForegroundWindow(hWnd);
        }
        finally
        {
            // Detaches only if the attach succeeded.
            if (attached) AttachThreadInput(fgThread, currentThread, false);
        }
    }

    private delegate bool EnumWindowsProc(nint hWnd, nint lParam);
    [DllImport("user32.dll")] static extern bool EnumWindows(EnumWindowsProc proc, nint lParam);
    [DllImport("user32.dll")] static extern uint GetWindowThreadProcessId(nint hWnd, out uint lpdwProcessId);
    [DllImport("user32.dll")] static extern bool IsWindowVisible(nint hWnd);
    [DllImport("user32.dll")] static extern nint GetForegroundWindow();
    [DllImport("kernel32.dll")] static extern uint GetCurrentThreadId();
    [DllImport("user32.dll")] static extern bool AttachThreadInput(uint idAttach, uint idAttachTo, bool fAttach);
    [DllImport("user32.dll")] static extern bool SetForegroundWindow(nint hWnd);
    [DllImport("user32.dll")] static extern bool BringWindowToTop(nint hWnd);
    [DllImport("user32.dll")] static extern bool ShowWindow(nint hWnd, int nCmdShow);
}
