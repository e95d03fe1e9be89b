/*
 * Holds the one-time outcome of an asynchronous operation owned by a caller of type T: success or
 * failure, an optional exception, and a completion callback that receives the caller. OnSuccess
 * and OnError both go through SetResult. SetResult applies the result at once on the main thread,
 * or queues it there through MainThreadUtil when called from another thread. Only the first result
 * counts; later reports are logged and dropped until Reset clears the state.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace AssetBundles
{
    public class ResultInfo<T>
    {
        private T _caller;
        private string _logTag;

        private bool _finished;
        private bool _success;
        private Exception _exception;

        /// <summary>
        /// Both log switches are read once, when the instance is constructed, so changing
        /// BundleManager.SuppressLogs later does not affect an existing result.
        /// </summary>
        private bool _logV = !BundleManager.SuppressLogs;
        private bool _logI = !BundleManager.SuppressLogs;

        public ResultInfo(T caller, string logTag)
        {
            _caller = caller;
            _logTag = logTag;
        }

        public bool Finished
        {
            get { return _finished; }
        }

        public bool Success
        {
            get { return _success; }
        }

        public Exception Exception
        {
            get { return _exception; }
        }

        /// <summary>
        /// Clears the outcome so the same instance can report a new result; without it, a second
        /// OnSuccess or OnError is ignored.
        /// </summary>
        public void Reset()
        {
            _finished = false;
            _success = false;
            _exception = null;
        }

        public void OnSuccess(Action<T> callback)
        {
            SetResult(true, callback, null);
        }

        public void OnError(Action<T> callback, Exception exception = null)
        {
            SetResult(false, callback, exception);
        }

        private void SetResult(bool success, Action<T> callback, Exception exception)
        {
            if (MainThreadUtil.Instance.InMainThread)
            {
                _SetResult(success, callback, exception);
            }
            else
            {
                MainThreadUtil.Instance.Queue(() =>
                {
                    _SetResult(success, callback, exception);
                });
            }
        }

        private void _SetResult(bool success, Action<T> callback, Exception exception)
        {
            // A result is final: a second report, for example OnError after OnSuccess, only logs a
            // warning and neither changes the flags nor calls its callback.
            if (_finished)
            {
                if (_logI) Debug.LogWarningFormat("{0} Already finished", _logTag);
                return;
            }

            // The flags are set before the callback runs, so a callback that reads Finished,
            // Success or Exception through the caller sees the new values.
            _finished = true;
            _success = success;
            _exception = exception;

            if (_success)
            {
                if (_logV) Debug.LogFormat("{0} Finished with {1}", _logTag, "success");
            }
            else
            {
                if (_logI) Debug.LogFormat("{0} Finished with {1}", _logTag, "error");
            }

            if (_exception != null)
            {
                if (_logI) Debug.LogException(_exception);
            }

            if (callback != null)
            {
                // Exceptions thrown by the callback are logged and not rethrown.
                try
                {
                    callback(_caller);
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }
            }
        }
    }
}
