using System;
using System.Diagnostics;
using System.IO;

namespace LormeRex
{
    /// <summary>
    /// A file checked against its description, or a message line when only FilePath is set.
    /// </summary>
    internal class AddFileEventArgs : EventArgs
    {
        public string FilePath { get; set; }
        public bool UserData { get; set; }
        public long SizeExpected { get; set; }
        public string VersionExpected { get; set; }
        public bool HashValid { get; set; }

        /// <summary>
        /// Whether FilePath is on disk.
        /// </summary>
        public bool Exists
        {
            get { return File.Exists(FilePath); }
        }

        /// <summary>
        /// The size of the file on disk, or -1 when it cannot be read.
        /// </summary>
        public long SizeFound
        {
            get
            {
                try
                {
                    return new FileInfo(FilePath).Length;
                }
                catch (Exception)
                {
                    return -1;
                }
            }
        }

        /// <summary>
        /// The file version of the file on disk, empty for an unversioned file.
        /// </summary>
        public string VersionFound
        {
            get { return (FileVersionInfo.GetVersionInfo(FilePath).FileVersion ?? string.Empty).Trim(); }
        }
    }
}
