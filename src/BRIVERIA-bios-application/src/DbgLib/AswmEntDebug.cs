// DbgLib: the maker's own debug library, on no registry; only the members that BIOS calls.
using System.Diagnostics;

namespace DbgLib
{
    public enum DebugSource
    {
        Function,
        Debug
    }

    public static class AswmEntDebug
    {
        // write the message, tagged with its source, to the trace listeners
        public static void WriteLine(string message, DebugSource source)
        {
            // The enum name, "Function" or "Debug", becomes the trace category of the message.
            Trace.WriteLine(message, source.ToString());
        }
    }
}
