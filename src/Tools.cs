/*
 * Static holder for a version string and a private default FromTo.
 */
using Soneta.Types;

namespace tordeNor
{
    public static class Tools
    {
        public const string Version = "1.0";
        private static FromTo _ft = default(FromTo);
    }
}
