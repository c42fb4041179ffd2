/*
 * Internal constants: a cache file name, the identify, sessionInitialized and custom action type
 * strings, and the integer ActionsOnQueueForPeak.
 */
namespace JalvaRo
{
    internal static class PXConstants
    {
        public const string GPXCacheFileName = "landaro_cache";

        public const string BaseActionIdentify = "identify";
        public const string BaseActionSessionInit = "sessionInitialized";
        public const string BaseActionCustom = "custom";

        public const int ActionsOnQueueForPeak = 2;
    }
}
