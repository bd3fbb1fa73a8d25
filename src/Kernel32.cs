using System.Runtime.InteropServices;
using System.Text;

namespace LormeRex
{
    /// <summary>
    /// The kernel32.dll calls that MsiConverter makes.
    /// </summary>
    internal static class Kernel32
    {
        /// <summary>
        /// Reads a key of a section of an INI file into returnedString, or the default when the file,
        /// section or key is missing; returns the number of characters copied.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern uint GetPrivateProfileString(string appName, string keyName, string defaultValue,
            StringBuilder returnedString, int size, string fileName);

        /// <summary>
        /// Writes the short form of longPath into shortPath; returns its length, or 0 on failure.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern uint GetShortPathName(string longPath, StringBuilder shortPath, int bufferLength);
    }
}
