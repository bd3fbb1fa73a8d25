using System;
using System.Windows.Forms;

namespace LormeRex
{
    /// <summary>
    /// A question that a running process asks the user, with the buttons and icon to show.
    /// </summary>
    internal class PromptUserEventArgs : EventArgs
    {
        public string Prompt { get; set; }
        public MessageBoxButtons Buttons { get; set; }
        public MessageBoxIcon Icon { get; set; }
    }
}
