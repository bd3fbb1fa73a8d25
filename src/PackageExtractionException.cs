using System;
using System.Globalization;

namespace LormeRex
{
    /// <summary>
    /// The installer at FilePath could not be started, or its extraction yielded no .msi package.
    /// </summary>
    internal class PackageExtractionException : Exception
    {
        public PackageExtractionException(string filePath)
            : base(string.Format(CultureInfo.CurrentCulture, "Unable to extract the installer ({0})", filePath))
        {
            FilePath = filePath;
        }

        public string FilePath { get; }
    }
}
