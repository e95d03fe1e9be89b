using UnityEngine;

// Since Application.internetReachability is not thread-safe as we known,
// Call InternetReachability property from background threads will cause Unity damned crash(on iOS),
// So we use this class.

public class InternetReachabilityThreadSafeChecker {

	private static NetworkReachability _internetReachability = NetworkReachability.ReachableViaLocalAreaNetwork;
	/// <summary>
	/// Only the main thread refreshes the cached value. Other threads read the last one seen, which
	/// starts as LAN-reachable. Outside play mode the value reads as NotReachable.
	/// </summary>
	public static NetworkReachability InternetReachability {
		get {
			if (MainThreadUtil.Instance.InMainThread) {
				if (Application.isPlaying) {
					_internetReachability = Application.internetReachability;
				} else {
					_internetReachability = NetworkReachability.NotReachable;
				}
			}
			return _internetReachability;
		}
	}
}
