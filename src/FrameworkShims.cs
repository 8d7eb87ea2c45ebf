/*
 * The two framework members the code uses that net48 lacks and no served polyfill package holds:
 * RuntimeHelpers.GetSubArray, which the compiler needs for array ranges such as args[2..], and
 * Path.IsPathFullyQualified.
 */
namespace System.Runtime.CompilerServices
{
    internal static class RuntimeHelpers
    {
        internal static T[] GetSubArray<T>(T[] array, Range range)
        {
            var (offset, length) = range.GetOffsetAndLength(array.Length);
            var result = new T[length];
            Array.Copy(array, offset, result, 0, length);
            return result;
        }
    }
}

namespace DorvoTix
{
    internal static class PathShim
    {
        extension(Path)
        {
            /// <summary>
            /// A rooted Unix path, or on Windows a drive letter with a separator or a UNC or device
            /// path; C:x and \x depend on the current drive or folder and are not fully qualified.
            /// </summary>
            internal static bool IsPathFullyQualified(string path)
            {
                bool Separator(char c) => c == '\\' || c == '/';
                if (Path.DirectorySeparatorChar == '/') return path.StartsWith("/", StringComparison.Ordinal);
                return path.Length >= 3 && char.IsLetter(path[0]) && path[1] == ':' && Separator(path[2]) ||
                       path.Length >= 2 && Separator(path[0]) && Separator(path[1]);
            }
        }
    }
}
