/*
 * Defines the on-disk layout and bookkeeping of the web cache: a directory under the temporary
 * cache path, JSON meta files beside each data file, and checks that decide whether a cached file
 * can be reused. IsCacheHealthy gives a quick local check within a resync window. GetCacheStatus
 * compares freshly received response headers, and the file's size and MD5, against the stored
 * meta. SimpleDecyrpt unpacks a payload that carries a hex MD5 of its decrypted content.
 */
using System;
using System.IO;
using System.Text;
using System.Security.Cryptography;
using System.Collections.Generic;

using UnityEngine;
using JsonFx.Json;


namespace AssetBundles
{
    public class WebCacheUtil
    {
        public enum Status
        {
            None = 0,   // no local meta data.
            Play = 1,   // data is streaming, and it's not finished.
            Done = 2,   // data is streamed successfully.
            Dirty = -1, // local data is corrupted or the remote resource was modified.
        }

        // 5 minutes
        public const long metaResyncTerm = (long)1000 * 60 * 5;

        /// <summary>
        /// 128 MiB, that is 134,217,728 bytes: the total size that Init in WebCacheManager keeps
        /// before deleting older files.
        /// </summary>
        public const long maxCacheDirSize = 128 * 1024 * 1024;
        public const bool log = true;
        public const string metaSuffix = ".webmeta";
        public const string resumeSuffix = ".resume";
        /// <summary>
        /// False by default, so meta files are written and read as plain JSON; SaveMetaData and
        /// LoadMetaData must see the same setting, or loading fails and returns null.
        /// </summary>
        public static bool metaCrypt = false;

        // meta keys
        public const string keySyncTime = "__syncTime";
        public const string keyFileSize = "__fileSize";
        public const string keyFileHash = "__fileHash";
        public const string keyStatus = "__status";
        private static readonly string[] _concernTags = { "etag", "last-modified", "content-length", "content-type" }; // should be lower-case

        private static string _dir;
        /// <summary>
        /// Resolved once and cached in _dir; GetPath appends names directly to it.
        /// </summary>
        public static string GetDir()
        {
            if (_dir == null)
            {
                _dir = BundleFileUtil.GetSubDir(Application.temporaryCachePath, "crwebcache");
            }
            return _dir;
        }

        public static string GetPath(string fileName)
        {
            return GetDir() + fileName;
        }

        /// <summary>
        /// Header keys are compared with the concern list case-insensitively, so 'ETag' and 'etag'
        /// both count.
        /// </summary>
        public static bool IsConcernHeader(string headerKey)
        {
            for (int i = 0; i < _concernTags.Length; i++)
            {
                if (String.Equals(headerKey, _concernTags[i], StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }

        // ======= io =======

        public static void SaveMetaData(string path, Dictionary<string, object> meta)
        {
            // Meta is serialized to JSON with JsonFx and, when metaCrypt is set, encrypted with
            // the default key before it overwrites the file.
            string cryptoKey128 = BasicCrypto.GetDefaultKey();
            string textValue = JsonWriter.Serialize(meta);
            string exportValue = metaCrypt ? BasicCrypto.Encrypt(cryptoKey128, textValue) : textValue;
            System.IO.File.WriteAllText(path, exportValue);
        }

        /// <summary>
        /// Any read, decrypt or parse failure, or JSON that is not an object, yields null after
        /// logging; callers in this code treat null as a corrupted meta file.
        /// </summary>
        public static Dictionary<string, object> LoadMetaData(string path)
        {
            try
            {
                string cryptoKey128 = BasicCrypto.GetDefaultKey();
                string textValue = System.IO.File.ReadAllText(path);
                string exportValue = metaCrypt ? BasicCrypto.Decrypt(cryptoKey128, textValue) : textValue;
                return JsonReader.Deserialize(exportValue) as Dictionary<string, object>;
            }
            catch (Exception e)
            {
                Debug.LogException(e);
                return null;
            }
        }

        /// <summary>
        /// Converts the stored value with Convert.ChangeType, since a parsed JSON value need not
        /// already have type T; a missing key gives defaultValue, and an unconvertible value
        /// throws.
        /// </summary>
        public static T GetValue<T>(Dictionary<string, object> map, string key, T defaultValue)
        {
            object o;
            if (map.TryGetValue(key, out o))
            {
                return (T)Convert.ChangeType(o, typeof(T));
            }
            return defaultValue;
        }

        /// <summary>
        /// Quick reuse check without the network: it requires status Done, a sync within
        /// metaResyncTerm of currentTick in either direction, a positive size, and a data file of
        /// exactly that size. With a sync at 1,000,000 ms, a currentTick of 1,200,000 passes and
        /// 1,400,000 fails, since 300,000 ms is the limit.
        /// </summary>
        public static bool IsCacheHealthy(string dataPath, string metaPath, long currentTick)
        {
            if (!File.Exists(metaPath))
            {
                return false;
            }

            Dictionary<string, object> meta = LoadMetaData(metaPath);
            if (meta == null)
            {
                return false;
            }

            long syncTime = GetValue(meta, keySyncTime, (long)0);
            int fileSize = GetValue(meta, keyFileSize, 0);
            int fileStatus = GetValue(meta, keyStatus, 0);

            return fileStatus == (int)Status.Done
                && Mathf.Abs(currentTick - syncTime) < metaResyncTerm
                && fileSize > 0
                && fileSize == BundleFileUtil.GetFileLength(dataPath);
        }

        //  meta: the meta what you got from web request
        public static Status GetCacheStatus(string dataPath, string metaPath, Dictionary<string, object> meta, int remotefileSize, out string dirtyMsg)
        {
            // Returns None without a meta file, Dirty when the meta is unreadable, the remote
            // headers changed or the local file does not match, and otherwise the stored status.
            dirtyMsg = null;

            if (!File.Exists(metaPath))
            {
                return Status.None;
            }

            Dictionary<string, object> localData = LoadMetaData(metaPath);
            if (localData == null)
            {
                dirtyMsg = "meta corrupted";
                return Status.Dirty;
            }

            // 1-1. verify remote status
            foreach (KeyValuePair<string, object> pair in meta)
            {
                // Only concern headers present in the new response are compared; one missing from
                // the stored meta, or stored with a different value, marks the cache Dirty, while
                // other headers are ignored.
                if (IsConcernHeader(pair.Key))
                {
                    object o;
                    if (!localData.TryGetValue(pair.Key, out o)
                        || !object.Equals(pair.Value, o)
                        )
                    {
                        dirtyMsg = "remote resource modified";
                        return Status.Dirty;
                    }
                }
            }

            // 1-2. verify temporary status
            int localFileSize = GetValue(localData, keyFileSize, 0);
            string localFileHash = GetValue(localData, keyFileHash, string.Empty);
            int localStatus = GetValue(localData, keyStatus, 0);

            // 2. return status
            if (localStatus == (int)Status.Done)
            {
                // Each nested test sets one bit and runs only if the previous one passed, so the
                // value shows where checking stopped: 7 means all passed, 1 means the remote size
                // matched but the file length did not, and 3 means only the MD5 differed. The
                // value is included in the dirty message.
                int testBits = 0;
                int numTestBits = 3;
                int resultBits = (1 << numTestBits) - 1;
                if (localFileSize == remotefileSize)
                {
                    testBits |= (1 << 0);
                    if (localFileSize == BundleFileUtil.GetFileLength(dataPath))
                    {
                        testBits |= (1 << 1);
                        if (localFileHash == BundleFileUtil.GetMD5Hash(dataPath))
                        {
                            testBits |= (1 << 2);
                        }
                    }
                }
                if (testBits == resultBits)
                {
                    return Status.Done;
                }
                else
                {
                    dirtyMsg = string.Format("local resource corrupted ({0})", testBits);
                    return Status.Dirty;
                }
            }
            else
            {
                // Any other stored status, such as Play for an unfinished stream, is returned as
                // stored without checking the file.
                return (Status)localStatus;
            }
        }


        // decrypt with simple algorithm
        private static byte[] _magBytes;

        /// <summary>
        /// Expects a prefix the length of _magBytes, then 32 bytes of hex MD5 text, then encrypted
        /// content; the prefix is skipped by length. Returns the decrypted content only when its
        /// hex MD5 equals the stored 32 characters, and null otherwise. Input shorter than the
        /// prefix plus 32 bytes makes contentLength negative, and the array allocation throws.
        /// </summary>
        public static byte[] SimpleDecyrpt(byte[] srcBytes)
        {
            if(_magBytes == null)
            {
                _magBytes = Encoding.UTF8.GetBytes("#xcrypt:");
            }

            byte[] magBytes = _magBytes;
            byte[] hashBytes = new byte[32];
            int contentLength = srcBytes.Length - magBytes.Length - hashBytes.Length;
            byte[] contentBytes = new byte[contentLength];

            Array.Copy(srcBytes, magBytes.Length, hashBytes, 0, hashBytes.Length);
            Array.Copy(srcBytes, magBytes.Length + hashBytes.Length, contentBytes, 0, contentLength);
            byte[] contentDecyrptedBytes = BasicCrypto.DecryptEx("<CONTENT_CRYPT_KEY_128>", contentBytes, 0, 0);

            string hashString;
            using (MD5 md5 = new MD5CryptoServiceProvider())
            {
                // The hash is taken over the decrypted bytes, so a wrong key and damaged content
                // both fail the comparison below.
                hashString = BasicCrypto.BytesToHexString(md5.ComputeHash(contentDecyrptedBytes));
            }
            if (hashString != Encoding.UTF8.GetString(hashBytes))
            {
                return null;
            }

            return contentDecyrptedBytes;
        }

    }
}
