/*
 * Keeps collection requests in _collectionRequests, keyed by RequestKey and then by client, next
 * to an evaluation schedule per key and a load state per datatype. A background loop,
 * WatchCollectionRequests, runs a pass roughly once a second. Each pass evaluates every key of a
 * Loaded datatype whose next evaluation time has passed. It then reports, through
 * AllDatatypeRequestsExpired, datatypes whose keys all have no clients left.
 * RemoveRequestByIdAsync takes a request out under a per-datatype lock, stops its running
 * operation and reschedules the clients still on that key, while the lookup methods read the same
 * maps without taking locks.
 */
using System;
using System.Threading.Tasks;
using Torritix.TechHub.Common.PluginInterfaces.Instrumentation;
using Torritix.TechHub.Sdk.Common.PluginInterfaces;
using System.Collections.Generic;
using Torritix.TechHub.Sdk.Common.Identifiers;
using System.Collections.Concurrent;
using Torritix.TechHub.Common.Utilities.Helpers;
using Torritix.TechHub.Instrumentation.CollectionManager.Interfaces;
using Torritix.TechHub.Sdk.Common.Utilities.BaseClasses;
using Torritix.TechHub.Sdk.Common.Utilities.Helpers;
using Torritix.TechHub.Sdk.Metadata;
using System.Linq;
using System.Threading;
using Torritix.TechHub.Sdk.Common.Utilities.Extensions;
using Torritix.TechHub.Sdk.Common.Utilities.Logging;
using Torritix.TechHub.Common.Utilities.Extensions;
using System.Diagnostics;
using Torritix.TechHub.Sdk.Common.Utilities.Concurrency;
using Torritix.TechHub.Sdk.Exceptions;

namespace Torritix.TechHub.Instrumentation.CollectionManager
{
    /// <summary>
    /// This is the CollectionManager class, runs on the UA that has instrumentation plugins
    /// </summary>
    public sealed partial class CollectionManager : BaseMetadataAggregator<ICollector, Torritix.TechHub.Metadata.ICollectionDatatypeMetadata>,
        Torritix.Client.Framework.Interfaces.IAgentPlugin,
        Torritix.Client.Framework.Common.IFrameworkPlugin,
        Torritix.TechHub.Instrumentation.CollectionManager.Interfaces.ICollectionManager,
        IInitializationNotificationSupport,
        IDatatypeRestrictions,
        IMetadataAggregator<Torritix.TechHub.Metadata.ICollectionDatatypeMetadata>,
        IDatatypeStateManagement
    {
        // maintains a schedule for when collections should be evaluated - the implementation is private
        private sealed partial class Scheduler : DebugExProperty, IScheduler, IDisposable
        {
            public async Task RemoveRequestByIdAsync(CollectionRequestId requestId, CancellationToken cancellationToken)
            {
                // Scans every client map without a lock and takes the first request whose
                // RequestId matches; when none matches cr is null, and the try below turns that
                // into a DtpException.
                var cr = _collectionRequests.Keys.SelectMany(requestKey => _collectionRequests[requestKey].Values, (requestKey, request) => new { requestKey, request })
                    .Where(d => d.request.RequestId == requestId)
                    .Select(d => d.request)
                    .FirstOrDefault();

                // The finally stops the found request on every path past the search, including
                // when removal throws; when nothing was found cr is null and nothing is stopped.
                try
                {
                    // search for the requestId
                    if (cr == null)
                        throw new DtpException($"No request with id {requestId} in the scheduler");

                    var key = new RequestKey(cr);

                    // The lock is per datatype, so removals for different datatypes can run
                    // together. A key absent from the map is skipped quietly, but a present key
                    // whose client entry cannot be removed (null map or client already gone)
                    // throws.
                    using (await _collectionRequestsAccess.AcquireAsync(cr.DatatypeId, cancellationToken))
                    {
                        if (_collectionRequests.ContainsKey(key))
                        {
                            if (_collectionRequests[key]?.Remove(cr.ClientAppId) != true)
                            {
                                throw new DtpException($"Failed to remove request {requestId}");
                            }
                        }
                    }

                    // make sure the active collection is stopped. The collection cleanup logic will handle the rest
                    using (await _activeCollectionOperationsAccess.AcquireAsync(cr.DatatypeId, cancellationToken))
                    {
                        // Only the operation started for this very request is disposed; if the
                        // key's active operation belongs to another client's request, it keeps
                        // running.
                        if (_activeCollectionOperations.ContainsKey(key) && _activeCollectionOperations[key].Request.RequestId == requestId)
                        {
                            _activeCollectionOperations[key].Dispose();
                        }
                    }

                    // trigger updating the schedule for the requestkey (if we have any clients left)
                    if (_collectionRequests.TryGetValue(key, out var clientRequests))
                    {
                        // The key stays in the map even after its last client is removed, so this
                        // loop may run zero times; that empty client map is what
                        // WatchCollectionRequests later treats as expired.
                        if (clientRequests != null)
                        {
                            foreach (var r in clientRequests.Values)
                            {
                                _log.Verbose(key.DatatypeId, $"Updating evaluation schedule after removing request for {key.DatatypeId}");
                                await UpdateEvaluationSchedule(r, cancellationToken);
                            }
                        }
                        return;
                    }
                }
                finally
                {
                    cr?.Stop();
                }
            }

            /// <summary>
            /// Throws KeyNotFoundException rather than returning a default when no state was
            /// recorded for the datatype.
            /// </summary>
            public DatatypeState GetDatatypeState(DatatypeId datatypeId)
            {
                if (!_datatypeStates.TryGetValue(datatypeId, out var datatypeState))
                {
                    throw new KeyNotFoundException($"Current state for {DatatypeNameResolver.GetName(datatypeId)} not found. The datatype may not have been loaded initially.");
                }
                return datatypeState;
            }

            /// <summary>
            /// Filters keys by datatype and, unless itemId.IsAll, by exact item; with IsAll and the
            /// client present on several item keys, whichever matching key the enumeration reaches
            /// first wins. No match throws DtpException instead of returning null.
            /// </summary>
            public CollectionRequest GetClientRequest(ClientAppId clientAppId, DatatypeId datatypeId, ItemId itemId, CancellationToken cancellationToken)
            {
                if (datatypeId == null)
                {
                    throw new ArgumentException("datatypeId must be provided");
                }
                var request = _collectionRequests
                    .Where(kvp => kvp.Key.DatatypeId == datatypeId && (itemId.IsAll || Equals(kvp.Key.ItemId, itemId)))
                    .Select(kvp => kvp.Value)
                    .Where(kvp => kvp.ContainsKey(clientAppId))
                    .Select(kvp => kvp[clientAppId])
                    .FirstOrDefault();
                if (request == null)
                {
                    throw new DtpException($"There is no request for {datatypeId} by client {clientAppId}");
                }
                return request;
            }

            /// <summary>
            /// Yields at most one request per key, this client's, across every datatype and item;
            /// an unknown client gives an empty list, not an exception.
            /// </summary>
            public List<CollectionRequest> GetAllClientRequests(ClientAppId clientAppId, CancellationToken cancellationToken)
            {
                return _collectionRequests
                    .Select(kvp => kvp.Value)
                    .Where(kvp => kvp.ContainsKey(clientAppId))
                    .Select(kvp => kvp[clientAppId])
                    .ToList();
            }

            // background task to asynchronously update the scheduler queues. This includes starting CollectionOperations
            // when their start time is hit and allowing a certain degree of concurrency between them
            private async Task WatchCollectionRequests()
            {
                // metrics gathers per-pass timings for the periodic trace; sw times only the work
                // of a pass, since it is stopped before the delay.
                var metrics = new ExecutionMetrics();
                var sw = new Stopwatch();

                while (!_tokenSource.Token.IsCancellationRequested)
                {
                    try
                    {
                        sw.Restart();

                        // Add the already scheduled collections to the tasks queue
                        var now = DateTimeOffset.UtcNow;
                        // A key is due when its datatype is Loaded and the first entry of its
                        // schedule is set and not later than now; an empty schedule yields default
                        // and the key is skipped.
                        var requestKeys = _evaluationSchedule
                            .Where(kvp => _datatypeStates[kvp.Key.DatatypeId] == DatatypeState.Loaded)
                            .Select(kvp => new { kvp, requestKey = kvp.Key })
                            .Select(d => new { d, nextEvalTime = d.kvp.Value.FirstOrDefault() })
                            .Where(d => d.nextEvalTime != default && d.nextEvalTime <= now)
                            .Select(d => d.d.requestKey)
                            .ToList();

                        if (requestKeys.Any())
                        {
                            // Each due key is evaluated in parallel and each worker blocks on its
                            // EvaluateSchedule, so the pass goes on only after all due keys
                            // finish; a failure in any of them surfaces as an exception caught
                            // below and ends the pass early.
                            Parallel.ForEach(requestKeys, new ParallelOptions { CancellationToken = _tokenSource.Token }, (requestKey) =>
                            {
                                EvaluateSchedule(requestKey).Wait(_tokenSource.Token);
                            });
                        }

                        // A key counts as expired only when every key of its datatype has an empty
                        // client map. Each such key is listed, so a datatype with two empty item
                        // keys is reported twice in one pass.
                        var expiredKeys = _collectionRequests
                            .Where(kvp => _datatypeStates[kvp.Key.DatatypeId] == DatatypeState.Loaded)
                            .Select(kvp => new { kvp, requestKey = kvp.Key })
                            .Where(d => _collectionRequests
                                .Where(other => other.Key.DatatypeId == d.requestKey.DatatypeId)
                                .All(k => k.Value.Count == 0))
                            .Select(d => d.requestKey)
                            .ToList();

                        foreach (var requestKey in expiredKeys)
                        {
                            await AllDatatypeRequestsExpired(requestKey.DatatypeId);
                        }

                        sw.Stop();
                        var ms = (int)sw.ElapsedMilliseconds;
                        metrics.Register(ms);
                        // The timing trace is written every fiftieth pass, going by EvalCount.
                        if (metrics.EvalCount % 50 == 0)
                        {
                            _log.Trace($"Schedule evaluation time stats: MIN: {metrics.Min} ms, AVG: {metrics.Average} ms, MAX: {metrics.Max} ms");
                        }

                        // Keeps passes about one second apart while always pausing at least 500
                        // ms: a 200 ms pass waits 800 ms, and a 700 ms pass waits the 500 ms
                        // floor.
                        await Task.Delay(Math.Max(500, 1000 - ms), _tokenSource.Token);
                        sw.Reset();

                        // Subscribers hear of a pass only after its delay, and receive the due
                        // keys and expired keys found in that pass.
                        if (WatchLoopCompleted != null)
                        {
                            await WatchLoopCompleted.SafeInvokeAsync(this, new WatchLoopCompletedEventArgs(requestKeys, expiredKeys));
                        }
                    }
                    catch (TaskCanceledException)
                    {
                        // TaskCanceledException derives from OperationCanceledException, so both
                        // paths only log; the while condition then sees the cancelled token and
                        // the loop ends.
                        _log.Info("WatchCollectionRequests was cancelled");
                    }
                    catch (OperationCanceledException)
                    {
                        _log.Info("WatchCollectionRequests was cancelled");
                    }
                    catch (Exception ex)
                    {
                        // Any other error is logged and the loop begins its next pass; when the
                        // error is thrown before the delay, that next pass starts with no pause.
                        _log.Warning(ex, "WatchCollectionRequests generated an unexpected exception.");
                    }
                }
                // Set only after the loop has exited, so anything waiting on _cancellationEvent
                // knows no further pass will run.
                _cancellationEvent.Set();
            }
        }
    }
}
