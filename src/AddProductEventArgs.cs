using System;

namespace LormeRex
{
    /// <summary>
    /// An installed product and the state of its XML description.
    /// </summary>
    internal class AddProductEventArgs : EventArgs
    {
        public string PackageCode { get; set; }
        public string ProductCode { get; set; }
        public string ProductName { get; set; }
        public Version Version { get; set; }
        public string XmlFileName { get; set; }
        public bool SourcePresent { get; set; }
        public bool SourceValid { get; set; }
    }
}
