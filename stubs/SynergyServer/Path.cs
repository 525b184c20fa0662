// Stand-in for the Synergy server's Contracts.IO.Path: the Windows path and file name rules on any system.
using System.Linq;

namespace Contracts.IO
{
    public static class Path
    {
        public static char[] GetInvalidPathChars()
        {
            return new[] { '"', '<', '>', '|' }.Concat(Enumerable.Range(0, 32).Select(i => (char)i)).ToArray();
        }

        public static char[] GetInvalidFileNameChars()
        {
            return GetInvalidPathChars().Concat(new[] { ':', '*', '?', '\\', '/' }).ToArray();
        }
    }
}
