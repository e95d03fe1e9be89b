/*
 * Builds the on-device paths for asset bundles and provides small file helpers around them.
 * Temporary downloads live under an "abstmp" folder of Unity's temporary cache path, named from
 * the two hashes joined by a dash. Finished bundles live under an "abs" folder of the persistent
 * data path, named by bundle name. Both folder strings are built on first use and cached in static
 * fields. The remaining helpers read a file length, delete without throwing, hash a file with MD5
 * as hex, and estimate free storage minus a fixed reserve.
 */
using System.IO;
using System.Security.Cryptography;
using UnityEngine;
using System;
using System.Collections.Generic;

namespace AssetBundles
{
    public class BundleFileUtil
    {
        #region Public Members

        /// <summary>
        /// The hash suffix goes on a real bundle path, the resume suffix on a temp path and the
        /// zip2 suffix on a download URL.
        /// </summary>
        public static readonly string hashSuffix = ".hash";
        public static readonly string zip2Suffix = ".zip2";
        public static readonly string resumeSuffix = ".resume";
        public static readonly bool traceResumable;

        #endregion

        #region Public Methods

        public static void SetNoBackupFlagOnDirectory(string dir)
        {
            // One trailing slash is dropped before the existence check; the directory is created
            // only if it does not exist yet.
            if (dir.EndsWith("/"))
            {
                dir = dir.Substring(0, dir.Length - 1);
            }
            if (!Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }
        }

        public static string GetSubDir(string baseDir, string subDirName)
        {
            // Backslashes become forward slashes and the result always ends in a slash, so a file
            // name can be appended directly: "C:\data" and "C:/data/" both give "C:/data/abs/" for
            // "abs".
            string fmt = baseDir.Replace('\\', '/');
            if (fmt.EndsWith("/"))
            {
                return string.Format("{0}{1}/", fmt, subDirName);
            }
            else
            {
                return string.Format("{0}/{1}/", fmt, subDirName);
            }
        }

        private static string _tempDir;

        public static string GetTempBundleDir()
        {
            if (_tempDir == null)
            {
                _tempDir = GetSubDir(Application.temporaryCachePath, "abstmp");
            }
            return _tempDir;
        }

        public static string GetTempBundlePath(string af_hash,string md_hash)
        {
            // No separator is added because GetSubDir already ends the directory with a slash,
            // giving ".../abstmp/af_hash-md_hash".
            return GetTempBundleDir() + af_hash+"-"+md_hash;
        }

        private static string _realDir;

        public static string GetRealBundleDir()
        {
            if (_realDir == null)
            {
                _realDir = GetSubDir(Application.persistentDataPath, "abs");
            }
            return _realDir;
        }

        public static string GetRealBundlePath(string bundleName)
        {
            return GetRealBundleDir() + bundleName;
        }

        public static int GetFileLength(String filePath, int errorLength = 0)
        {
            // Returns errorLength instead of throwing when the file is missing or unreadable.
            try
            {
                FileInfo fileInfo = new FileInfo(filePath);
                return (int)fileInfo.Length;
            }
            catch (Exception)
            {
                return errorLength;
            }
        }

        public static bool SafeDeleteFile(string path)
        {
            // Returns true only when the file existed and was deleted; a missing file or a failed
            // delete both return false, and the exception is swallowed.
            if (File.Exists(path))
            {
                try
                {
                    File.Delete(path);
                    return true;
                }
                catch (Exception)
                {
                    // pass
                }
            }
            return false;
        }

        public static string GetMD5Hash(string dataPath)
        {
            using (MD5CryptoServiceProvider md5 = new MD5CryptoServiceProvider())
            {
                // The whole file is streamed through MD5; unlike the helpers above, a missing file
                // throws out of this method.
                using (FileStream file = File.OpenRead(dataPath))
                {
                    byte[] hash = md5.ComputeHash(file);
                    return BasicCrypto.BytesToHexString(hash);
                }
            }
        }

        /// <summary>
        /// Reserve of 512 MiB (536,870,912 bytes) subtracted from the measured free space.
        /// </summary>
        public const long NegateFreeSpace = 512L * 1024L * 1024L;

        public static KeyValuePair<long,long> GetFreeSpace(bool allowExternalStorage)
        {
            // Key is the raw free byte count and Value is Key minus the reserve, which goes
            // negative below 512 MiB; for example, 2 GiB available gives a Value of 1.5 GiB. On
            // Android it comes from StatFs on the external storage or data directory.
            if (Application.platform == RuntimePlatform.Android)
            {
                AndroidJavaClass environment = new AndroidJavaClass("android.os.Environment");
                AndroidJavaObject externalStorageDirectory = environment.CallStatic<AndroidJavaObject>(allowExternalStorage ? "getExternalStorageDirectory" : "getDataDirectory");
                String productPath = externalStorageDirectory.Call<String>("getAbsolutePath");
                AndroidJavaObject statFs = new AndroidJavaObject("android.os.StatFs", productPath);

                long availableBlocks = statFs.Call<long>("getAvailableBlocksLong");
                long blockSize = statFs.Call<long>("getBlockSizeLong");
                long availableStorage = availableBlocks * blockSize;

                return new KeyValuePair<long, long>(availableStorage, availableStorage - NegateFreeSpace);
            }
            else
            {
                // Other platforms are not measured and report a fixed 100 GiB, so the check in
                // BundleDownloader.Start only fails there above 99.5 GiB of content.
                long moreThanNeeded = 100L * 1024L * 1024L * 1024L;
                return new KeyValuePair<long, long>(moreThanNeeded, moreThanNeeded - NegateFreeSpace);
            }
        }

        #endregion

        #region Private Members

        #endregion
    } // public class BundleFileUtil

} // namespace AssetBundles
