using Torritix.Client.Framework.Agent;
using Torritix.Client.Framework.Common;
using Torritix.Client.Framework.Common.Annotations;
using Torritix.Client.Framework.Interfaces;
using Torritix.TechHub.Common;
using Torritix.TechHub.Common.ConfigurationProfiles;
using Torritix.TechHub.Common.PluginInterfaces.Instrumentation;
using Torritix.TechHub.Common.Utilities.Extensions;
using Torritix.TechHub.Instrumentation.CollectionManager.Interfaces;
using Torritix.TechHub.Metadata;
using Torritix.TechHub.Sdk.Common.Identifiers;
using Torritix.TechHub.Sdk.Common.PluginInterfaces;
using Torritix.TechHub.Sdk.Common.PluginInterfaces.DataManager;
using Torritix.TechHub.Sdk.Common.Utilities.BaseClasses;
using Torritix.TechHub.Sdk.Common.Utilities.Extensions;
using Torritix.TechHub.Sdk.Common.Utilities.Helpers;
using Torritix.TechHub.Sdk.Exceptions;
using Torritix.TechHub.Sdk.Metadata;

// ReSharper disable InconsistentlySynchronizedField

namespace Torritix.TechHub.Instrumentation.CollectionManager
{
    /// <summary>
    /// Registers all available plugins and handles routing and scheduling of collection requests
    /// </summary>
    public sealed partial class CollectionManager : BaseMetadataAggregator<ICollector, ICollectionDatatypeMetadata>, ICollectionManager, IDatatypeStateManagement
    {
        /// <summary>
        /// Raised after a datatype's state has changed, before its collector is told.
        /// </summary>
        public event EventHandler<DatatypeStateChangedEventArgs>? DatatypeStateChanged;

        /// <summary>
        /// Sets a datatype's state on behalf of a caller with the given role.
        /// </summary>
        public async Task SetDatatypeStateAsync(DatatypeId datatypeId, DatatypeState state, UserRole role, CancellationToken cancellationToken)
        {
            await _notificationSupport.WaitForStartAsync(cancellationToken);

            await SetDatatypeStateInternalAsync(datatypeId, state, role, cancellationToken);
        }

        /// <summary>
        /// Gets the metadata of a datatype that a started collector owns.
        /// </summary>
        public Task<ICollectionDatatypeMetadata> GetDatatypeMetadataAsync(DatatypeId datatypeId, CancellationToken ct)
        {
            return Task.FromResult(GetMetadata(datatypeId) ?? throw new ArgumentException($"No datatype with ID {datatypeId} is defined.", nameof(datatypeId)));
        }

        /// <summary>
        /// Waits until the plug-in has started: its collectors, datatype states and scheduler are up.
        /// </summary>
        public Task WaitForStartAsync(CancellationToken cancellationToken) => _notificationSupport.WaitForStartAsync(cancellationToken);

        /// <summary>
        /// Handles state change by sending default collection requests and processing previously submitted collection requests
        /// </summary>
        /// <param name="metadata">The state changed datatype</param>
        /// <param name="newState">The target state of the datatype</param>
        /// <param name="cancellationToken">Indicates when a cancellation request occurs</param>
        /// <returns>Returns a task for this processing</returns>
        private async Task ControlRequestsAsync(ICollectionDatatypeMetadata metadata, DatatypeState newState, CancellationToken cancellationToken)
        {
            using var _ = DebugEx.TraceEntryAndExit();

            try
            {
                bool defaultsWereSubmitted = _defaultsSubmitted.TryGetValue(metadata.DatatypeId, out var result) && result;

                if (newState == DatatypeState.Active && !defaultsWereSubmitted)
                {
                    var data = new CollectionRequestData(_defaultAppId, metadata.DatatypeId, ItemId.All, metadata.DefaultCollectionInterval, Timeout.InfiniteTimeSpan);

                    // This starts a collection request.
                    // No need to associate this launch with StateChanged.
                    await _scheduler!.SubmitAsync(new CollectionRequest(this, data), cancellationToken);

                    _defaultsSubmitted[metadata.DatatypeId] = true;

                    _log.Info($"Successfully added default request for {metadata.Name}");
                }
                else if (newState == DatatypeState.Inactive && defaultsWereSubmitted)
                {
                    await _scheduler!.RemoveRequestsAsync(_defaultAppId, metadata.DatatypeId, ItemId.All, cancellationToken);

                    _defaultsSubmitted[metadata.DatatypeId] = false;

                    _log.Info($"Successfully removed default request for {metadata.Name}");
                }
                else if (newState == DatatypeState.Blocked)
                {
                    await _scheduler!.RemoveRequestsAsync(metadata.DatatypeId, ItemId.All, cancellationToken);

                    _defaultsSubmitted[metadata.DatatypeId] = false;

                    _log.Info($"Successfully removed all requests for {metadata.Name}");
                }
            }
            catch (Exception e)
            {
                _log.Error("Failed to perform an admin config operation").Debug(e, "Performing an admin config operation");

                throw;
            }
        }

        /// <summary>
        /// Notifies the datatype collecting plugin of a datatype state change
        /// </summary>
        /// <param name="metadata">The state changed datatype's metadata</param>
        /// <param name="newState">The target state of the datatype</param>
        /// <param name="previousState">The previous state of the datatype</param>
        /// <param name="ct">Indicates when a cancellation request occurs</param>
        /// <returns>Returns a task for this processing</returns>
        private async Task NotifyPluginOfStateChangeAsync(
            ICollectionDatatypeMetadata metadata,
            DatatypeState newState,
            DatatypeState previousState,
            CancellationToken ct)
        {
            var plugin = StartedPlugins.FirstOrDefault(p => p.GetSupportedDatatypes().Contains(metadata.DatatypeId))
                         ?? throw new ArgumentException($"Cannot find a plugin supporting a {metadata.Name} ({metadata.DatatypeId})");

            Task notification = (newState, previousState) switch
            {
                (DatatypeState.Active, _) => plugin.OnActivateAsync(metadata.DatatypeId, ct),
                (DatatypeState.Inactive, _) or
                    (DatatypeState.Blocked, _) => plugin.OnDeactivateAsync(metadata.DatatypeId, ct),
                _ => throw new ArgumentException($"Unknown datatype state {newState}")
            };

            await notification;
        }

        /// <summary>
        /// Gets the default cache age for a datatype's requests
        /// </summary>
        /// <param name="datatypeId">The datatype identifier</param>
        /// <param name="ct">Indicates when a cancellation request occurs</param>
        /// <returns>Returns a task for this lookup</returns>
        private async Task<TimeSpan> GetDefaultCollectionCacheAgeAsync(DatatypeId datatypeId, CancellationToken ct)
        {
            var metadata = await GetDatatypeMetadataAsync(datatypeId, ct);
            return metadata.DefaultCollectionInterval;
        }

        /// <summary>
        /// Gets the shortest collection cache age for a datatype's requests
        /// </summary>
        /// <param name="datatypeId">The datatype identifier</param>
        /// <param name="ct">Indicates when a cancellation request occurs</param>
        /// <returns>Returns a task for this lookup</returns>
        internal async Task<TimeSpan> GetShortestCollectionIntervalAsync(DatatypeId datatypeId, CancellationToken ct)
        {
            var metadata = await GetDatatypeMetadataAsync(datatypeId, ct);
            return metadata.ShortestCollectionInterval;
        }

        /// <summary>
        /// Gets a collection's trigger mechanism
        /// </summary>
        /// <param name="datatypeId">The datatype identifier</param>
        /// <param name="ct">Indicates when a cancellation request occurs</param>
        /// <returns>Returns a task for this lookup</returns>
        private async Task<CollectionTrigger> GetCollectionTriggerAsync(DatatypeId datatypeId, CancellationToken ct)
        {
            var metadata = await GetDatatypeMetadataAsync(datatypeId, ct);
            return metadata.Trigger;
        }

        /// <summary>
        /// Returns true if the elapsed time from the previous collection is shorter than the shortest collection interval
        /// </summary>
        /// <param name="clientAppId">The client application identifier</param>
        /// <param name="datatypeId">The datatype identifier</param>
        /// <param name="itemId">An optional instance identifier. The default is to specify all instances of the datatype</param>
        /// <param name="ct">The cancellation token</param>
        /// <returns>Returns true when the collection is deemed to be too frequent</returns>
        private async Task<bool> IsCollectionTooFrequentAsync(ClientAppId clientAppId, DatatypeId datatypeId, ItemId itemId, CancellationToken ct)
        {
            // Make sure we don't collect too frequently
            var currentTime = DateTimeOffset.UtcNow;
            var arguments = new CollectionRequestArguments(clientAppId, datatypeId, itemId);

            // No existing entry, just move on then
            if (_collectionDateTimeMap.TryGetValue(arguments, out var prevTime))
            {
                var throttleInterval = await GetShortestCollectionIntervalAsync(datatypeId, ct);
                var currentInterval = currentTime.Subtract(prevTime);

                if (currentInterval < throttleInterval)
                {
                    string requestDenied = $"Collection is Too Frequent. ShortestInterval Allowed: {throttleInterval}. Attempted Interval: {currentInterval}";

                    _log.Error(requestDenied).Debug($"{requestDenied} {clientAppId} {datatypeId} {itemId}");

                    return true;
                }
            }

            _collectionDateTimeMap[arguments] = currentTime;

            return false;
        }

        /// <summary>
        /// Loads datatype states from the persistent store
        /// </summary>
        /// <param name="cancellationToken">Indicates when a cancellation request occurs</param>
        /// <returns>Returns a task for this processing</returns>
        private async Task LoadDatatypeStatesAsync(CancellationToken cancellationToken)
        {
            if (_instrumentationDm is null)
            {
                throw new PluginNotReadyException("The Data Manager dependency has not been initialized yet");
            }

            if (AvailableDatatypeMetadata == null || !AvailableDatatypeMetadata.Any())
            {
                throw new PluginNotReadyException("The collectors have not been initialized yet");
            }

            var restrictedDatatypes = _datatypeCollectionRestrictions.GetRestrictedDatatypes();

            foreach (ICollectionDatatypeMetadata metadata in AvailableDatatypeMetadata)
            {
                try
                {
                    var datatypeState = await _instrumentationDm.LoadDatatypeStateAsync(metadata.DatatypeId, cancellationToken);

                    if (!EnumValidator.IsValid(datatypeState))
                    {
                        await _instrumentationDm.SaveIfNotFoundDatatypeStateAsync(
                            metadata.DatatypeId, metadata.Name, metadata.Version, metadata.DefaultState, cancellationToken);

                        datatypeState = metadata.DefaultState;
                    }

                    try
                    {
                        await _scheduler!.SetDatatypeStateAsync(metadata.DatatypeId, datatypeState, cancellationToken);
                    }
                    catch (Exception e)
                    {
                        _log.Error("Failed to store an initial datatype state").Debug(metadata.DatatypeId, e);
                        continue;
                    }

                    var currentState = _scheduler!.GetDatatypeState(metadata.DatatypeId);

                    _log.Trace(metadata.DatatypeId, $"{nameof(LoadDatatypeStatesAsync)}: added with state {currentState}!");

                    if (restrictedDatatypes.Contains(metadata.DatatypeId))
                    {
                        _log.Verbose(metadata.DatatypeId, "Throttled or blocked - a default request will not be submitted");
                        continue;
                    }

                    if (DatatypeStateChanged != null)
                    {
                        await DatatypeStateChanged.SafeInvokeAsync(this, new DatatypeStateChangedEventArgs(metadata.DatatypeId, default(DatatypeState), currentState));
                    }

                    await NotifyPluginOfStateChangeAsync(metadata, currentState, default(DatatypeState), cancellationToken);

                    // No long cooked datatype (one-shots or persisted) need default collections
                    if (metadata.Trigger != CollectionTrigger.LongCooked)
                    {
                        continue;
                    }

                    if (currentState == DatatypeState.Active)
                    {
                        var data = new CollectionRequestData(_defaultAppId, metadata.DatatypeId, ItemId.All, metadata.DefaultCollectionInterval, Timeout.InfiniteTimeSpan);

                        // This starts a collection request.
                        // No need to associate this launch with StateChanged.
                        await _scheduler!.SubmitAsync(new CollectionRequest(this, data), cancellationToken);

                        _defaultsSubmitted[metadata.DatatypeId] = true;
                    }
                }
                catch (Exception e)
                {
                    var msg = "Failed to load the datatype state.";
                    _log.Error(metadata.DatatypeId, msg).Debug(metadata.DatatypeId, e, msg);
                }
            }
        }

        /// <summary>
        /// Loads configuration profiles from the persistent store
        /// </summary>
        /// <param name="cancellationToken">Indicates when a cancellation request occurs</param>
        /// <returns>Returns a task for this processing</returns>
        private async Task LoadConfigurationProfilesAsync(CancellationToken cancellationToken)
        {
            if (_instrumentationDm is null)
            {
                throw new PluginNotReadyException("The Data Manager dependency has not been initialized yet");
            }

            var configurationProfiles = await _instrumentationDm.LoadConfigurationProfilesAsync(cancellationToken);
            var restrictedDatatypes = _datatypeCollectionRestrictions.GetRestrictedDatatypes();

            foreach (var profile in configurationProfiles)
            {
                if (profile.State == ProfileState.Active)
                {
                    foreach (var datatypeId in profile.DatatypeIds)
                    {
                        if (restrictedDatatypes.Contains(datatypeId))
                        {
                            _log.Verbose(datatypeId, "Throttled or blocked - a configuration profile request will not be submitted");
                            continue;
                        }

                        var metadata = GetMetadata(datatypeId) ?? throw new DtpException($"Stored profile {profile.ProfileName} with ID {profile.ProfileId} requests a datatype {datatypeId} that cannot be found by {nameof(CollectionManager)}");

                        try
                        {
                            // One shots won't have a collection request, but config profiles could contain one-shots.
                            if (metadata.Trigger != CollectionTrigger.LongCooked)
                            {
                                // Can't do a collection request for a one-shot datatype. Just set the state directly.
                                await SetDatatypeStateInternalAsync(metadata.DatatypeId, DatatypeState.Active, UserRole.Admin, cancellationToken);
                                continue;
                            }

                            var longCookedRequestData = new CollectionRequestData(new ClientAppId(profile.ProfileId.ToString()), datatypeId, ItemId.All, metadata.DefaultCollectionInterval, Timeout.InfiniteTimeSpan);

                            await RegisterCollectionRequestInternalAsync(longCookedRequestData, DatabaseBehavior.DoNotStore, cancellationToken);
                        }
                        catch (Exception e)
                        {
                            _log.Error($"Failed to submit configuration profile collection request for datatypeId {datatypeId}").Debug(e);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Handles the instrumentation data manager initialized event
        /// </summary>
        /// <remarks>The instrumentation data manager is where this collection manager obtains its settings so it can run</remarks>
        private async Task OnInstrumentationDataManagerInitializedAsync()
        {
            _retentionDuration = await _instrumentationDm!.GetRetentionDurationAsync();

            InitializePluginState(StartPlugins());

            InitializeDatatypeCollectionRestrictions();

            InitializeScheduler();

            if (_notificationSupport.InitializationConditionsMet())
            {
                _notificationSupport.SignalInitialization();
            }

            if (!_scheduler!.IsStarted())
            {
                StartScheduler();
            }

            if (_earlyDatatypeValueChangedEvents.IsValueCreated)
            {
                HandleEarlyEvents();
            }
        }

        private void InitializePluginState(List<ICollector> plugins)
        {
            RegisterPluginsAndMetadata(plugins);

            ThrowIfDuplicateDatatypes([.. AvailableDatatypeMetadata]);

            // Handle change events

            StartedPlugins.ForEach(p => { p.DatatypeValueChanged += OnDatatypeValueChanged; });
        }

        private List<ICollector> StartPlugins()
        {
            AgentPluginSourceHelper sources = new(_log, "Torritix.TechHub.Plugins.*Collector.dll");
            AgentPluginSourceHelper decisionTreeSources = new(_log, "Torritix.TechHub.Plugins.*Plugin.dll");

            var loaded = AgentInstance.Current.PluginManager.LoadPluginsFromSources<IAgentPlugin>(sources, decisionTreeSources);

            foreach (var plugin in loaded.Cast<IAgentPlugin>())
            {
                _log.Verbose($"Loaded plugin: {plugin.GetAgentPluginInfo().PluginName}");
            }

            var started = AgentInstance.Current.PluginManager.StartPlugins(loaded);

            foreach (var plugin in started.Cast<IAgentPlugin>())
            {
                _log.Verbose($"Started plugin: {plugin.GetAgentPluginInfo().PluginName}");
            }

            _log.Info($"{nameof(StartPlugins)}: Started {started.Count} plugins from {loaded.Count} loaded plugins.");

            return GetCollectorPluginsFromRegistry(started);
        }

        private void InitializeDatatypeCollectionRestrictions()
        {
            using var _ = DebugEx.TraceEntryAndExit();

            _datatypeCollectionRestrictions = DatatypeCollectionRestrictions.CreateAsync(_cps, _instrumentationDm, _log, _tokenSource.Token).GetAwaiter().GetResult();
        }

        private void InitializeScheduler()
        {
            LoadDatatypeStatesAsync(_tokenSource.Token).Wait(_tokenSource.Token);

            _scheduler!.AllDatatypeRequestsExpired += async (d) =>
                await SetDatatypeStateInternalAsync(d, DatatypeState.Inactive, UserRole.Admin, _tokenSource.Token);

            _schedulerInitialized = true;
        }

        private void StartScheduler()
        {
            LoadConfigurationProfilesAsync(_tokenSource.Token).Wait(_tokenSource.Token);
            LoadCollectionRequestsAsync(_tokenSource.Token).Wait(_tokenSource.Token);

            _log.Info("Starting scheduler...");
            _scheduler!.Start();
        }

        private void HandleEarlyEvents()
        {
            lock (_earlyDatatypeValueChangedEvents)
            {
                foreach (var (s, e) in _earlyDatatypeValueChangedEvents.Value)
                {
                    OnDatatypeValueChanged(s, e);
                }

                _earlyDatatypeValueChangedEvents.Value.Clear();
            }
        }

        private void OnBaseInitializationStateChanged(object? s, InitializationStateEventArgs e)
        {
            OnBaseInitialized(e.CurrentState);
        }

        /// <summary>
        /// Gets the current datatype restrictions
        /// </summary>
        /// <remarks>Blocks requests to await initialization - async to use slim lock</remarks>
        /// <param name="ct">The cancellation token</param>
        /// <returns>The task awaited.</returns>
        /// <exception cref="OperationCanceledException"></exception>
        public async Task<DatatypeRestrictions> GetCurrentDatatypeRestrictionsAsync(CancellationToken ct)
        {
            await _notificationSupport.WaitForStartAsync(ct);

            return new(_datatypeCollectionRestrictions.ThrottledDatatypes, _datatypeCollectionRestrictions.BlockedDatatypes);
        }
    }
}
