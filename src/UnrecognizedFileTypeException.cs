/*
 * Reports a file whose extension is not recognized; the message names the extension, and both path
 * and extension stay readable by handlers.
 */
using System;
using System.Globalization;

namespace LormeRex
{
    internal class UnrecognizedFileTypeException : Exception
    {
        public UnrecognizedFileTypeException(string filePath, string extension)
            : base(string.Format(CultureInfo.CurrentCulture, "Unrecognized file type ({0})", extension))
        {
            FilePath = filePath;
            Extension = extension;
        }

        public string FilePath { get; }
        public string Extension { get; }
    }
}
