/*
 * Declares the Win32 printing entry points and two SafeHandle wrappers, so that
 * LabelPrintController can print through a GDI device context. A DeviceMode owns a DEVMODE block
 * in global memory and a DeviceContext owns a context made by CreateDC; each frees its handle
 * once, when it is disposed or finalized. GlobalLock and GlobalUnlock bracket access to the
 * DEVMODE, and the document calls take the DeviceContext itself, so the marshaller keeps that
 * handle alive for the length of each call.
 */
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace NorraDex.Client.Sidecar.Printing;

/// <summary>The gdi32 and kernel32 calls and handles that LabelPrintController prints through.</summary>
internal static class LabelPrinterNative
{
    /// <summary>A DEVMODE in global memory, as PrinterSettings.GetHdevmode hands it over.</summary>
    internal sealed class DeviceMode : SafeHandleZeroOrMinusOneIsInvalid
    {
        /// <summary>
        /// Takes ownership of the memory, so it must not be freed anywhere else.
        /// </summary>
        internal DeviceMode(IntPtr memory) : base(true) => SetHandle(memory);

        /// <summary>
        /// GlobalFree gives NULL on success and the handle back on failure, so the comparison with
        /// IntPtr.Zero turns that into the success flag ReleaseHandle expects.
        /// </summary>
        protected override bool ReleaseHandle() => GlobalFree(handle) == IntPtr.Zero;
    }

    /// <summary>
    /// Wraps a context from CreateDC; a zero handle from a failed CreateDC is treated as invalid
    /// and is never released.
    /// </summary>
    internal sealed class DeviceContext : SafeHandleZeroOrMinusOneIsInvalid
    {
        internal DeviceContext(IntPtr deviceContext) : base(true) => SetHandle(deviceContext);

        /// <summary>ResetDC returns the context to go on with, which replaces the one held.</summary>
        internal void UpdateAfterReset(IntPtr deviceContext) => SetHandle(deviceContext);

        /// <summary>
        /// DeleteDC frees whichever context the handle holds at release, so after UpdateAfterReset
        /// it is the one ResetDC returned.
        /// </summary>
        protected override bool ReleaseHandle() => DeleteDC(handle);
    }

    /// <summary>DOCINFOW.</summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    internal struct DocumentInfo
    {
        /// <summary>
        /// StartDoc expects this to hold the marshalled size of the struct, and the fields must
        /// keep DOCINFOW's order because the layout is sequential.
        /// </summary>
        public int Size;
        public string? Name;
        /// <summary>
        /// Null sends the output to the device; a file name sends it to that file instead.
        /// </summary>
        public string? Output;
        public string? DataType;
        public int Type;
    }

    /// <summary>
    /// Gives IntPtr.Zero on failure; initData points at a DEVMODE, for example one read through
    /// GlobalLock, or is zero for the driver's defaults.
    /// </summary>
    [DllImport("gdi32.dll", EntryPoint = "CreateDCW", CharSet = CharSet.Unicode, ExactSpelling = true, SetLastError = true)]
    internal static extern IntPtr CreateDC(string driver, string device, string? output, IntPtr initData);

    /// <summary>
    /// Gives the context to go on with, or zero on failure.
    /// </summary>
    [DllImport("gdi32.dll", EntryPoint = "ResetDCW", CharSet = CharSet.Unicode, ExactSpelling = true, SetLastError = true)]
    internal static extern IntPtr ResetDC(DeviceContext deviceContext, IntPtr initData);

    /// <summary>
    /// Gives a print job identifier above zero, or zero or less on failure.
    /// </summary>
    [DllImport("gdi32.dll", EntryPoint = "StartDocW", CharSet = CharSet.Unicode, ExactSpelling = true, SetLastError = true)]
    internal static extern int StartDoc(DeviceContext deviceContext, ref DocumentInfo info);

    /// <summary>
    /// StartPage, EndPage, EndDoc and AbortDoc each give a value above zero on success and zero or
    /// less on failure.
    /// </summary>
    [DllImport("gdi32.dll", ExactSpelling = true, SetLastError = true)]
    internal static extern int StartPage(DeviceContext deviceContext);

    [DllImport("gdi32.dll", ExactSpelling = true, SetLastError = true)]
    internal static extern int EndPage(DeviceContext deviceContext);

    [DllImport("gdi32.dll", ExactSpelling = true, SetLastError = true)]
    internal static extern int EndDoc(DeviceContext deviceContext);

    [DllImport("gdi32.dll", ExactSpelling = true, SetLastError = true)]
    internal static extern int AbortDoc(DeviceContext deviceContext);

    /// <summary>
    /// Called only from ReleaseHandle, with the raw handle, and it sets no last error.
    /// </summary>
    [DllImport("gdi32.dll", ExactSpelling = true)]
    private static extern bool DeleteDC(IntPtr deviceContext);

    /// <summary>
    /// The pointer it gives stays valid only until the matching GlobalUnlock.
    /// </summary>
    [DllImport("kernel32.dll", ExactSpelling = true, SetLastError = true)]
    internal static extern IntPtr GlobalLock(DeviceMode memory);

    [DllImport("kernel32.dll", ExactSpelling = true, SetLastError = true)]
    internal static extern bool GlobalUnlock(DeviceMode memory);

    [DllImport("kernel32.dll", ExactSpelling = true, SetLastError = true)]
    private static extern IntPtr GlobalFree(IntPtr memory);
}
