/*
 * Collects the result of an asynchronous control channel request through a callback so that a
 * caller can read it later. CreateRequest hands out CollectResult, which stores a copy of the
 * result under a lock and signals an auto-reset event. GetResult returns the stored result once
 * and clears it, rethrowing any stored exception.
 */
using System;
using System.Threading;
using Shared.Client.Logic.Components.ControlChannel.Types;
using Shared.Extensions;
using Log = Shared.Debug.Log;

namespace Shared.Client.Logic.Components.ControlChannel;

public class ControlChannelRequestHandler : IControlChannelRequestHandler
{
    private readonly string _debugName;
    private AsyncRequestResult<bool>? _result;
    private readonly object _requestLock;
    private readonly AutoResetEvent _waitForResult;

    public ControlChannelRequestHandler(string debugName)
    {
        _debugName = debugName;
        _requestLock = new object();
        _waitForResult = new AutoResetEvent(false);
    }

    public Action<AsyncRequestResult<bool>, string> CreateRequest()
    {
        return CollectResult;
    }

    private void CollectResult(AsyncRequestResult<bool> requestResult, string requesterName)
    {
        lock (_requestLock)
        {
            Log.Trace(Log.CreateCallerLog(_debugName,
                $"Collected result for '{requesterName}' with result '{requestResult.Result}' and exception '{requestResult.Exception}'."));

            if (requestResult.Result == false)
            {
                Log.Debug(Log.CreateCallerLog(_debugName,
                    $"Request for '{requesterName}' failed with exception '{requestResult.Exception}'."));
            }

            // A later callback overwrites a result that GetResult has not yet read.
            _result = new AsyncRequestResult<bool>(requestResult.Result, requestResult.Exception);
            _waitForResult.Set();
        }
    }

    /// <summary>
    /// Gets and clears result
    /// </summary>
    public bool GetResult()
    {
        lock (_requestLock)
        {
            var result = _result;
            _result = null;

            // The stored exception is rethrown after the slot has been cleared, so a second call
            // returns false instead of throwing again.
            if (result?.Exception != null) throw result.Exception;

            // When no result has been collected, false is returned.
            return result?.Result ?? false;
        }
    }

    public bool ResultCollected()
    {
        lock (_requestLock)
        {
            return _result != null;
        }
    }
}
