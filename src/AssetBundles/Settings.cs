/*
 * Holds bundle manager configuration as public fields; Fix fills in missing values and normalizes
 * the download base so later code can rely on them.
 */
using System;
using UnityEngine;

namespace AssetBundles
{
    public class Settings
    {
        public string[] activeVariants = new string[0];
        public bool allowExternalStorage = true;

        public bool downloadOverLanOnly = true;
        public string baseDownloadingURL = string.Empty;

        public int numCachesMin = 100;
        public int numCachesMax = 200;

        public string cryptoKey128;
        public int maxNumThreads;

        public bool useLzmaZip2;              
        public bool checkDiskSpaceOnStart;    
        public bool cachesUnloadAllLoadedObjects;

        /// <summary>
        /// Call after the fields are populated; each default is applied only when the value is
        /// missing, with a warning unless logs are suppressed.
        /// </summary>
        public void Fix()
        {
            if (maxNumThreads <= 0)
            {
                // The thread count follows the processor count, held to 4 through 16: 2 cores give
                // 4, 8 give 8, and 32 give 16.
                maxNumThreads = Mathf.Clamp(SystemInfo.processorCount, 4, 16);
                if (!BundleManager.SuppressLogs) Debug.LogWarningFormat("[BundleManager] No maxNumThreads provided, using default = {0}", maxNumThreads);
            }

            if (string.IsNullOrEmpty(cryptoKey128))
            {
                cryptoKey128 = BasicCrypto.GetDefaultKey();
                if(!BundleManager.SuppressLogs) Debug.LogWarningFormat("[BundleManager] No cryptoKey128 provided, using default");
            }

            // Guarantees a trailing slash so a bundle name can be appended directly; an empty base
            // stays empty.
            if (!string.IsNullOrEmpty(baseDownloadingURL)
                && !baseDownloadingURL.EndsWith("/")
                )
            {
                baseDownloadingURL += "/";
            }
        }
    }
}
