/*
 * Lets any thread queue actions that Update then runs on the main thread, once per frame. The
 * singleton is created lazily, and Init records the current thread as the main thread, so Instance
 * must first be touched from the main thread.
 */
using UnityEngine;
using System;
using System.Threading;
using System.Collections.Generic;

// Execute code in main thread through co-operation
public class MainThreadUtil : MonoBehaviour {
	private static MainThreadUtil _instance;
	private static bool _isApplicationQuit;
	private Thread _mainThread;
	private List<Action> _mainThreadWorks;

	/// <summary>
	/// After the application quits, no new instance is created; the existing one, or null, is
	/// returned.
	/// </summary>
	public static MainThreadUtil Instance {
		get {
			if (_instance == null && !_isApplicationQuit) {
				_instance = new GameObject("~MainThreadUtil").AddComponent<MainThreadUtil>();
				_instance.Init();
			}
			return _instance;
		}
	}
	private void Awake() {
		DontDestroyOnLoad(gameObject);
	}
	void OnApplicationQuit() {
		_isApplicationQuit = true;
	}
	public Thread MainThread {
		get { return _mainThread; }
	}
	public bool InMainThread {
		get { return Thread.CurrentThread == MainThread; }
	}
	public bool IsMainThread(Thread thread) {
		return thread == MainThread;
	}
	/// <summary>
	/// Safe to call from any thread; the work runs in a later Update.
	/// </summary>
	public void Queue(Action work) {
		lock (_mainThreadWorks) {
			_mainThreadWorks.Add(work);
		}
	}
	private void Init() {
		_mainThread = Thread.CurrentThread;
		_mainThreadWorks = new List<Action>();
	}
	/// <summary>
	/// The queue is copied and cleared under the lock, and the work runs outside it, so an action
	/// can Queue more work without deadlocking; that new work runs on the next frame.
	/// </summary>
	private void Update() {
		if (!Application.isPlaying) {
			return;
		}
		var works = default(List<Action>);
		lock (_mainThreadWorks) {
			if (_mainThreadWorks.Count > 0) {
				works = new List<Action>(_mainThreadWorks.Count);
				for (var i = 0; i < _mainThreadWorks.Count; i++) {
					works.Add(_mainThreadWorks[i]);
				}
				_mainThreadWorks.Clear();
			}
		}
		if (works != null) {
			for (var i = 0; i < works.Count; i++) {
				// A failing item is logged, and the rest of the batch still runs.
				try {
					works[i]();
				} catch (Exception e) {
					Debug.LogException(e);
				}
			}
		}
	}
}
