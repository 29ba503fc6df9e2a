// Stand-in for the maker's Dus diagnostics: only what the BPI bindings call.
// A failed assert or a fatal error throws an exception carrying its message.
using System;

namespace Ixvera.Proglibs.Dus
{
    public static class Dus
    {
        public static void Assert(bool condition, string message)
        {
            if (!condition)
            {
                Fatal(message);
            }
        }

        public static void Assert(bool condition, string message, string module, string file, int line)
        {
            if (!condition)
            {
                Fatal(message, module, file, line);
            }
        }

        public static void Fatal(string message)
        {
            throw new InvalidOperationException(message);
        }

        public static void Fatal(string message, string module, string file, int line)
        {
            Fatal(message + " (" + module + ", " + file + ":" + line + ")");
        }
    }
}

// The bindings' files use these namespaces of the maker's; the stand-in needs nothing from them.
namespace Ixvera.IFace.Dus
{
    internal static class Namespace { }
}

namespace Ixvera.IFace.Ipc2
{
    internal static class Namespace { }
}

namespace Ixvera.IFace.Ipc2.MultithreaderProxy
{
    internal static class Namespace { }
}
