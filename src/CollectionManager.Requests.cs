using Torritix.Client.Framework.Agent;
using Torritix.Client.Framework.Common;
using Torritix.Client.Framework.Common.Annotations;
using Torritix.Client.Framework.Interfaces;
using Torritix.TechHub.Common;
using Torritix.TechHub.Common.PluginInterfaces.Instrumentation;
using Torritix.TechHub.Common.Utilities.Extensions;
using Torritix.TechHub.Common.Utilities.Helpers;
using Torritix.TechHub.DataManager.Interfaces;
using Torritix.TechHub.Instrumentation.CollectionManager.Interfaces;
using Torritix.TechHub.Metadata;
using Torritix.TechHub.Plugins.CommonPlatformServices.Interfaces;
using Torritix.TechHub.Sdk.Common.Identifiers;
using Torritix.TechHub.Sdk.Common.PluginInterfaces;
using Torritix.TechHub.Sdk.Common.PluginInterfaces.DataManager;
using Torritix.TechHub.Sdk.Common.Utilities.BaseClasses;
using Torritix.TechHub.Sdk.Common.Utilities.Extensions;
using Torritix.TechHub.Sdk.Common.Utilities.Helpers;
using Torritix.TechHub.Sdk.Exceptions;
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Torritix.TechHub.Instrumentation.CollectionManager
{
	/// <summary>
	/// Collection Manager Plugin
	/// Handle scheduling client requests for the agent
	/// </summary>
	/// <prereq name="PluginRequires"><remarks><see cref="DataManager"/> needs to be loaded first.</remarks></prereq>
	/// <prereq name="PluginRequires"><remarks><see cref="DomainManager"/> needs to be loaded first.</remarks></prereq>
	/// <prereq name="PublishedInterface"><see cref="ICollectionManager"/> is what applications will use.</prereq>
	public sealed partial class CollectionManager : BaseMetadataAggregator<ICollector, ICollectionDatatypeMetadata>, ICollectionManager, IDatatypeRestrictions
	{
		#region Init
		
		/// <summary>
		/// Ensures that there are no multiple collectors asking to own the same datatype.
		/// </summary>
		/// <param name="datatypeMetadata">The metadata of the collectors collection</param>
		/// <exception cref="DtpException">Thrown when the check fails</exception>
		private static void ThrowIfDuplicateDatatypes(ICollectionDatatypeMetadata[] datatypeMetadata)
        {
            // search datatypes that appear multiple times
            var possibleDuplicateDatatypes = datatypeMetadata
                .GroupBy(metadata => metadata.DatatypeId)
                .Where(group => group.Count() > 1);

            // return if the plugins want to own the same datatype
            var duplicateDatatypes = possibleDuplicateDatatypes?.Select(group => group.Key).ToList();
            if (duplicateDatatypes is { } && duplicateDatatypes.Any())
            {
                // build the faulty plugins names
                StringBuilder pluginNames = new();
                foreach (DatatypeId id in duplicateDatatypes)
                {
                    ICollectionDatatypeMetadata[] pluginsWithDuplicates = Array.FindAll(datatypeMetadata, metadata => metadata.DatatypeId == id);
                    foreach (ICollectionDatatypeMetadata plugin in pluginsWithDuplicates)
                    {
                        pluginNames.Append($"\tDatatype ID: {plugin.DatatypeId}, Datatype Name: {plugin.Name}, Plugin ID: {plugin.PluginId}\n");
                    }
                }

                // throw if there are duplicates
                throw new DtpException($"There are multiple {nameof(ICollector)} plugins claiming ownership of the following datatype IDs: \n{pluginNames}");
            }
        }

        /// <summary>
        /// Starts the plug-in: its token source, notification support and scheduler, then the base
        /// class's initialization, which <see cref="OnBaseInitializationStateChanged"/> follows.
        /// </summary>
        public override void Start()
        {
            _tokenSource = new CancellationTokenSource();
            _notificationSupport = new InitializationNotificationSupport(() => _schedulerInitialized);
            _scheduler = new Scheduler(_log, _updateDatatypeCache, _tokenSource.Token);

            InitializationStateChanged += OnBaseInitializationStateChanged;
            base.Start();
        }

        /// <summary>
        /// Stops and disposes the scheduler and lets go of the collectors' events.
        /// </summary>
        public override void Stop()
        {
            StartedPlugins.ForEach(p => { p.DatatypeValueChanged -= OnDatatypeValueChanged; });
            InitializationStateChanged -= OnBaseInitializationStateChanged;

            _scheduler?.Stop();
            _scheduler?.Dispose();
            _tokenSource.Cancel();

            base.Stop();
        }

        /// <summary>
        /// Once the base class has initialized, takes the Data Manager, the Common Platform Services
        /// and the secure file store from the agent's plug-in manager and, once the Data Manager has
        /// initialized, starts collection.
        /// </summary>
        private void OnBaseInitialized(InitializationState state)
        {
            if (state != InitializationState.Initialized)
            {
                return;
            }

            var pluginManager = AgentInstance.Current.PluginManager;
            _instrumentationDm = pluginManager.FindPluginsByType(typeof(IDataManager), PluginResolution.LoadedOnly).OfType<IDataManager>().FirstOrDefault()
                                 ?? throw new PluginNotReadyException("The Data Manager has not been loaded");
            _cps = pluginManager.FindPluginsByType(typeof(ICommonPlatformServices), PluginResolution.LoadedOnly).OfType<ICommonPlatformServices>().FirstOrDefault();
            _secureFileStore = pluginManager.FindPluginsByType(typeof(ISecureFileStorePlugin), PluginResolution.LoadedOnly).OfType<ISecureFileStorePlugin>().FirstOrDefault();

            if (_instrumentationDm is IInitializationNotificationSupport dataManagerInitialization)
            {
                dataManagerInitialization.WaitForStartAsync(_tokenSource.Token).Wait(_tokenSource.Token);
            }

            OnInstrumentationDataManagerInitializedAsync().GetAwaiter().GetResult();
        }

        #endregion
        #region Request Processing
        /// <summary>
        /// Registers a client's collection request: validated, stored in the Data Manager and scheduled.
        /// </summary>
        public async Task<CollectionRequestId> RegisterCollectionRequestAsync(CollectionRequestData collectionRequest, CancellationToken cancellationToken)
        {
            await _notificationSupport.WaitForStartAsync(cancellationToken);

            return await RegisterCollectionRequestInternalAsync(collectionRequest, DatabaseBehavior.Store, cancellationToken);
        }

        /// <summary>
        /// Takes a client's requests for a datatype (and item) out of the scheduler, which stops
        /// their collection; other clients' requests on the same datatype and item go on.
        /// </summary>
        public async Task CancelClientRequestAsync(ClientAppId clientAppId, DatatypeId datatypeId, ItemId itemId, CancellationToken cancellationToken)
        {
            await _notificationSupport.WaitForStartAsync(cancellationToken);

            _log.Info($"{nameof(CancelClientRequestAsync)}: Removing client app {clientAppId} requests for {DatatypeNameResolver.GetName(datatypeId)}.");
            await _scheduler!.RemoveRequestsAsync(clientAppId, datatypeId, itemId, cancellationToken);
        }

        /// <summary>
        /// Collects a datatype on demand and returns its items. A call that comes sooner than the
        /// datatype's shortest collection interval after the client's last one answers with the
        /// datatype's last collected items instead.
        /// </summary>
        public async Task<List<ICollectionDatatypeItem>> CollectDatatypeAsync(ClientAppId clientAppId, DatatypeId datatypeId, ItemId itemId, CancellationToken cancellationToken)
        {
            await _notificationSupport.WaitForStartAsync(cancellationToken);

            if (_datatypeCollectionRestrictions.IsRestricted(datatypeId))
            {
                throw new DatatypeCollectionRestrictionException($"{DatatypeNameResolver.GetName(datatypeId)} is currently {(_datatypeCollectionRestrictions.IsBlocked(datatypeId) ? "blocked" : "throttled")}");
            }

            if (await IsCollectionTooFrequentAsync(clientAppId, datatypeId, itemId, cancellationToken))
            {
                return _datatypeCache.TryGetValue(datatypeId, out var cachedItems) ? cachedItems : [];
            }

            var request = new CollectionRequest(this, new CollectionRequestData(clientAppId, datatypeId, itemId, CollectionReason.OnDemand));
            try
            {
                return await request.FulfillAsync(cancellationToken);
            }
            finally
            {
                request.Stop();
            }
        }

        /// <summary>
        /// Gets a client's request for a datatype and item (any item with <see cref="ItemId.All"/>).
        /// </summary>
        public async Task<ICollectionRequest> GetClientRequestAsync(ClientAppId clientAppId, DatatypeId datatypeId, ItemId itemId, CancellationToken cancellationToken)
        {
            await _notificationSupport.WaitForStartAsync(cancellationToken);

            return _scheduler!.GetClientRequest(clientAppId, datatypeId, itemId, cancellationToken);
        }

        /// <summary>
        /// Gets all of a client's requests.
        /// </summary>
        public async Task<List<ICollectionRequest>> GetAllClientRequestsAsync(ClientAppId clientAppId, CancellationToken cancellationToken)
        {
            await _notificationSupport.WaitForStartAsync(cancellationToken);

            return [.. _scheduler!.GetAllClientRequests(clientAppId, cancellationToken)];
        }

        /// <summary>
        /// Whether a persisted request is by the user app for a datatype that is not resident, that
        /// is, that no collector started by this plug-in owns. Such a request is not restored now,
        /// and stays in the store for when its collector is here.
        /// </summary>
        private bool IsRequestByUserAppAndNotResident(CollectionRequestData request)
            => request.ClientAppId == ClientAppId.User && !StartedPlugins.Any(p => p.GetSupportedDatatypes().Contains(request.DatatypeId));

        /// <summary>
        /// Whether a datatype is outside the bootstrap: no collector started at this start owns it,
        /// so it has no state and cannot be scheduled.
        /// </summary>
        private bool IsDatatypeOutsideBootstrap(DatatypeId datatypeId)
            => !AvailableDatatypeMetadata.Any(metadata => metadata.DatatypeId == datatypeId);

        /// <summary>
        /// Whether all the intervals a request asks for are in the bootstrap. Only a periodic request
        /// asks for an interval; one that asks for none has none outside it.
        /// </summary>
        private static bool AreAllRequestedIntervalsInBootstrap(CollectionRequestData request)
            => request.Reason != CollectionReason.Periodic;

        /// <summary>
        /// Removes persisted requests from the Data Manager's store.
        /// </summary>
        private async Task RemovePersistedRequestsAsync(List<CollectionRequestData> requests)
        {
            foreach (var request in requests)
            {
                try
                {
                    await _instrumentationDm!.DeleteCollectionRequestAsync(request.RequestId, _tokenSource.Token);
                    _log.Info($"Removed the persisted request {request.RequestId} of client app {request.ClientAppId} for {DatatypeNameResolver.GetName(request.DatatypeId)}.");
                }
                catch (Exception ex)
                {
                    _log.Error($"Failed to remove the persisted request {request.RequestId}").Debug(request.DatatypeId, ex);
                }
            }
        }

        private async Task LoadCollectionRequestsAsync(CancellationToken cancellationToken)
        {
            if (_instrumentationDm is null)
            {
                throw new PluginNotReadyException("The Data Manager dependency has not been initialized yet");
            }

            _log.Trace($"{nameof(LoadCollectionRequestsAsync)}: Attempting to load collection requests");
            var persistedRequests = _instrumentationDm.LoadCollectionRequestsAsync(cancellationToken);
            var requestsToRemove = new List<CollectionRequestData>();
            
            if (persistedRequests is not null)
            {
                await foreach (var request in persistedRequests)
                {
                    try
                    {
                        if (IsRequestByUserAppAndNotResident(request))
                        {
                            continue;
                        }

                        if (request.ClientAppId != ClientAppId.User &&
                            IsDatatypeOutsideBootstrap(request.DatatypeId) &&
                            !AreAllRequestedIntervalsInBootstrap(request))
                        {
                            requestsToRemove.Add(request);
                            
                            continue;
                        }

                        await RegisterCollectionRequestInternalAsync(request, DatabaseBehavior.DoNotStore, cancellationToken);
                    }
                    catch (Exception ex)
                    {
                        _log.Error($"Failed to restore a request to the scheduler").Debug(request.DatatypeId, ex);
                    }
                }

                _log.Verbose("Restored collection requests and pre-loaded the scheduler.");

                await RemovePersistedRequestsAsync(requestsToRemove);
            }
            else
            {
                _log.Info("There weren't any collection requests to restore.");
            }
        }

        private void OnDatatypeValueChanged(object sender, DatatypeValueChangedArg e)
        {
            // cache these values because we wouldn't be able to access them later in the thread below as they would be disposed
            var id = e.DatatypeId;
            var itemId = e.ItemId;
            var name = DatatypeNameResolver.GetName(e.DatatypeId);

            try
            {
                if (!_schedulerInitialized || _instrumentationDm is null)
                {
                    _log.Info($"Early event for {name} stored for later fulfillment");
                    lock (_earlyDatatypeValueChangedEvents)
                    {
                        _earlyDatatypeValueChangedEvents.Value.Add((sender, e));
                    }

                    return;
                }

                _notificationSupport.WaitForStart(_tokenSource.Token);

                if (_datatypeCollectionRestrictions.IsRestricted(id))
                {
                    return;
                }
                
                // Don't wait for the task since we don't want agent OnDatatypeValueChanged event handler to be blocked waiting
                // for collection which could try to acquire the event on the same OnDatatypeValueChanged thread
                _ = Task.Run(async () =>
                {
                    using var _ = await _datatypeStatesAccess.AcquireReaderAsync(id, _tokenSource.Token);
                    DatatypeState state = _scheduler!.GetDatatypeState(id);
                    if (state is DatatypeState.Disabled or DatatypeState.Dormant)
                    {
                        _log.Verbose($"Datatype {name} was not collected since its current state is disabled or dormant");
                        return;
                    }

                    CollectionRequest? request = null;
                    try
                    {
                        request = new CollectionRequest(this, new CollectionRequestData(_eventAppId, id, itemId, CollectionReason.EventTriggered));

                        _log.Trace($"{nameof(OnDatatypeValueChanged)}: Fulfilling client app {request.ClientAppId} request for {request.DatatypeMetadata.Name}...");
                        await request.FulfillAsync(_tokenSource.Token);
                        _log.Trace($"{nameof(OnDatatypeValueChanged)}: Returning results to client app {request.ClientAppId}.");
                    }
                    catch (DatatypeNotApplicableException)
                    {
                        // Do not throw the exception since we re-try every time which may successfully read the value as the value may not be static or exposed to us without admin privileges
                        try
                        {
							await _scheduler!.RemoveRequestsAsync(_eventAppId, id, ItemId.All, _tokenSource.Token);
							_log.Error(id, "Not applicable for collection. Request removed.");
                        }
                        catch (Exception ex)
                        {
							_log.Error(id, $"Failed to remove a non-applicable request.").Debug(ex);
						}

                        return;
                    }
                    catch (Exception ex)
                    {
                        _log.Error($"Failed to fulfill the event-based request for datatype {id}").Debug(ex, $"Fulfilling the event-based request for datatype {id}");
                    }
                    finally
                    {
						request?.Stop();
					}
				}, _tokenSource.Token);
			}
            catch (Exception ex)
            {
                _log.Error($"Failed to handle the event-based request for datatype {e.DatatypeId}").Debug(ex, $"Receiving the event-based request for datatype {e.DatatypeId}");
            }
        }

		private async Task<CollectionRequestId> RegisterCollectionRequestInternalAsync(CollectionRequestData collectionRequest, DatabaseBehavior behavior, CancellationToken cancellationToken)
        {
            if (_instrumentationDm == null)
            {
                throw new PluginNotReadyException($"The Data Manager dependency has not been initialized yet");
            }
            if (!_schedulerInitialized)
            {
                throw new DtpException("The scheduler has not been started yet");
            }

            if (_datatypeCollectionRestrictions.IsRestricted(collectionRequest.DatatypeId))
            {
                throw new DatatypeCollectionRestrictionException($"{DatatypeNameResolver.GetName(collectionRequest.DatatypeId)} is currently {(_datatypeCollectionRestrictions.IsBlocked(collectionRequest.DatatypeId) ? "blocked" : "throttled")}");
            }

            // make sure the requested interval isn't shorter than what's supported
            TimeSpan minimumInterval = await GetShortestCollectionIntervalAsync(collectionRequest.DatatypeId, cancellationToken);
            if (collectionRequest.Interval < minimumInterval)
            {
                throw new DisallowedIntervalException($"Collection interval should not be less than allowed shortest interval {minimumInterval}");
            }

            // Create an abstraction of the request
            var request = new CollectionRequest(this, collectionRequest);

            using (var rwLock = await _datatypeStatesAccess.AcquireUpgradeableReaderAsync(collectionRequest.DatatypeId, cancellationToken))
            {
                // start changing datatype states since this api would count as the first use of this datatype since startup
                var datatypeState = _scheduler.GetDatatypeState(collectionRequest.DatatypeId);

                // disabled states block new requests
                if (datatypeState == DatatypeState.Disabled)
                {
                    _log.Error($"{collectionRequest.ClientAppId} attempted to request {collectionRequest.DatatypeId}, which is currently disabled.");
                    throw new DisabledDatatypeException($"{collectionRequest.DatatypeId} is currently disabled.");
                }
                // change dormant to enabled
                else if (datatypeState == DatatypeState.Dormant)
                {
                    _log.Info($"{nameof(RegisterCollectionRequestAsync)}: Marking datatype {collectionRequest.DatatypeId} as {DatatypeState.Enabled} now that it has been requested.");
                    await rwLock.UpgradeAsync(cancellationToken);
                    await LockFreeSetDatatypeStateInternalAsync(collectionRequest.DatatypeId, DatatypeState.Enabled, UserRole.Normal, cancellationToken);
                }
            }

            // Log the request in the log file?
            _log.Info($"{nameof(RegisterCollectionRequestAsync)}: Prepared client app {request.ClientAppId} request {request.RequestId} for datatype {request.DatatypeMetadata.Name}.");
            _log.Trace($"{nameof(RegisterCollectionRequestAsync)}: Request details: {JsonConvert.SerializeObject(request, Formatting.Indented)}");

            // set expire event
            request.WatchExpiry(async (r) =>
            {
                try
                {
                    _log.Info($"Removing expired request {r.RequestId} for {r.DatatypeId} by {r.ClientAppId}");
                    await CancelClientRequestAsync(r.ClientAppId, r.DatatypeId, r.ItemId, _tokenSource.Token);
                    
                    // Do not remove the request from the database as it's expire time may have been modified
                    r.Stop();
                }
                catch (Exception e)
                {
                    _log.Warning($"An exception occurred while handling an expired collection request: {e}");
                }
            });

            // Pass the request to the scheduler
            _log.Info($"{nameof(RegisterCollectionRequestAsync)}: Notifying the scheduler of request {request.RequestId}...");
            await _scheduler.SubmitAsync(request, cancellationToken);

            try
            {
                if (behavior == DatabaseBehavior.Store)
                {
                    _log.Info($"{nameof(RegisterCollectionRequestAsync)}: Saving the request to the DataManager...");
                    await _instrumentationDm.SaveCollectionRequestAsync(collectionRequest, cancellationToken);
                }
            }
            catch (Exception ex)
            {
                _log.Error($"Failed to store collection request to the database").Debug(ex, "Storing submitted request to the database");
                
                // clean up the queue task we already scheduled
                try
                {
                    await _scheduler.RemoveRequestByIdAsync(request.RequestId, cancellationToken);
                }
                catch (Exception removalEx)
                {
                    _log.Error($"Failed to fully rollback the schedule submission of request {request.RequestId}").Debug(request.DatatypeId, removalEx);
                    throw new AggregateException(ex, removalEx);
                }

                throw;
            }
            
            _log.Info($"{nameof(RegisterCollectionRequestAsync)}: Returning request ID {request.RequestId} to client app {request.ClientAppId}.");
            return request.RequestId;
        }

		private async Task SetDatatypeStateInternalAsync(DatatypeId datatypeId, DatatypeState state, UserRole role, CancellationToken ct)
		{
			using var _ = await _datatypeStatesAccess.AcquireWriterAsync(datatypeId, ct);
            await LockFreeSetDatatypeStateInternalAsync(datatypeId, state, role, ct);
		}

        private async Task LockFreeSetDatatypeStateInternalAsync(DatatypeId datatypeId, DatatypeState state, UserRole role, CancellationToken cancellationToken)
		{
			if (!_schedulerInitialized)
			{
				throw new DtpException($"Cannot call {nameof(SetDatatypeStateAsync)} before the scheduler has been started.");
			}
			else if (AvailableDatatypeMetadata is null)
			{
				throw new DtpException($"Cannot call {nameof(SetDatatypeStateAsync)} before the collectors have been started.");
			}
			if (GetMetadata(datatypeId) is not { } metadata)
			{
				throw new ArgumentException($"No metadata corresponds to id {datatypeId}", nameof(datatypeId));
			}

            // Get the previous state
            var previousState = _scheduler.GetDatatypeState(datatypeId);
            //to allow admin roles to change states of disabled datatypes
            if (previousState == DatatypeState.Disabled || state == DatatypeState.Disabled)
            {
                if (role != UserRole.Admin)
                {
                    throw new ConfigurationException($"A caller with role {role} cannot change a datatype from/to {DatatypeState.Disabled}");
                }
            }

            // Persist the state change to DB if this is the first time we are init the datatype after system startup in response to UA/Admin API Call
            if (role == UserRole.Admin) // Avoid overhead on every collection cycle when we go from dormantEnabled !
			{
				try
				{
					//If the DM's state change is not successful, throw the exception
					if (!await _instrumentationDm.UpdateDatatypeStateAsync(datatypeId, state, cancellationToken))
					{
						throw new DtpException("The admin state change was not persisted to the DB");
					}
				}
				catch (Exception e)
				{
					_log.Error(e, $"Failed to persist admin state change");
					throw;
				}

                // On admin request to change state
                // stop/remove active requests if there is at least 1 active request
                // disallow new requests until state change is resolved
                // inform Agent of this metadata so that it knows it now need to collect and notify clients
                if (metadata.Trigger == CollectionTrigger.LongCooked)
                {
                    await ControlRequestsAsync(metadata, state, cancellationToken);
                }
            }

            // Notify the scheduler of the change
            try
            {
                // Leave the timer scheduling intact if the datatype was already enabled and first requested by a client just prior
                // to the scheduler being initialized
                if (metadata.Trigger == CollectionTrigger.OnDemand &&
                    previousState == DatatypeState.Enabled &&
                    state == DatatypeState.Dormant &&
                    _scheduler.GetActiveCollectionRequestIds(datatypeId).Any())
                {
                    _log.Info($"Ignoring request for {metadata.Name} to become dormant as it is currently enabled with active requests");
                    return;
                }

                await _scheduler.SetDatatypeStateAsync(datatypeId, state, cancellationToken);
            }
            catch (Exception ex)
            {
                _log.Error($"Failed to change the state of datatype").Debug(datatypeId, ex);
                throw;
            }

            // fire the publisher notification before sending down to plugins
            if (DatatypeStateChanged is not null)
            {
                var args = new DatatypeStateChangedEventArgs(metadata.DatatypeId, previousState, state);
                await DatatypeStateChanged.SafeInvokeAsync(this, args);
            }

            // Notify Plugin of state change for plugin specific actions
            await NotifyPluginOfStateChangeAsync(metadata, state, previousState, cancellationToken);
        }
		#endregion
	}
}
