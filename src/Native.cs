using System.Runtime.InteropServices;

namespace LormeRex
{
    /// <summary> 
    /// Defines an available command by identifier and supplies flags that indicates whether the command is 
    /// supported, enabled, and active in the current context 
    /// </summary> 
    internal struct OLECMD
    {
        public uint cmdID;
        public uint cmdf;
    }

    /// <summary> 
    /// Defines or describes command target text that an object can return 
    /// </summary> 
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    internal struct OLECMDTEXT
    {
        public uint cmdtextf;
        public uint cwActual;
        public uint cwBuf;
        public char rgwz;
    }
}
