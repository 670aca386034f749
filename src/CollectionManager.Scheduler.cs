/*
 * Holds the callable surface of the collection manager's private scheduler: starting and stopping
 * its background watch task, accepting new collection requests, reporting which requests are
 * active, setting per-datatype availability, and removing requests. Shared state lives in several
 * concurrent dictionaries: waiting requests by key and client app, evaluation times, active
 * requests, running operations and datatype states. Each dictionary is paired with a keyed
 * semaphore over datatype IDs. Start must run before anything is watched. Stop cancels the
 * scheduler's token, which SubmitAsync links into, then waits briefly for the watch loop to signal
 * that it has exited. Removal runs four independent steps and reports all their failures together.
 */
using Torritix.TechHub.Common.PluginInterfaces.Instrumentation;
using Torritix.TechHub.Common.Utilities.Extensions;
using Torritix.TechHub.Common.Utilities.Helpers;
using Torritix.TechHub.Sdk.Common.Identifiers;
using Torritix.TechHub.Sdk.Common.Utilities.Concurrency;
using Torritix.TechHub.Sdk.Common.Utilities.Helpers;
using Torritix.TechHub.Sdk.Common.Utilities.Logging;
using Torritix.TechHub.Sdk.Exceptions;
using Torritix.TechHub.Sdk.Metadata;
using System.Collections.Concurrent;

namespace Torritix.TechHub.Instrumentation.CollectionManager
{
    public sealed partial class CollectionManager
    {
        /// <summary>
        /// Private scheduler definition because no one else needs to know about its interface.
        /// </summary>
        private sealed partial class Scheduler
            : DebugExProperty, IScheduler, IDisposable
        {
            /// <summary>
            /// Reference to the logger to use inside the class.
            /// </summary>
            private readonly IDtpLog _log;

            /// <summary>
            /// The token source in use by the scheduler. Because agents can host multiple plugins, this is a child
            /// token source of the parentToken, which is passed into the constructor as the best mechanism to
            /// facilitate appropriate cancellation from the caller to this class.
            /// </summary>
            private CancellationTokenSource _tokenSource;

            /// <summary>
            /// This will contain the reference to the task in which the scheduler does its work.
            /// </summary>
            private Task _scheduleEvaluator;

            /// <summary>
            /// A signal to know when the WatchCollectionRequests command has cancelled and exited.
            /// </summary>
            private AutoResetEvent _cancellationEvent;

            /// <summary>
            /// When collection succeeds, the scheduler needs to ensure that the cache is updated before it tells
            /// data manager that it has succeeded.
            /// </summary>
            private readonly Action<DatatypeId, List<ICollectionDatatypeItem>> _updateDatatypeCache;

            /// <summary>
            /// Has this been fully disposed?
            /// </summary>
            private bool _disposed;

            /// <summary>
            /// The following collections and access object maintain a set of requests for collections.
            /// </summary>
            private ConcurrentDictionary<RequestKey, Dictionary<ClientAppId, CollectionRequest>> _collectionRequests
                = [];

            /// <summary>
            /// Guards access to the collection requests, keyed by datatype ID.
            /// </summary>
            private KeyedSemaphore<DatatypeId> _collectionRequestsAccess = new(new[] { AnyDatatype });

            /// <summary>
            /// The times at which each request key is due to be evaluated.
            /// </summary>
            private ConcurrentDictionary<RequestKey, SortedSet<DateTimeOffset>> _evaluationSchedule = [];

            /// <summary>
            /// Guards access to the evaluation schedule, keyed by datatype ID.
            /// </summary>
            private KeyedSemaphore<DatatypeId> _evaluationScheduleAccess = [];

            /// <summary>
            /// The requests that are currently being acted upon, by request key.
            /// </summary>
            private ConcurrentDictionary<RequestKey, CollectionRequest> _activeCollectionRequests = [];

            /// <summary>
            /// Guards access to the active collection requests, keyed by datatype ID.
            /// </summary>
            private KeyedSemaphore<DatatypeId> _activeCollectionRequestsAccess = [];

            /// <summary>
            /// The collection operations that are currently running, by request key.
            /// </summary>
            private ConcurrentDictionary<RequestKey, CollectionOperation> _activeCollectionOperations = [];

            /// <summary>
            /// Guards access to the active collection operations, keyed by datatype ID.
            /// </summary>
            private KeyedSemaphore<DatatypeId> _activeCollectionOperationsAccess = [];

            /// <summary>
            /// This module is concerned with setting one or more datatypes as unavailable, and then providing the
            /// current state for the "AnyDatatype".
            /// </summary>
            private readonly ConcurrentDictionary<DatatypeId, DatatypeState> _datatypeStates = new([
                new(AnyDatatype, DatatypeState.Available),
            ]);

            /// <summary>
            /// Tasks that modify or read the collection requests need two layers of synchronization: an update would
            /// acquire the DatatypeId's semaphore explicitly, but WhoDatatypeRequests or HasDatatypeRequests would
            /// need to wait on "AnyDatatypeId" at a minimum. So, this new keyed semaphore needs to check all
            /// relevant keyed semaphores in order to be safe to access all these concurrent collections directly.
            /// </summary>
            private readonly KeyedSemaphore<DatatypeId> _datatypeStatesAccess = [];

            /// <inheritdoc cref="IScheduler.WatchLoopCompleted"/>
            public event EventHandler<WatchLoopCompletedEventArgs>? WatchLoopCompleted;

            /// <inheritdoc cref="IScheduler.AllDatatypeRequestsExpired"/>
            public event DatatypeRequestsExpiredCallback? AllDatatypeRequestsExpired;

            /// <summary>
            /// Initializes a new instance of the <see cref="Scheduler"/> class.
            /// </summary>
            /// <param name="log">Reference to the logger to use inside the class.</param>
            /// <param name="updateDatatypeCache">A method to invoke to update any caching that may be set up outside the
            ///     scheduler. This is used by the scheduler, but not defined by the scheduler nor used directly within it.
            ///     This is provided when the scheduler is constructed so that any caching performed outside the scheduler
            ///     is not performed while other operations are in flight and could be cleared mid-stream inappropriately.
            ///     This method ensures that any cache update is performed surrounded by any other collection manager
            ///     operations. It is expected that the IReadOnlyList contains the actual cache instances management. List
            ///     conversion is done by the scheduler in order to check of the update is appropriate since this would then
            ///     happen while all other collection manager operations are blocked.
            /// </param>
            /// <param name="parentToken">Reference to a <see cref="CancellationToken"/> that the scheduler will use as
            ///     its parent token and recursively pass down to any operations it spins off. This will ensure that
            ///     timely cancellation occurs at all potential points.</param>
            public Scheduler(
                    IDtpLog log,
                    Action<DatatypeId, List<ICollectionDatatypeItem>> updateDatatypeCache,
                    CancellationToken parentToken)
                : base(log)
            {
                // Arguments are checked before any field is assigned, so a rejected argument
                // leaves no token source or wait handle created.
                ValidateSchedulerParams(log, updateDatatypeCache, parentToken);
                // Assigned here even though the base constructor also received the logger, so this
                // class logs through its own reference.
                _log = log;
                // Kept but never called in this part of the class; it is supplied at construction
                // so cache updates can be sequenced with the scheduler's other work.
                _updateDatatypeCache = updateDatatypeCache;
                // The linked source is cancelled when the parent token is cancelled, but Stop can
                // cancel it without touching the parent; the second token is default and never
                // fires on its own.
                _tokenSource = CancellationTokenSource.CreateLinkedTokenSource(parentToken, default);
                // Created unsignaled, so Stop's wait only succeeds once something sets it after
                // construction; being auto-reset, a single set releases exactly one wait.
                _cancellationEvent = new AutoResetEvent(false);
            }

            /// <summary>
            /// Wraps the process for setting up and kicking off the scheduler.
            /// </summary>
            public void Start()
            {
                // Kick-off the scheduler, to start operation. It will this instance of the object until it is shut down.
                _scheduleEvaluator = WatchCollectionRequests();
                // WatchCollectionRequests is not awaited; its task is kept so IsStarted can report
                // it, and the success log means only that the loop was launched.
                _log.Info("Scheduler has started successfully.");
            }

            /// <summary>
            /// Answers the question: Is this scheduler running?
            /// </summary>
            /// <returns><![CDATA[True if WatchCollectionRequests has been called already and the scheduler is 
            ///     running, otherwise false.]]></returns>
            public bool IsStarted()
            {
                // This checks only that Start assigned a task and Stop has not cleared it; a loop
                // that has already completed or faulted still counts as started.
                return (_scheduleEvaluator != null);
            }

            /// <summary>
            /// This is a synchronous Stop command because it must block the thread that it was invoked from
            /// in order to halt the collection manager from picking up any new request while it is in the processe of
            /// shutting down. It should take only a few seconds at most. That means that there will be some unavoidable
            /// pauses in collection manager that has a hung collection. Calls into these methods will hang and when
            /// they timeout, it will force a restart of collection manager.
            /// </summary>
            public void Stop()
            {
                // Cancel the token source.
                _tokenSource?.Cancel();

                // Unbind the local handle to the task that was kicked off.
                _scheduleEvaluator = null;

                // If the _cancellationEvent is not 'signaled' in roughly two seconds, then it is very likely that
                // something is hung and collection manager will need to restart to resolve it.
                if (_cancellationEvent.WaitOne(2000))
                {
                    // Reached only if the cancellation event was set within 2000 milliseconds of
                    // the token being cancelled.
                    _log.Info("Scheduler has stopped successfully.");
                }
                else
                {
                    // The wait timed out, but the token stays cancelled and the task handle is
                    // already cleared, so IsStarted returns false either way.
                    _log.Error("The scheduler failed to stop in time.");
                }
            }

            /// <summary>
            /// Handling for an asynchronous submission of a request onto the scheduler.
            /// </summary>
            /// <remarks>
            /// The "normal" update command does not need to be explicitly separated from this method, because
            /// the lists only exist in the Scheduler and the keys that they would contain do, as well. So, there
            /// are no concerns with "Evaluate" contending directly with these updates.
            /// </remarks>
            /// <param name="request">Reference to the request to submit.</param>
            /// <param name="cancellationToken">A token that may be used to cancel this method.</param>
            /// <returns>A task to await.</returns>
            public async Task SubmitAsync(CollectionRequest request, CancellationToken cancellationToken)
            {
                // Link the local _token into the passed in cancellationToken since this is a public API.
                _log.Verbose($"{nameof(SubmitAsync)}: Received notification of collection request {request.RequestId}...");  
                // Cancelling either the scheduler (through Stop or the parent token) or the
                // caller's token cancels both updates below; the linked source is disposed when
                // the method returns.
                using var tokenSource = CancellationTokenSource.CreateLinkedTokenSource(_tokenSource.Token, cancellationToken);

                // Call the private method to do the actual handling.
                await UpdateCollectionRequests(request, tokenSource.Token);
                // Runs only after UpdateCollectionRequests has finished, so if that call throws or
                // is cancelled, the evaluation schedule is left unchanged for this request.
                await UpdateEvaluationSchedule(request, tokenSource.Token);
            }

            /// <summary>
            /// Lists the IDs of the latest set of requests for client applications to collect a given datatype.
            /// </summary>
            /// <param name="datatypeId">Identifies the datatype of interest.</param>
            /// <returns>A collection of <see cref="CollectionRequest"/> IDs.</returns>
            public List<CollectionRequestId> GetActiveCollectionRequestIds(DatatypeId datatypeId)
            {
                // Reads the active requests without taking _activeCollectionRequestsAccess;
                // ConcurrentDictionary enumeration tolerates concurrent writes but may or may not
                // include them, and the result is an empty list when none match.
                return [.. _activeCollectionRequests
                    .Where(kvp => kvp.Key.DatatypeId == datatypeId)
                    .Select(kvp => kvp.Value.RequestId)];
            }

            /// <summary>
            /// Gets the ID of the collection request for given datatype and item ID (if the latter is
            /// provided).
            /// </summary>
            /// <param name="datatypeId">The ID of the datatype being collected.</param>
            /// <param name="itemId">The ID of the item being collected. Provide null if no item ID applies.</param>
            /// <returns>
            /// The ID of the identified collection request; null if there is no collection request with the
            /// specified datatype and item IDs.
            /// </returns>
            public CollectionRequestId GetActiveCollectionRequestId(DatatypeId datatypeId, ItemId itemId)
            {
                // A linear scan that builds a RequestKey from both arguments and compares every
                // key with it; FirstOrDefault gives the default value of CollectionRequestId when
                // nothing matches.
                return _activeCollectionRequests
                    .Where(kvp => kvp.Key == new RequestKey(datatypeId, itemId))
                    .Select(kvp => kvp.Value.RequestId)
                    .FirstOrDefault();
            }

            /// <summary>
            /// This manages the updating of the state for a given datatype, which defaults to "Available" for
            /// the "AnyDatatype".
            /// </summary>
            /// <param name="datatypeId">The ID of the datatype to set the state for.</param>
            /// <param name="state">The state to set against the datatype.</param>
            /// <param name="cancellationToken">A cancellation token, to abandon the operation midway, if necessary,
            ///     however the request is atomic, so a cancellation will pretty much fail to cancel it at all.
            ///     </param>
            /// <returns>A task to await.</returns>
            /// <exception cref="Exceptions.DtpException"></exception>
            public async Task SetDatatypeStateAsync(
                DatatypeId datatypeId,
                DatatypeState state,
                CancellationToken cancellationToken)
            {
                // Everything, including waiting for the semaphore, is inside the try, so a
                // cancellation while waiting reaches the caller wrapped in a DtpException rather
                // than as a cancellation exception.
                try
                {
                    DatatypeState oldState = DatatypeState.Unknown;

                    // Set the new state while acquiring access to the states dictionary. Save off the old state,
                    // so it may be logged out at the end.
                    using (await _datatypeStatesAccess.AcquireAsync(datatypeId, cancellationToken))
                    {
                        // The old state is read and the new one written under the same
                        // per-datatype lock, so two concurrent setters for one datatype each see
                        // the other's value as their old state.
                        _datatypeStates.TryGetValue(datatypeId, out oldState);

                        // The indexer adds the entry when the datatype has none yet, or overwrites
                        // it; only AnyDatatype starts with an entry, set to Available.
                        _datatypeStates[datatypeId] = state;
                    }

                    _log.Trace(datatypeId, $"{nameof(SetDatatypeStateAsync)}: " +
                        $"State for datatype {datatypeId} transition from {oldState} to {_datatypeStates[datatypeId]}");
                }

                catch (Exception ex)
                {
                    // The datatype is named through DatatypeNameResolver for the message, while
                    // the trace above uses the raw ID.
                    string message = "Failed to update the state of " + DatatypeNameResolver.GetName(datatypeId) +
                        " in the scheduler";
                    // The message goes to the error log, and the full exception only to the debug
                    // log.
                    _log.Error(message).Debug(ex, message);
                    // The original exception becomes the inner exception, so callers always
                    // receive a DtpException from this method whatever went wrong.
                    throw new DtpException(message, ex);
                }
            }

            /// <summary>
            /// Removes the request(s) for an ClientApp and Datatype and a specifically identified item (if provided).
            /// </summary>
            /// <param name="clientAppId">The ID of the REST API requesting collection.</param>
            /// <param name="itemId">The ID of the item being collected. null is acceptable.</param>
            /// <param name="ct">A cancellation token that may be used to cancel this method.</param>
            public async Task RemoveRequestsAsync(
                ClientAppId clientAppId,
                ItemId? itemId,
                CancellationToken ct)
            {
                // Passes a null datatype, so the helper's final step looks up the AnyDatatype key
                // with the given item ID when it refreshes the schedule.
                await RemoveRequestsHelperAsync(clientAppId, datatypeId: null, itemId, ct);
            }

            /// <summary>
            /// Removes all requests for a datatype ID that are in the specified collection (if provided).
            /// </summary>
            /// <param name="datatypeId">Identifies the datatype being removed from collection.</param>
            /// <param name="itemId">The ID of the item being collected. null is acceptable.</param>
            /// <param name="ct">A cancellation token that may be used to cancel this method.</param>
            public async Task RemoveRequestsAsync(
                DatatypeId datatypeId,
                ItemId? itemId,
                CancellationToken ct)
            {
                // Passes a null client app, so any filtering by client is left to the remove
                // handlers and only the datatype and item narrow the request.
                await RemoveRequestsHelperAsync(clientAppId: null, datatypeId, itemId, ct);
            }

            /// <summary>
            /// Removes the request(s) for a given client app and datatype (if identified).
            /// </summary>
            /// <param name="clientAppId">The ID of the REST API requesting collection.</param>
            /// <param name="datatypeId">Identifies the datatype intended to be collected when the request is handled.
            ///     </param>
            /// <param name="itemId">The ID of the item being collected. null is acceptable.</param>
            /// <param name="ct">A cancellation token that may be used to cancel this method.</param>
            public async Task RemoveRequestsAsync(
                ClientAppId? clientAppId,
                DatatypeId? datatypeId,
                ItemId? itemId,
                CancellationToken ct)
            {
                // Any of the three IDs may be null; the helper decides what a null filter means
                // for each collection it clears.
                await RemoveRequestsHelperAsync(clientAppId, datatypeId, itemId,ct);
            }

            /// <summary>
            /// This helper handles our ability to call through to the private RemoveCollectionRequests definition and then
            /// to a private methos that updates the evaluation schedule as appropriate.
            /// </summary>
            /// <remarks>
            /// For clarity's sake: all of the combinations of params should result in this API being accessed:
            ///     1. ClientAppId, itemId
            ///     2. DatatypeId, itemId
            ///     3. ClientAppId, DatatypeId, itemId
            /// </remarks>
            /// <param name="clientAppId">Optional ClientAppId to remove requests for.</param>
            /// <param name="datatypeId">Optional DatatypeId to remove requests for.</param>
            /// <param name="itemId">Optional ItemId to remove requests for. This is often null.</param>
            /// <param name="ct">A passed in or created CancellationToken with which to link to local tokens in order
            ///     to support asynchronous cancellation.</param>
            /// <returns>A task to await.</returns>
            private async Task RemoveRequestsHelperAsync(
                ClientAppId? clientAppId,
                DatatypeId? datatypeId,
                ItemId? itemId,
                CancellationToken ct)
            {
                // The same text is used in the trace below and in the aggregated exception message
                // at the end, so both describe the same request.
                string requestSpecificMessage = DescribeRequest(clientAppId, datatypeId, itemId);
                _log.Trace($"Removing request(s) " + requestSpecificMessage);

                // Create an aggregator that can be used to call '_Async methods.
                var exceptionAggregator = new ExceptionAggregator();

                // Wrap the calls to the collection requests into this module as if an exception is
                // thrown in one, it does not hinder the others to do their work.
                await exceptionAggregator.ExecuteAsync(async () =>
                {
                    // Each step runs in its own ExecuteAsync, so a failure here is recorded and
                    // the active-request, operation and schedule steps still run.
                    await HandleRemoveCollectionRequests(clientAppId, datatypeId, itemId, ct);
                });

                // Active requests are removed after the waiting requests, and this still runs if
                // that earlier removal failed.
                await exceptionAggregator.ExecuteAsync(async () =>
                {
                    await HandleRemoveActiveCollectionRequests(clientAppId, datatypeId, itemId, ct);
                });

                // Running collection operations are removed third; the schedule refresh below runs
                // only after all three removals have been attempted.
                await exceptionAggregator.ExecuteAsync(async () =>
                {
                    await HandleRemoveCollectionOperations(clientAppId, datatypeId, itemId, ct);
                });

                await exceptionAggregator.ExecuteAsync(async () =>
                {
                    // A null datatype maps to AnyDatatype; for example,
                    // RemoveRequestsAsync(clientApp, null, ct) builds the key (AnyDatatype, null).
                    var reqKey = new RequestKey(datatypeId ?? AnyDatatype, itemId);

                    // If the key is missing or its dictionary is null, the schedule is not
                    // touched; otherwise the requests still stored under that key after the
                    // removals are used to recompute it.
                    if (_collectionRequests.TryGetValue(reqKey, out var clientAppRequests) && clientAppRequests != null)
                    {
                        // The schedule is updated once for each client app's request still held
                        // under this key, one after another.
                        foreach (var item in clientAppRequests.Values)
                        {
                            // Log from the context of the datatypeId, but use the datatypeId that was actually
                            // requested to remove, which could be still 'any'datatype
                            if (datatypeId != null)
                            {
                                // When only a client app was given, the datatype is null and this
                                // verbose line is skipped, though the schedule is still updated.
                                _log.Verbose(datatypeId, $"Updating evaluation schedule after removing request for {datatypeId}");
                            }

                            // Unlike SubmitAsync, the caller's token is passed directly and is not
                            // linked to the scheduler's token, so Stop does not cancel this
                            // update.
                            await UpdateEvaluationSchedule(item, ct);
                        }
                    }
                });

                // The null-conditional count is false when the list is null, so an exception is
                // thrown only if at least one of the four steps failed.
                if (exceptionAggregator.AggregatedExceptions?.Count > 0)
                {
                    // All four steps have already run, so the thrown exception can carry every
                    // failure, with the request description appended to the message.
                    exceptionAggregator.ThrowIfExceptionsPresent("Failures while removing the request(s) and scheduler operation(s) related to " + requestSpecificMessage);
                }
            }
        }
    }
}
