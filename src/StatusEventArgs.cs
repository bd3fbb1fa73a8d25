using System;

namespace LormeRex
{
    /// <summary>
    /// A status message from a running process.
    /// </summary>
    internal class StatusEventArgs : EventArgs
    {
        public string Message { get; set; }
    }
}
