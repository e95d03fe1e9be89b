/*
 * Wraps an asset load in a CustomYieldInstruction so a coroutine can yield on it until the load
 * finishes. A tracker comes from an AssetBundleRequest, an AsyncOperation, an already-loaded
 * asset, or a callback that finishes it through OnCallback. isDone polls the source, caches
 * completion, copies the loaded assets from a request, and unlocks the bundle in BundleManager
 * once it is done.
 */
using UnityEngine;
using System;

public class LoadAssetTracker : CustomYieldInstruction {
	public enum Source {
		Request, Operation, Asset, Callback
	}
	private Source _source;
	private object _unlockMeta;
	private string _bundleName;
	private AssetBundleRequest _request;
	private AsyncOperation _operation;
	private bool _done;
	private UnityEngine.Object _asset;
	private UnityEngine.Object[] _allAssets;

	/// <summary>
	/// The Request, Operation and Asset factories return null for null input, so callers must check
	/// before yielding.
	/// </summary>
	public static LoadAssetTracker FromRequest(object unlockMeta, string bundleName, AssetBundleRequest request) {
		if (request == null) {
			return null;
		}
		var tracker = new LoadAssetTracker { 
			_source = Source.Request,
			_unlockMeta = unlockMeta,
			_bundleName = bundleName, 
			_request = request
		};
		return tracker;
	}
	public static LoadAssetTracker FromOperation(object unlockMeta, string bundleName, AsyncOperation operation) {
		if (operation == null) {
			return null;
		}
		var tracker = new LoadAssetTracker { 
			_source = Source.Operation,
			_unlockMeta = unlockMeta,
			_bundleName = bundleName,
			_operation = operation
		};
		return tracker;
	}
	public static LoadAssetTracker FromAsset(UnityEngine.Object asset) {
		if (asset == null) {
			return null;
		}
		var tracker = new LoadAssetTracker { 
			_source = Source.Asset,
			_asset = asset,
			_done = true
		};
		return tracker;
	}
	/// <summary>
	/// A Callback tracker keeps waiting until OnCallback is called.
	/// </summary>
	public static LoadAssetTracker FromCallback() {
		var tracker = new LoadAssetTracker { 
			_source = Source.Callback
		};
		return tracker;
	}
	public void OnCallback(UnityEngine.Object asset) {
		_done = true;
		_asset = asset;
	}
	public UnityEngine.Object Asset {
		get { return _asset; }
	}
	public UnityEngine.Object[] AllAssets {
		get { return _allAssets; }
	}
	/// <summary>
	/// Once _done is true, later calls return early, so the Unlock happens only on the first call
	/// that sees completion. Asset and Callback trackers have no bundle name and never unlock.
	/// </summary>
	public bool isDone {
		get {
			if (_done) {
				return _done;
			}
			switch (_source) {
			case Source.Request:
				_done = _request.isDone;
				if (_done) {
					_asset = _request.asset;
					_allAssets = _request.allAssets;
				}
				break;
			case Source.Operation:
				// An Operation tracker never fills Asset or AllAssets.
				_done = _operation.isDone;
				break;
			case Source.Asset:
				// Always done
				break;
			case Source.Callback:
				// Controlled by self
				break;
			}
			if (_done && !string.IsNullOrEmpty(_bundleName)) {
				BundleManager.Instance.Unlock(_bundleName, _unlockMeta);
			}
			return _done;
		}
	}
	/// <summary>
	/// Unity polls keepWaiting every frame while a coroutine yields on this tracker.
	/// </summary>
	public override bool keepWaiting {
		get { return !isDone; }
	}

	public AssetBundleRequest AssetBundleRequest {
		get { return _request; }
	}
	public AsyncOperation AsyncOperation {
		get { return _operation; }
	}
}
