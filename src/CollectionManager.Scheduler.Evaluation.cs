/*
 * Keeps four per-key tables for collection work: pending requests, evaluation times, the active
 * request and the running operation, each guarded by its own access object acquired per datatype
 * id. UpdateCollectionRequests and UpdateEvaluationSchedule record a request and its received and
 * expiry times. EvaluateSchedule later consumes due times, picks the shortest-interval unexpired
 * request, promotes it to active if it differs, and only then replaces the running operation. The
 * async removal methods lock by datatype, or by AnyDatatype when none is given, before dispatching
 * to overloads that match by client, datatype and item. Dispose cancels the shared token and tears
 * down operations and access objects.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Torritix.TechHub.Common.PluginInterfaces.Instrumentation;
using Torritix.TechHub.Common.Utilities.Extensions;
using Torritix.TechHub.Sdk.Common.Identifiers;
using Torritix.TechHub.Sdk.Common.Utilities.Concurrency;
using Torritix.TechHub.Sdk.Common.Utilities.Helpers;
using Torritix.TechHub.Sdk.Common.Utilities.Logging;
using Torritix.TechHub.Sdk.Exceptions;
using Torritix.TechHub.Sdk.Metadata;

namespace Torritix.TechHub.Instrumentation.CollectionManager
{
    public sealed partial class CollectionManager
    {
        /// <summary>
        ///     Handles scheduling collections.
        /// </summary>
        private sealed partial class Scheduler : DebugExProperty, IScheduler, IDisposable
        {
            /// <summary>
            /// Fixed id used only as the lock key when a removal names no datatype, so all such
            /// calls acquire the same key.
            /// </summary>
            internal static readonly DatatypeId AnyDatatype =
                new("{ffffffff-eeee-dddd-cccc-bbbbbbbbbbbb}");

            /// <summary>
            ///     Searches requests for and deletes candidate requests
            /// </summary>
            private async Task HandleRemoveCollectionRequests(
                ClientAppId clientAppId,
                DatatypeId datatypeId, ItemId itemId,
                CancellationToken cancellationToken)
            {
                // Chooses an overload by which ids are present: both client and datatype, no
                // client, or no datatype.
                using (await _collectionRequestsAccess.AcquireAsync(
                           datatypeId ?? AnyDatatype, cancellationToken))
                {
                    // Remove all collection requests for {datatypeId, clientAppId, itemId}
                    if (clientAppId != null && datatypeId != null)
                    {
                        // Use this variation for removing ALL requests of a given
                        // {datatypeId, clientAppId, itemId}
                        HandleRemoveCollectionRequests(clientAppId, datatypeId, itemId);

                        return;
                    }

                    // With no client, removal covers every client's requests for the datatype and
                    // item.
                    if (clientAppId == null)
                    {
                        // Use this method to remove all collection requests of a given datatype
                        HandleRemoveCollectionRequests(datatypeId, itemId);

                        return;
                    }

                    if (datatypeId == null)
                    {
                        HandleRemoveCollectionRequests(clientAppId, itemId);

                        return;
                    }

                    throw new InvalidOperationException(
                        "At least one of datatypeId or clientAppId must be specified");
                }
            }

            /// <summary>
            ///     Searches requests for and deletes candidate requests
            /// </summary>
            private async Task HandleRemoveActiveCollectionRequests(
                ClientAppId clientAppId,
                DatatypeId datatypeId, ItemId itemId,
                CancellationToken ct)
            {
                // Same dispatch as the request removal above, but under the active-requests access
                // object and aimed at the active-request overloads.
                using (await _activeCollectionRequestsAccess.AcquireAsync(datatypeId ?? AnyDatatype, ct))
                {
                    // Remove all collection requests for {datatypeId, clientAppId, itemId}
                    if (clientAppId != null && datatypeId != null)
                    {
                        // Use this variation for removing ALL requests of a given
                        // {datatypeId, clientAppId, itemId}
                        HandleRemoveActiveCollectionRequests(clientAppId, datatypeId,
                            itemId);

                        return;
                    }

                    if (clientAppId == null)
                    {
                        // Use this method to remove all collection requests of a given datatype
                        HandleRemoveActiveCollectionRequests(datatypeId, itemId);

                        return;
                    }

                    if (datatypeId == null)
                    {
                        HandleRemoveActiveCollectionRequests(clientAppId, itemId);
                    }
                }
            }

            /// <summary>
            ///     Searches requests for and deletes candidate requests
            /// </summary>
            private async Task HandleRemoveCollectionOperations(
                ClientAppId clientAppId,
                DatatypeId datatypeId, ItemId itemId,
                CancellationToken cancellationToken)
            {
                using (await
                       _activeCollectionOperationsAccess.AcquireAsync(datatypeId ?? AnyDatatype,
                           cancellationToken))
                {
                    // Client plus datatype removes that client's operations for the datatype and
                    // item; a client alone removes all of its operations; otherwise the exact
                    // datatype-and-item entry is removed.
                    if (clientAppId != null && datatypeId != null)
                    {
                        HandleRemoveCollectionOperations(clientAppId,
                            datatypeId, itemId);

                        return;
                    }

                    if (clientAppId != null)
                    {
                        HandleRemoveCollectionOperations(clientAppId);

                        return;
                    }

                    HandleRemoveCollectionOperations(datatypeId, itemId);
                }
            }

            /// <summary>
            ///     Updates the internal table that holds the requested collections.
            /// </summary>
            /// <param name="request">The CollectionRequest to add to / modify the table</param>
            /// <param name="cancellationToken"></param>
            private async Task UpdateCollectionRequests(CollectionRequest request,
                CancellationToken cancellationToken)
            {
                try
                {
                    // This key, built from the request, is the same one UpdateEvaluationSchedule
                    // and the active tables build for it.
                    var requestKey = new RequestKey(request);

                    using (await _collectionRequestsAccess.AcquireAsync(request.DatatypeId,
                               cancellationToken))
                    {
                        // The request receives a callback that ignores its first argument and
                        // looks up the requesting client ids for this request's datatype and the
                        // given item.
                        request.GetRequestingAppIds = (_, itemId) =>
                            HandleGetClientAppIdsByDatatypeId(request.DatatypeId, itemId);

                        // The add and update factories both delegate to UpdateCollectionRequests
                        // overloads taking the key and request, the update one also receiving the
                        // existing value.
                        _collectionRequests.AddOrUpdate(requestKey,
                            _ => UpdateCollectionRequests(requestKey, request),
                            (_, existing) => UpdateCollectionRequests(requestKey, request, existing));
                    }
                }
                catch (Exception e)
                {
                    // Logs and rethrows, so the caller still sees the failure.
                    _log.Error("Failed to write the collection request to the scheduler")
                        .Debug(e);

                    throw;
                }
            }

            /// <summary>
            ///     Updates the evaluation schedule of requests with the timestamps provided in the
            ///     request.  This will trigger read attempts each time a new point in
            ///     time arives.
            /// </summary>
            /// <param name="request">CollectionRequest to be added to schedule</param>
            private async Task UpdateEvaluationSchedule(CollectionRequest request,
                CancellationToken cancellationToken)
            {
                try
                {
                    var requestKey = new RequestKey(request);

                    using (await _evaluationScheduleAccess.AcquireAsync(request.DatatypeId,
                               cancellationToken))
                    {
                        // These flags record whether each time was newly added; they are set
                        // inside the factories and read after AddOrUpdate returns.
                        var addedStart = false;
                        var addedStop = false;

                        _evaluationSchedule.AddOrUpdate(requestKey, _ =>
                        {
                            // A first request for the key starts the set with both its times; when
                            // Received equals Expires the set holds one entry yet both flags are
                            // still true.
                            var dates = new SortedSet<DateTimeOffset>
                            {
                                request.Received,
                                request.Expires
                            };

                            addedStart = true;
                            addedStop = true;

                            return dates;
                        }, (_, sortedDateTimes) =>
                        {
                            // Add request.Received and request.Expires
                            // AddedStart and addedStop will be "true" if no dates exist
                            addedStart = sortedDateTimes.Add(request.Received);
                            // SortedSet.Add returns false for a time already present, so a
                            // repeated timestamp logs nothing for that side.
                            addedStop = sortedDateTimes.Add(request.Expires);

                            return sortedDateTimes;
                        });

                        if (addedStart)
                        {
                            _log.Verbose($"{nameof(UpdateEvaluationSchedule)}: " +
                                         $"Updated evaluation time table for {requestKey} upon receiving request {request.RequestId} " +
                                         $"Time received: {request.Received}.");
                        }

                        if (addedStop)
                        {
                            _log.Verbose($"{nameof(UpdateEvaluationSchedule)}: " +
                                         $"Updated evaluation time table for {requestKey} upon receiving request {request.RequestId} " +
                                         $"Time to expire: {request.Expires}.");
                        }
                    }
                }
                catch (Exception e)
                {
                    // Logs at error level and with detail for the datatype, then rethrows.
                    var message =
                        $"Failed to update the evaluation schedule for request {request.RequestId}";
                    _log.Error(request.DatatypeId, message)
                        .Debug(request.DatatypeId, e, message);
                    throw;
                }
            }

            /// <summary>
            ///     Runs through the active requests by datatype & determines whether to run a collection operation,
            ///     and looks over the schedule to determine whether immediate evaluation or wait is needed.
            /// </summary>
            /// <param name="requestKey">Needed to determine the datatype & item specific request to evaluate</param>
            private async Task EvaluateSchedule(RequestKey requestKey)
            {
                _log.Verbose(requestKey.DatatypeId,
                    $"{nameof(EvaluateSchedule)}: Evaluating schedule for datatype|itemId {requestKey}...");

                // Order matters: due times are consumed first (throwing if none are due), then the
                // best request is chosen, and the operation is rebuilt only if that request was
                // actually promoted.
                await ConsumeTimetableEntry(requestKey);

                var activeRequestCandidate = await GetActiveRequestCandidate(requestKey);

                var promoted = await PromoteIfNeedsPromotion(activeRequestCandidate);

                // When the state blocks promotion or the active request already matches, the
                // running operation is left as it is.
                if (!promoted)
                {
                    return;
                }

                await UpdateDatatypeCollectionOperation(activeRequestCandidate);
            }

            private async Task ConsumeTimetableEntry(RequestKey requestKey)
            {
                using (await _evaluationScheduleAccess.AcquireAsync(requestKey.DatatypeId,
                           _tokenSource.Token))
                {
                    // Removes every time at or before now. Example: with times 10:00 and 11:00 and
                    // now 10:05, 10:00 is removed and evaluation proceeds; at 10:30 nothing is
                    // removed and the exception is thrown. A missing key throws too.
                    if (!(_evaluationSchedule.TryGetValue(key: requestKey,
                              out var sortedDateTimes)
                          && sortedDateTimes.RemoveWhere(
                              date => date <= DateTimeOffset.UtcNow) > 0))
                    {
                        throw new DtpException(
                            $"Failed to process schedule evaluation for {requestKey}.");
                    }
                }
            }

            private async Task<CollectionRequest> GetActiveRequestCandidate(RequestKey requestKey)
            {
                CollectionRequest activeRequestCandidate = null;

                // Under the requests lock, replaces the key's inner dictionary with a copy holding
                // only unexpired requests, then takes the one with the smallest Interval. Example:
                // unexpired requests with intervals 30 s and 5 s yield the 5 s one; if all have
                // expired the stored copy is empty and FirstOrDefault yields a null Value.
                using (await _collectionRequestsAccess.AcquireAsync(requestKey.DatatypeId,
                           _tokenSource.Token))
                {
                    // Named it all this way so I would understand that it's ALL datatypeID|ItemID
                    // requests that I'm dealing with inside the dictionary value.
                    // If the call to TryGetValue fails, nothing is added
                    if (_collectionRequests.TryGetValue(requestKey,
                            out var allRequestsForDatatypeItemId))
                    {
                        // Remove expired requests.
                        _collectionRequests[requestKey] = allRequestsForDatatypeItemId
                            .Where(kvp => kvp.Value.Expires > DateTimeOffset.UtcNow)
                            .ToDictionary(keyValuePair => keyValuePair.Key,
                                keyValuePair => keyValuePair.Value);

                        // Promote a new, highest priority (i.e. shortest interval), collection request.
                        activeRequestCandidate = _collectionRequests[requestKey]
                            .OrderBy(kvp => kvp.Value.Interval)
                            .FirstOrDefault().Value;
                    }

                    // A missing key or no unexpired request both end here with an exception, which
                    // also stops EvaluateSchedule.
                    if (activeRequestCandidate == null)
                    {
                        throw new DtpException(
                            $"Failed to get requests for datatype|itemId {requestKey}.");
                    }
                }

                return activeRequestCandidate;
            }

            private async Task<bool> PromoteIfNeedsPromotion(
                CollectionRequest activeRequestCandidate)
            {
                var promoted = false;

                // Reads the current state of the candidate's datatype before taking any lock.
                var datatypeState = _datatypeStates[activeRequestCandidate.DatatypeId];

                // Disabled and Collecting datatypes are not promoted, so their active request and
                // operation stay as they are.
                if (datatypeState == DatatypeState.Disabled ||
                    datatypeState == DatatypeState.Collecting)
                {
                    return false;
                }

                var requestKey = new RequestKey(activeRequestCandidate);

                // Promote a new, highest priority (i.e. shortest interval), collection
                // request.  If that request differs from the one we are currently running, this
                // operation will override the old request.
                using (await _activeCollectionRequestsAccess.AcquireAsync(
                           activeRequestCandidate.DatatypeId, _tokenSource.Token))
                {
                    // Promotes when no request is active for the key or the active one differs
                    // from the candidate in RequestId, Interval or Duration; an identical
                    // candidate changes nothing.
                    var promote =
                        !_activeCollectionRequests.TryGetValue(requestKey,
                            out var activeRequest) ||
                        activeRequest.RequestId != activeRequestCandidate.RequestId ||
                        activeRequest.Interval != activeRequestCandidate.Interval ||
                        activeRequest.Duration != activeRequestCandidate.Duration;

                    if (promote)
                    {
                        // Both add and update store the candidate, so the key ends up pointing at
                        // it either way.
                        _activeCollectionRequests.AddOrUpdate(requestKey,
                            _ => activeRequestCandidate, (_, _) => activeRequestCandidate);

                        _log.Verbose($"{nameof(EvaluateSchedule)}: " +
                                     $"For datatype {activeRequestCandidate.DatatypeMetadata.Name}, set request {activeRequestCandidate.RequestId} " +
                                     $"as the active request.");

                        promoted = true;
                    }

                    if (promote && !promoted)
                    {
                        throw new DtpException(
                            $"Failed to promote request {activeRequestCandidate.RequestId} to ACTIVE.");
                    }

                    // The result tells EvaluateSchedule whether to rebuild the operation.
                    return promote;
                }
            }

            private async Task UpdateDatatypeCollectionOperation(CollectionRequest activeRequest)
            {
                try
                {
                    var requestKey = new RequestKey(activeRequest);

                    using (await _activeCollectionOperationsAccess.AcquireAsync(
                               activeRequest.DatatypeId, _tokenSource.Token))
                    {
                        // A new key gets a freshly created and started operation; an existing one
                        // is disposed and replaced by a new started operation for the request, so
                        // the key holds one operation. Each operation receives the scheduler's
                        // token.
                        _activeCollectionOperations.AddOrUpdate(requestKey, _ =>
                        {
                            var operation =
                                new CollectionOperation(activeRequest, _log,
                                    _tokenSource.Token);

                            _log.Info($"{nameof(EvaluateSchedule)}: " +
                                      $"Starting collection operations for {activeRequest.DatatypeMetadata.Name} using request {activeRequest.RequestId}");

                            operation.Start();

                            return operation;
                        }, (_, operation) =>
                        {
                            _log.Info($"{nameof(EvaluateSchedule)}: " +
                                      $"Updating collection operations for {activeRequest.DatatypeMetadata.Name} to align with request {activeRequest.RequestId}...");

                            operation?.Dispose();

                            operation = new CollectionOperation(activeRequest, _log, _tokenSource.Token);
                            operation.Start();

                            return operation;
                        });
                    }
                }
                catch (DatatypeNotApplicableException e)
                {
                    // A datatype that no longer applies is handled by removing all of this
                    // client's requests for it across all items, and the exception is not
                    // rethrown. The using block has already released the operations lock when this
                    // handler runs.
                    await RemoveRequestsAsync(activeRequest.ClientAppId, activeRequest.DatatypeId,
                        ItemId.All, _tokenSource.Token);

                    _log.Debug(e, "Datatype " + activeRequest.DatatypeMetadata.Name +
                                  " no longer applicable for collection");
                }
                catch (Exception e)
                {
                    // Any other failure is logged and rethrown.
                    _log.Error("Failed to update the collection operations for " +
                               activeRequest.DatatypeMetadata.Name)
                        .Debug(e);

                    throw;
                }
            }

            // Validate the parameters before accessing
            private void ValidateSchedulerParams(IDtpLog log,
                Action<DatatypeId, List<ICollectionDatatypeItem>> updateDatatypeCache,
                CancellationToken cancellationToken)
            {
                string message;
                // Each check throws ArgumentException naming the offending parameter.
                if (log == null)
                {
                    message = "The log object can't be null.";
                    throw new ArgumentException(message, nameof(log));
                }

                if (updateDatatypeCache == null)
                {
                    message = "The method to update the cache should not be null.";
                    throw new ArgumentException(message, nameof(updateDatatypeCache));
                }

                // A default token equals CancellationToken.None, which can never be canceled, so a
                // real token is required.
                if (cancellationToken == default)
                {
                    message = "Must not use a default cancellation token.";
                    _log.Error($"{nameof(ValidateSchedulerParams)}: {message}");
                    throw new ArgumentException(message, nameof(cancellationToken));
                }
            }

            /// <summary>
            /// The finalizer passes false, which skips all managed cleanup and only marks the
            /// instance disposed.
            /// </summary>
            ~Scheduler()
            {
                Dispose(false);
            }

            /// <inheritdoc cref="IDisposable" />
            public void Dispose()
            {
                Dispose(true);
                // Suppressing finalization after explicit disposal keeps the finalizer from
                // running later.
                GC.SuppressFinalize(this);
            }

            private void Dispose(bool disposing)
            {
                // The _disposed flag makes repeated calls do nothing.
                if (_disposed)
                {
                    return;
                }

                if (disposing)
                {
                    // Cancelling the token first signals everything created with it, including
                    // each collection operation, before the tables and access objects are dropped.
                    _tokenSource?.Cancel();
                    _tokenSource = null;
                    _scheduleEvaluator?.Dispose();
                    _scheduleEvaluator = null;
                    _cancellationEvent?.Dispose();
                    _cancellationEvent = null;
                    _collectionRequests = null;
                    _evaluationSchedule = null;
                    _activeCollectionRequests = null;

                    // Each running operation is cancelled and disposed before the table is
                    // released.
                    foreach (var value in _activeCollectionOperations.Values)
                    {
                        value.Cancel();
                        value.Dispose();
                    }

                    _activeCollectionOperations = null;
                    // The access objects are disposed last, after every table they guard has been
                    // released.
                    _collectionRequestsAccess.Dispose();
                    _collectionRequestsAccess = null;
                    _evaluationScheduleAccess.Dispose();
                    _evaluationScheduleAccess = null;
                    _activeCollectionRequestsAccess.Dispose();
                    _activeCollectionRequestsAccess = null;
                    _activeCollectionOperationsAccess.Dispose();
                    _activeCollectionOperationsAccess = null;
                }

                _disposed = true;
            }

            private Dictionary<DatatypeId, int> CountCollectionRequestsByDatatype
            {
                get
                {
                    Dictionary<DatatypeId, int> result;

                    // Locks on the table object itself and sums the inner request counts per
                    // datatype. Example: keys (A, item1) with 2 requests and (A, item2) with 1
                    // give A = 3.
                    lock (_collectionRequests)
                    {
                        result = new Dictionary<DatatypeId, int>();

                        foreach (var kvp in _collectionRequests)
                        {
                            if (!result.ContainsKey(kvp.Key.DatatypeId))
                            {
                                result[kvp.Key.DatatypeId] = 0;
                            }

                            result[kvp.Key.DatatypeId] += kvp.Value.Count;
                        }
                    }

                    return result;
                }
            }

            private Dictionary<DatatypeId, int> CountEvaluationTimesByDatatype
            {
                get
                {
                    Dictionary<DatatypeId, int> result;

                    // Same per-datatype sum, counting the evaluation times in each key's set.
                    lock (_evaluationSchedule)
                    {
                        result = new Dictionary<DatatypeId, int>();

                        foreach (var kvp in _evaluationSchedule)
                        {
                            if (!result.ContainsKey(kvp.Key.DatatypeId))
                            {
                                result[kvp.Key.DatatypeId] = 0;
                            }

                            result[kvp.Key.DatatypeId] += kvp.Value.Count;
                        }
                    }

                    return result;
                }
            }

            private int CountActiveRequests
            {
                get
                {
                    // Locks the table object and returns how many keys currently have an active
                    // request.
                    lock (_activeCollectionRequests)
                    {
                        return _activeCollectionRequests.Count;
                    }
                }
            }

            private int CountActiveOperations
            {
                get
                {
                    // Same pattern for the table of running operations.
                    lock (_activeCollectionOperations)
                    {
                        return _activeCollectionOperations.Count;
                    }
                }
            }

            private bool IsActiveRequest(DatatypeId datatypeId, ItemId itemId,
                CollectionRequestId requestId)
            {
                // Throws KeyNotFoundException when nothing is active for the key; otherwise true
                // only if the active request has the given id.
                if (!_activeCollectionRequests.TryGetValue(new RequestKey(datatypeId, itemId),
                        out var activeRequest))
                {
                    throw new KeyNotFoundException(
                        $"There is no active operation for datatypeId {datatypeId} and itemId {itemId}");
                }

                return activeRequest.RequestId == requestId;
            }

            private bool IsActiveOperation(DatatypeId datatypeId, ItemId itemId,
                CollectionRequestId requestId)
            {
                if (!_activeCollectionOperations.TryGetValue(new RequestKey(datatypeId, itemId),
                        out var operation))
                {
                    // The message lists every current key as datatype,item separated by |, to show
                    // what is running.
                    throw new KeyNotFoundException(
                        $"There is no active operation for datatypeId {datatypeId} and itemId {itemId}: " +
                        $"{string.Join("|", _activeCollectionOperations.Keys.Select(k => $"{k.DatatypeId},{k.ItemId}"))}.");
                }

                // Compares against the id of the request the operation was built from.
                return operation.Request.RequestId == requestId;
            }

            private bool OperationIsFaulted(DatatypeId datatypeId, ItemId itemId)
            {
                // The three status checks share this lookup: a missing key throws
                // KeyNotFoundException, otherwise the operation's own flag is returned.
                if (!_activeCollectionOperations.TryGetValue(new RequestKey(datatypeId, itemId),
                        out var operation))
                {
                    throw new KeyNotFoundException(
                        $"There is no active operation for datatypeId {datatypeId} and itemId {itemId}");
                }

                return operation.IsFaulted;
            }

            private bool OperationIsCanceled(DatatypeId datatypeId, ItemId itemId)
            {
                if (!_activeCollectionOperations.TryGetValue(new RequestKey(datatypeId, itemId),
                        out var operation))
                {
                    throw new KeyNotFoundException(
                        $"There is no active operation for datatypeId {datatypeId} and itemId {itemId}");
                }

                return operation.IsCanceled;
            }

            private bool OperationIsCompleted(DatatypeId datatypeId, ItemId itemId)
            {
                if (!_activeCollectionOperations.TryGetValue(new RequestKey(datatypeId, itemId),
                        out var operation))
                {
                    throw new KeyNotFoundException(
                        $"There is no active operation for datatypeId {datatypeId} and itemId {itemId}");
                }

                return operation.IsCompleted;
            }
        }
    }
}
