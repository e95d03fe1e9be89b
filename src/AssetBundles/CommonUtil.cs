using System;

namespace AssetBundles
{
    public class CommonUtil
    {
        /// <summary>
        /// Milliseconds since the Unix epoch, in UTC.
        /// </summary>
        public static long CurrentTimeMillis()
        {
            return DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        }
    }
}
