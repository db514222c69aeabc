using System.Runtime.InteropServices;

namespace NorraDex.Client.Sidecar
{
    /// <summary>Members of newer .NET that net48 and the Polyfill package both lack.</summary>
    internal static class NewerApis
    {
        extension(float)
        {
            public static bool IsFinite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);
        }

        extension(Marshal)
        {
            public static int GetLastPInvokeError() => Marshal.GetLastWin32Error();
        }
    }
}

namespace System.Runtime.CompilerServices
{
    /// <summary>What the compiler calls for an array range such as <c>types[1..]</c>.</summary>
    internal static class RuntimeHelpers
    {
        public static T[] GetSubArray<T>(T[] array, Range range)
        {
            var (offset, length) = range.GetOffsetAndLength(array.Length);
            var result = new T[length];
            Array.Copy(array, offset, result, 0, length);
            return result;
        }
    }
}
