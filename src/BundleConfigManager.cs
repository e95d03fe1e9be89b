/*
 * A singleton MonoBehaviour downloads the bundle config file, decrypts it if needed, parses the
 * JSON and resolves it into a Config. Instance creates a persistent GameObject on first access
 * during play and runs Init. StartManager then starts a DownloadWorker whose completion handler
 * reads and deletes the temp file and reports back through the stored callback. Every outcome,
 * success or exception, ends in InvokeCallbackSafe, which delivers the callback once and clears
 * it.
 */
using AssetBundles;
using BundleConfig;
using JsonFx.Json;
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using UnityEngine;

public class BundleConfigManager : MonoBehaviour
{
	static BundleConfigManager _instance;
	BundleConfig.Settings _settings;
	BundleConfig.Config _config;
	Action<BundleConfigManager, Exception> _callback;

	public static BundleConfigManager Instance
	{
		get
		{
			// Outside play mode no object is created and null is returned.
			if( _instance == null && Application.isPlaying )
			{
				_instance = new GameObject( "~BundleConfigManager" ).AddComponent<BundleConfigManager>();
				_instance.Init();
			}

			return _instance;
		}
	}

	private void Awake()
	{
		DontDestroyOnLoad( gameObject );
	}

	public static void DestroyExplicit()
	{
		if( _instance )
		{
			Destroy( _instance.gameObject );
			_instance = null;
		}
	}

	public BundleConfig.Settings Settings { get { return _settings; } }
	public BundleConfig.Config Config { get { return _config; } }

	void Init()
	{
		MainThreadUtil.Instance.IsMainThread(Thread.CurrentThread);
		BundleFileUtil.SetNoBackupFlagOnDirectory( Application.persistentDataPath + "/Update" );
		BundleFileUtil.SetNoBackupFlagOnDirectory( BundleFileUtil.GetRealBundleDir() );
		BundleFileUtil.SetNoBackupFlagOnDirectory( BundleFileUtil.GetTempBundleDir() );
	}

	bool CheckInternet()
	{
		// Before StartManager sets the settings, carrier data is refused.
		bool downloadOverLanOnly = _settings == null ? true : _settings.downloadOverLanOnly;

		switch( InternetReachabilityThreadSafeChecker.InternetReachability )
		{
		case NetworkReachability.ReachableViaLocalAreaNetwork: return true;
		case NetworkReachability.ReachableViaCarrierDataNetwork: return downloadOverLanOnly ? false : true;
		case NetworkReachability.NotReachable: return false;
		// Reachability values not listed above are treated as online.
		default: return true;
		}
	}

	public void InvokeCallbackSafe( Exception exception )
	{
		if( _callback == null )
			return;

		// Cleared before the call, so a callback that calls StartManager again keeps the new one.
		var callback = _callback;
		_callback = null;

		try
		{
			callback.Invoke( this, exception );
		}
		catch( Exception e )
		{
			// An exception from the callback is logged here instead of being passed to the
			// download code.
			Debug.LogException( e );
		}
	}

	public void StartManager( BundleConfig.Settings settings, Action<BundleConfigManager, Exception> callback )
	{
		// The callback is stored first, so a failure in Fix or in building the URL still reaches
		// the caller.
		_callback = callback;

		try
		{
			_settings = settings;
			// Fix changes the caller's Settings object, which is also the one kept in _settings.
			settings.Fix();

			string serverConfigUrl = ConfigUtil.GetConfigUrl( settings );
			string tempPath = BundleFileUtil.GetTempBundleDir() + "config.x";

			var worker = new DownloadWorker(
				"config", serverConfigUrl, tempPath, 0, false, CheckInternet );
			worker.Start( ( x ) =>
			{
				if( !x.Result.Success )
				{
					InvokeCallbackSafe( x.Result.Exception );
					return;
				}

				try
				{
					string jsonText;
					var bytes = System.IO.File.ReadAllBytes( tempPath );
					// The file is deleted right after reading, so a later decode or parse failure
					// does not leave it behind.
					BundleFileUtil.SafeDeleteFile( tempPath );

					if( settings.useCrypto )
					{
						byte[] decodedData = WebCacheUtil.SimpleDecyrpt( bytes );
						jsonText = Encoding.UTF8.GetString( decodedData );
					}
					else
					{
						jsonText = Encoding.UTF8.GetString( bytes );
					}

					Dictionary<string, object> configRoot = JsonReader.Deserialize<Dictionary<string, object>>( jsonText );

					// _config is replaced only on success. On failure it keeps its previous value.
					_config = Resolver.Resolve( configRoot );
					InvokeCallbackSafe( null );
				}
				catch( Exception e )
				{
					Debug.LogException( e );
					InvokeCallbackSafe( e );
				}
			}, null );
		}
		catch( Exception e )
		{
			Debug.LogException( e );
			InvokeCallbackSafe( e );
		}
	}
}
