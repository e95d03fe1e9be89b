/*
 * Holds the download settings and builds the config file URL from them. Fix must run before
 * GetConfigUrl so the path parts are normalized.
 */
using System;
using UnityEngine;

namespace BundleConfig
{
	public class Settings
	{
		public bool downloadOverLanOnly;
		public bool useCrypto;
		public string baseUrl;
		public string platform;
		public string version;
		public string position;
		public string language;

		public void Fix()
		{
			// An empty platform falls back to the runtime platform name.
			platform = string.IsNullOrEmpty( platform ) ? BundleManagerUtility.GetPlatformName().ToLower() : platform.ToLower();
			// For example, version "1.2.3" becomes "123", which gives config_123.jx.
			version = version.Replace( ".", string.Empty ).ToLower();
			position = position.ToLower();
			language = language.ToLower();
		}
	}

	public class ConfigUtil
	{
		public static string GetConfigUrl( Settings settings )
		{
			return string.Format(
				"{0}/{1}/config/config_{2}{3}",
				settings.baseUrl,
				settings.platform,
				settings.version,
				".jx" );
		}
	}
}
