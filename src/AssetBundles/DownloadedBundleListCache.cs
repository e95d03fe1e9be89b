/*
 * Saves, loads and rebuilds the list of downloaded bundles, stored as encrypted JSON in the bundle
 * directory. Save writes only entries marked downloaded. Load reads them back and keeps only
 * bundles whose file still exists with the recorded size. CollectDownloadedBundleInfos rebuilds
 * the list by scanning the disk for hash sidecar files, as a coroutine that walks subdirectories.
 * When Save or Load fails, the cache file is deleted and false is returned.
 */
using System;
using System.IO;
using UnityEngine;
using System.Collections.Generic;
using System.Collections;
using JsonFx.Json;

namespace AssetBundles {
public class DownloadedBundleListCache {
	private const string _logTag = "[DownloadedBundleListCache]";

	public static string GetPath() {
		return BundleFileUtil.GetRealBundleDir() + "bundlelistcache.jx";
	}
	public static bool Exists() {
		return File.Exists(GetPath());
	}
	public static void Delete() {
		BundleFileUtil.SafeDeleteFile(GetPath());
	}
	/// <summary>
	/// url and the downloaded flag are not written; Load restores every entry with an empty url and
	/// downloaded set to true.
	/// </summary>
	public static bool Save(Dictionary<string, RemoteBundleInfo> storedList, string cryptoKey128) {
		try {
			//存储列表
			var map = new Dictionary<string, object>(); 
			var list = new List<Dictionary<string, object>>();
			foreach (var pair in storedList) {
				var bundleName = pair.Key;
				var bundleInfo = pair.Value;
				if (!bundleInfo.downloaded) {
					continue;
				}
				var storedInfo = new Dictionary<string, object>();
				storedInfo["bundleName"] = bundleInfo.bundleName;
				storedInfo["originalSize"] = bundleInfo.originalSize;
				storedInfo["compressedSize"] = bundleInfo.compressedSize;
				storedInfo["af_hash"] = bundleInfo.af_hash;
				storedInfo["tt_hash"] = bundleInfo.tt_hash;
				storedInfo["md_hash"] = bundleInfo.md_hash;
				list.Add(storedInfo);
			}
			map["list"] = list;
			var listData = JsonWriter.Serialize(map);
			//存文件
			var cryptedListData = BasicCrypto.Encrypt(cryptoKey128, listData);
			File.WriteAllText(GetPath(), cryptedListData);
			Debug.LogFormat("{0} Saved: {1}", _logTag, list.Count);
			return true;
		} catch (Exception ex) {
			// Deleting on failure means a later Load finds no file rather than a partly written
			// one.
			Debug.LogWarning(ex.ToString());
			Delete();
			return false;
		}
	}
	/// <summary>
	/// Returns true even when entries are skipped. If an exception occurs, storedList keeps
	/// whatever was added before it.
	/// </summary>
	public static bool Load(Dictionary<string, RemoteBundleInfo> storedList, string cryptoKey128) {
		try {
			storedList.Clear();
			var cryptedListData = File.ReadAllText(GetPath());
			var listData = BasicCrypto.Decrypt(cryptoKey128, cryptedListData);	
			var data = JsonReader.Deserialize(listData) as Dictionary<string, object>;
			var list = data["list"] as IList;
			//检测bundle文件是否OK
			storedList.Clear();
			var count = list.Count;
			var recountCount = 0;
			for (var i = 0; i < count; i++) {
				var info = list[i] as Dictionary<string, object>;
				var bundleName = info["bundleName"] as string;
				var originalSize = Convert.ToInt32(info["originalSize"]);
				var compressedSize = Convert.ToInt32(info["compressedSize"]);
				var bundlePath = BundleFileUtil.GetRealBundlePath(bundleName);
				// Passing -1 as the default makes a missing file distinguishable from an empty
				// one.
				var bundleFileSize = BundleFileUtil.GetFileLength(bundlePath, -1); // -1 表示已经被删除
				if (bundleFileSize < 0) {
					Debug.LogErrorFormat("{0} Bundle file not found: {1}", _logTag, bundleName);
					continue;
				}
				// The file on disk is compared with originalSize, not compressedSize.
				if (bundleFileSize != originalSize) {
					Debug.LogErrorFormat("{0} Bundle size does not match: {1}: {2}/{3}", _logTag, bundleName, bundleFileSize, originalSize);
					continue;
				}
				var af_hash = info["af_hash"] as string;
				var tt_hash = info["tt_hash"] as string;
				var md_hash = info["md_hash"] as string;
				var bundleInfo = new RemoteBundleInfo {
					bundleName = bundleName,
					originalSize = originalSize,
					compressedSize = compressedSize,
					url = string.Empty,
					af_hash = af_hash,
					tt_hash = tt_hash,
					md_hash = md_hash,
					downloaded = true
				};
				storedList[bundleName] = bundleInfo;
				recountCount += 1;
			}
			// Logs kept/total, for example 8/10 when two bundles were missing or resized.
			Debug.LogFormat("{0} Loaded: {1}/{2}", _logTag, recountCount, list.Count);
			return true;
		} catch (Exception ex) {
			Debug.LogWarning(ex.ToString());
			Delete();
			return false;
		}
	}

	/// <summary>
	/// Adds an entry for every hash sidecar whose bundle file exists in dir, yields once, then
	/// yields a nested enumerator for each subdirectory. Because Add is used, a name that is
	/// already present throws and ends the walk.
	/// </summary>
	public static IEnumerator CollectDownloadedBundleInfos(
		Dictionary<string, RemoteBundleInfo> storedList, 
		string cryptoKey128, 
		string baseDir, 
		string dir, 
		float progress1, 
		float progress2
	) {
		// Separators are normalized so that cutting off baseDir by length works; baseDir must be a
		// prefix of every scanned path.
		baseDir = baseDir.Replace('\\', '/');
		dir = dir.Replace('\\', '/');
		var subDirs = Directory.GetDirectories(dir);
		var numDirJobs = 1 + subDirs.Length;
		//收集当前目录里面的文件(考虑到速度完成时间特别长，每个文件扫描都要延迟几个毫秒，因此不能改为协程)
		{
			var nameBeginPos = baseDir.Length;
			var hashPaths = Directory.GetFiles(dir, "*" + BundleFileUtil.hashSuffix); // SLOW: 670k/705k is *.bundle, 35k/705k is *.bundle.hash
			for (var k = 0; k < hashPaths.Length; k++) {
				var hashPath = hashPaths[k].Replace('\\', '/');
				var path = hashPath.Substring(0, hashPath.Length - BundleFileUtil.hashSuffix.Length);
				//只有bundle文件存在,而且bundle.hash文件也存在
				if (File.Exists(path)) {
					//读出要收录进MD5
					string[] hashValues;
					try {
						var cryptedInfo = File.ReadAllText(hashPath);
						// The decrypted sidecar is split on '|'. Fewer than two fields, or any
						// read or decrypt failure, gives "-" for all three hashes.
						hashValues = BasicCrypto.Decrypt(cryptoKey128, cryptedInfo).Split('|');
						if (hashValues.Length < 2) {
							throw new Exception();
						}
					} catch (Exception) {
						hashValues = new []{"-", "-", "-"};
					}
					var af_hash = hashValues[0];
					var tt_hash = hashValues[1];
					var md_hash = hashValues.Length > 2 ? hashValues[2] : "-"; // compatible with old versions
					//处理出bundle名和原始大小并且收录
					var newName = path.Substring(nameBeginPos, path.Length-nameBeginPos);
					// originalSize comes from the file on disk; compressedSize is unknown and left
					// at 0.
					var newSize = BundleFileUtil.GetFileLength(path);
					var bundleInfo = new RemoteBundleInfo {
						bundleName = newName,
						originalSize = newSize,
						compressedSize = 0, // Unknow
						url = string.Empty,	// Unknow
						af_hash = af_hash,
						tt_hash = tt_hash,
						md_hash = md_hash,
						downloaded = true
					};
					storedList.Add(newName, bundleInfo);
				} // if (File.Exists(path))
			} // for
			yield return null;
		}
		//扫描子目录，递归去收集文件
		for (var i = 0; i < subDirs.Length; i++) {
			// Splits the progress range into 1 + subDirs.Length parts, the first part belonging to
			// this directory's own files. For example, 0–1 with three subdirectories gives the
			// first subdirectory 0.25–0.5.
			var _progress1 = progress1 + (progress2 - progress1) * (1 + i) / numDirJobs;
			var _progress2 = progress1 + (progress2 - progress1) * (1 + i + 1) / numDirJobs;
			yield return CollectDownloadedBundleInfos(storedList, cryptoKey128, baseDir, subDirs[i], _progress1, _progress2);
		}
	}
}
}
