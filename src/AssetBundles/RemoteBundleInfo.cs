/*
 * Plain data record for one bundle, filled by the cache load and disk scan code.
 */
namespace AssetBundles {
public class RemoteBundleInfo {
	public string bundleName;
	public int originalSize;
	public int compressedSize;
	public string url;
	public string af_hash;
	public string tt_hash;
	public string md_hash;
	public bool downloaded;
}
}
