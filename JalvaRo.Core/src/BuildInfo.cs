/*
 * Exposes the library's version string as a compile-time constant.
 */
namespace JalvaRo
{
    public static class BuildInfo
    {
        public const string Version = "1.3.16";
    }
}
