// Stand-in for the game's build step on the server side (not part of the scripts): packs bundle files
// into a revision folder as <name>.zip2 and writes list.json.zip2, in LZ4Util's or LzmaUtil's format.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace PatchServerStandIn {
	public static class PatchPacker {
		/// <summary>Writes a bundle: a zip archive whose entries (path -> text) are its assets.</summary>
		public static void MakeBundle(string path, IDictionary<string, string> assets) {
			var dir = Path.GetDirectoryName(Path.GetFullPath(path));
			Directory.CreateDirectory(dir);
			using (var file = File.Create(path))
			using (var zip = new ZipArchive(file, ZipArchiveMode.Create)) {
				foreach (var pair in assets) {
					var entry = zip.CreateEntry(pair.Key);
					entry.LastWriteTime = new DateTimeOffset(2000, 1, 1, 0, 0, 0, TimeSpan.Zero); // same assets, same bytes
					using (var writer = new StreamWriter(entry.Open(), new UTF8Encoding(false))) {
						writer.Write(pair.Value);
					}
				}
			}
		}

		/// <summary>
		/// Packs every file under bundleDir into revisionDir, except those refs names (bundle name ->
		/// revision folder beside revisionDir that already holds its .zip2), and writes list.json.zip2.
		/// </summary>
		public static List<Dictionary<string, object>> Pack(string bundleDir, string revisionDir, bool lzma, IDictionary<string, string> refs = null) {
			var repoDir = Path.GetDirectoryName(Path.GetFullPath(revisionDir).TrimEnd('/', '\\'));
			var files = Directory.GetFiles(bundleDir, "*", SearchOption.AllDirectories);
			Array.Sort(files, StringComparer.Ordinal);
			var entries = new List<Dictionary<string, object>>();
			foreach (var file in files) {
				var name = Path.GetRelativePath(bundleDir, file).Replace('\\', '/');
				var bytes = File.ReadAllBytes(file);
				var sha1 = Convert.ToHexStringLower(SHA1.HashData(bytes));
				var entry = new Dictionary<string, object> {
					["name"] = name,
					["af_hash"] = sha1.Substring(0, 20),
					["tt_hash"] = sha1.Substring(20),
					["md_hash"] = Convert.ToHexStringLower(MD5.HashData(bytes)),
					["size"] = bytes.Length,
				};
				string refRevision;
				if (refs != null && refs.TryGetValue(name, out refRevision)) {
					entry["downSize"] = (int)new FileInfo(Path.Combine(repoDir, refRevision, name + ".zip2")).Length;
					entry["ref"] = refRevision;
				} else {
					var packed = Compress(bytes, lzma);
					var target = Path.Combine(revisionDir, name + ".zip2");
					Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(target)));
					File.WriteAllBytes(target, packed);
					entry["downSize"] = packed.Length;
				}
				entries.Add(entry);
			}
			var json = JsonSerializer.Serialize(new Dictionary<string, object> { ["bundles"] = entries });
			Directory.CreateDirectory(revisionDir);
			File.WriteAllBytes(Path.Combine(revisionDir, "list.json.zip2"), Compress(Encoding.UTF8.GetBytes(json), lzma));
			return entries;
		}

		private static byte[] Compress(byte[] bytes, bool lzma) {
			return lzma ? LzmaUtil.Do(bytes, true, 0) : LZ4Util.Do(bytes, true);
		}
	}
}
