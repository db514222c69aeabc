using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace NorraDex.Client.Sidecar.Printing;

/// <summary>
/// Brings the first visible top-level window of the current process to the
/// foreground using the AttachThreadInput bypass, because
/// SetForegroundWindow alone is rejected by Windows when a non-focused
/// process calls it.
///
/// Our thread's input state is attached to the current-foreground thread,
/// which makes Windows treat us as if we own the foreground (so the
/// call succeeds), then released so normal scheduling resumes.
///
/// The window list is polled until the timeout elapses or a window is found.
/// </summary>
internal static class NativeWindowActivator
{
    /// <summary>
    /// Returns quietly on timeout or cancellation without throwing. A zero or negative timeout
    /// makes no attempt at all.
    /// </summary>
    public static async Task ForceForegroundNewWindowAsync(
        TimeSpan timeout,
        CancellationToken cancellationToken)
    {
        var deadline = DateTime.UtcNow + timeout;
        while (!cancellationToken.IsCancellationRequested && DateTime.UtcNow < deadline)
        {
            var hwnd = FindFirstVisibleTopLevelWindow();
            if (hwnd != IntPtr.Zero)
            {
                ForceForeground(hwnd);
                return;
            }

            try
            {
                // Polls every 100 ms. Cancellation during the wait ends the loop instead of
                // propagating.
                await Task.Delay(100, cancellationToken);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }

    /// <summary>
    /// Matches any visible top-level window of this process, so an already open window can be
    /// picked before a newer one.
    /// </summary>
    private static IntPtr FindFirstVisibleTopLevelWindow()
    {
        var currentPid = (uint)Environment.ProcessId;
        var result = IntPtr.Zero;

        EnumWindows((hwnd, _) =>
        {
            GetWindowThreadProcessId(hwnd, out var pid);
            if (pid != currentPid) return true; // Keep enumerating.
            if (!IsWindowVisible(hwnd)) return true;
            result = hwnd;
            return false; // Stop enumerating.
        }, IntPtr.Zero);

        return result;
    }

    private static void ForceForeground(IntPtr hWnd)
    {
        // With no foreground window the thread id is 0, and no attach is attempted.
        var foregroundThread = GetWindowThreadProcessId(GetForegroundWindow(), out _);
        var currentThread = GetCurrentThreadId();
        bool attached = false;
        // Attaching a thread to its own input is skipped.
        if (foregroundThread != 0 && foregroundThread != currentThread)
        {
            attached = AttachThreadInput(foregroundThread, currentThread, true);
        }
        try
        {
            // Restores a minimised window before raising and focusing it.
            ShowWindow(hWnd, SW_RESTORE);
            BringWindowToTop(hWnd);
            SetForegroundWindow(hWnd);
        }
        finally
        {
            // Detaches only after a successful attach. The finally block undoes the attach even if
            // a call above throws.
            if (attached)
            {
                AttachThreadInput(foregroundThread, currentThread, false);
            }
        }
    }

    [DllImport("user32.dll")]
    private static extern bool EnumWindows(EnumWindowsProc proc, IntPtr lParam);
    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint lpdwProcessId);
    [DllImport("user32.dll")]
    private static extern bool IsWindowVisible(IntPtr hWnd);
    [DllImport("user32.dll")]
    private static extern IntPtr GetForegroundWindow();
    [DllImport("kernel32.dll")]
    private static extern uint GetCurrentThreadId();
    [DllImport("user32.dll")]
    private static extern bool AttachThreadInput(uint idAttach, uint idAttachTo, bool fAttach);
    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(IntPtr hWnd);
    [DllImport("user32.dll")]
    private static extern bool BringWindowToTop(IntPtr hWnd);
    [DllImport("user32.dll")]
    private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);
    private delegate bool EnumWindowsProc(IntPtr hWnd, IntPtr lParam);
    private const int SW_RESTORE = 9;
}
