/*
 * Fulfills one collection request and checks its settings. FulfillAsync holds a reader lock on the
 * datatype's state while it asks the owning collector for items. It then stamps the items with
 * plugin and collection identity and the interval, stores any attached secure files, updates the
 * cache and saves the items to the DataManager. WatchExpiry and Stop share the _cts token: Stop
 * cancels the pending expiry delay, which still ends in the onExpiry callback. The static helpers
 * resolve a datatype's metadata and collector and reject bad timing or trigger combinations.
 */
using Torritix.Client.Framework.Common;
using Torritix.Client.Framework.Common.Annotations;
using Torritix.Client.Framework.Interfaces;
using Torritix.TechHub.Common;
using Torritix.TechHub.Common.PluginInterfaces.Instrumentation;
using Torritix.TechHub.Common.Utilities.Extensions;
using Torritix.TechHub.Datatypes;
using Torritix.TechHub.DataManager.Interfaces;
using Torritix.TechHub.Instrumentation.CollectionManager.Interfaces;
using Torritix.TechHub.Metadata;
using Torritix.TechHub.Sdk.Common.Identifiers;
using Torritix.TechHub.Sdk.Common.PluginInterfaces;
using Torritix.TechHub.Sdk.Common.PluginInterfaces.DataManager;
using Torritix.TechHub.Sdk.Common.Utilities.BaseClasses;
using Torritix.TechHub.Sdk.Common.Utilities.Helpers;
using Torritix.TechHub.Sdk.Common.Utilities.Logging;
using Torritix.TechHub.Sdk.Exceptions;
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Torritix.TechHub.Instrumentation.CollectionManager
{
	public sealed partial class CollectionManager : BaseMetadataAggregator<ICollector, ICollectionDatatypeMetadata>, IAgentPlugin, IFrameworkPlugin, ICollectionManager, IInitializationNotificationSupport, IDatatypeRestrictions, IMetadataAggregator<ICollectionDatatypeMetadata>, IDatatypeStateManagement
	{
		public sealed partial class CollectionRequest : ICollectionRequest
		{
			/// <summary>
			/// Every item gets the same collectionId, so all items from one fulfillment share the
			/// single CollectionId.New() value they are given.
			/// </summary>
			internal static void PopulateItemProperties(IEnumerable<ICollectionDatatypeItem> items, Guid pluginId, Version pluginVersion, CollectionId collectionId) {
				foreach (ICollectionDatatypeItem item in items) {
					item.CollectionId = collectionId;
					item.PluginId = pluginId;
					item.PluginVersion = pluginVersion;
				}
			}

			internal static void PopulateItemTemporalSpecifics(IEnumerable<ICollectionDatatypeItem> items, TimeSpan interval) {
				// A zero interval becomes null, so a one-shot request leaves Interval unset. For
				// example, TimeSpan.Zero gives null and 5 minutes stays 5 minutes.
				TimeSpan? itemInterval = interval == default ? null : interval;
				foreach (ICollectionDatatypeItem item in items) {
					item.Interval = itemInterval;
				}
			}

			/// <summary>
			/// The order is: collect, stamp, store files, update the cache, then save. Only the
			/// CollectData call is timed, and the finally block logs that time on success and
			/// failure alike.
			/// </summary>
			public async Task<List<ICollectionDatatypeItem>> FulfillAsync(CancellationToken ct) {
				Performance performance = new Performance();
				try {
					// Acquire reader lock on the datatype state during collection
					using (await CollectionManager._datatypeStatesAccess.AcquireReaderAsync(DatatypeId, ct))
					{
						var items = performance.MeasureExecution(() => Collector.CollectData(_requestData.DatatypeId, _requestData.ItemId, ct));
						// An empty result returns before stamping, so nothing is saved and
						// UpdateDatatypeCache is not called.
						if (!items.Any()) {
							return items;
						}
						PopulateItemProperties(items, DatatypeMetadata.PluginId, DatatypeMetadata.PluginVersion, CollectionId.New());
						PopulateItemTemporalSpecifics(items, Interval);

						// Files are stored before the save, and a failed file is only logged, so
						// the items are still saved.
						await StoreSecureFilesystemItems(items, ct);

						UpdateDatatypeCache?.Invoke(_requestData.DatatypeId, items);

						Log.Trace(_requestData.DatatypeId, $"{nameof(FulfillAsync)}: Received {Enum.GetName(typeof(CollectionReason), _requestData.Reason)} result: {JsonConvert.SerializeObject(items, Formatting.Indented)}");

						// With no GetRequestingAppIds delegate, each item is credited only to this
						// request's own ClientAppId.
						var collectionItems = items.Select(i => new ItemAndAppIds<ICollectionDatatypeItem>(i,
							GetRequestingAppIds == null ? new[] { ClientAppId } : GetRequestingAppIds(DatatypeId, i.ItemId)));
						await DataManager.SaveCollectionDatatypeAsync(_requestData.DatatypeId, collectionItems, _requestData.Reason, ct);

						Log.Trace(_requestData.DatatypeId, $"{nameof(FulfillAsync)}: Saved {Enum.GetName(typeof(CollectionReason),_requestData.Reason)} {DatatypeMetadata.Name} results to the DataManager.");

						return items;
					}
				}
				catch (OperationCanceledException e) when (e.CancellationToken == ct) {
					// Only a cancellation raised by this ct is logged here. Any other
					// OperationCanceledException matches neither filter and propagates without a
					// log entry.
					Log.Warning(_requestData.DatatypeId, $"request {_requestData.RequestId} has been canceled");
					throw;
				}
				catch (Exception e) when (e is not OperationCanceledException) {
					string errorMessage = $"Failed to collect ({Enum.GetName(typeof(CollectionReason), _requestData.Reason)} trigger)";
					// The request id is added to the message only when one was set.
					if (_requestData.RequestId != default) {
						errorMessage += $" request {_requestData.RequestId}";
					}
					Log.Error(_requestData.DatatypeId, errorMessage)
						.Debug(_requestData.DatatypeId, e, errorMessage);
					throw;
				}
				finally {
					Log.Trace(_requestData.DatatypeId, $"{nameof(Performance)}: Execution of collection: {performance.ExecutionTimeSpan.TotalMilliseconds} ms");
				}

				async Task StoreSecureFilesystemItems(IEnumerable<ICollectionDatatypeItem> items, CancellationToken ct) {
					// Without a file store the attached files are skipped, but FulfillAsync still
					// goes on to save the items.
					if (SecureFileStorePlugin == null) {
						Log.Error("Unexpected null SecureFileStorePlugin.");
						return;
					}

					// Items that are not ISecureFilesystemItemProvider, or whose list is null or
					// empty, are filtered out. Each (id, path) pair is stored on its own, so one
					// failure does not stop the rest.
					foreach (var (secureFileId, path) in items.Where(item => item is ISecureFilesystemItemProvider provider && (provider.SecureFilesystemItems?.Count() ?? 0) != 0)
					                                         .SelectMany(item => ((ISecureFilesystemItemProvider)item).SecureFilesystemItems)) {
						try
						{
							await SecureFileStorePlugin.StoreFileAsync(secureFileId, path, MaximumSecureFilesystemItemRetention, ct);	
						}
						catch (Exception e)
						{
							var message = $"While persisting {DatatypeId} datatype associated files.";
							Log.Error(message)
								.Debug(e, $"{message} (fileId({secureFileId}), path(\"{path}\")");
						}
					}
				}
			}

			/// <summary>
			/// An expiry task is started only for a positive, finite Duration. Zero, infinite or
			/// MaxValue durations start no task, and onExpiry is never called for them.
			/// </summary>
			public void WatchExpiry(Func<CollectionRequest, Task> onExpiry) {
				ArgumentNullException.ThrowIfNull(onExpiry, nameof(onExpiry));

				// Only setup an expiry task if the duration is set to a value requiring
				// the request to be canceled after a given amount of time.
				if (Duration > TimeSpan.Zero &&
				    Duration != Timeout.InfiniteTimeSpan &&
				    Duration != TimeSpan.MaxValue) {
					_expirationTask = WatchExpiryAsync();

					async Task WatchExpiryAsync() {
						try {
							// Stop cancels _cts, which ends this delay early. That cancellation is
							// swallowed, so onExpiry runs after a timeout and after a stop alike.
							await Task.Delay(Duration, _cts.Token);
						}
						catch (OperationCanceledException) {
							// Treat a cancellation as expiration as well
						}
						catch (Exception e) {
							Log.Error(DatatypeId, e, $"Exception waiting for request {RequestId} expiration");
						}
						

						await onExpiry(this);
					}
				}
			}

			private static ICollectionDatatypeMetadata GetMetadata(CollectionManager collectionManager, DatatypeId datatypeId) {
				// Takes the first metadata with a matching DatatypeId. A null manager, a null list
				// or no match all lead to an ArgumentException.
				ICollectionDatatypeMetadata metadata = collectionManager?.AvailableDatatypeMetadata?.FirstOrDefault(m => m?.DatatypeId == datatypeId);
				return metadata ?? throw new ArgumentException($"No datatype with ID {datatypeId} is defined.", nameof(datatypeId));
			}

			private static ICollector GetCollector(CollectionManager collectionManager, ICollectionDatatypeMetadata metadata) {
				// The collector is matched by its plugin GUID equal to the metadata's PluginId,
				// not by the datatypes it lists.
				return collectionManager?.StartedPlugins?
					        .FirstOrDefault(collector => collector?.GetAgentPluginInfo()?.PluginGuid == metadata.PluginId)
				       ?? throw new ArgumentException($"No plugin owning datatype ID {metadata.DatatypeId} could be found.", nameof(metadata));
			}

			/// <summary>
			/// Intervals or durations below their minimums throw. An interval above
			/// maximumInterval, or a duration shorter than the datatype's shortest interval, only
			/// logs that the request will collect once. Timeout.InfiniteTimeSpan is exempt from
			/// both duration checks.
			/// </summary>
			private void ValidateTemporalParams(ICollectionDatatypeMetadata metadata, TimeSpan interval, TimeSpan duration, TimeSpan maximumInterval) {
				if (interval < MinimumCollectionInterval) {
					throw new InvalidIntervalException($"The specified collection interval {interval} is shorter than {MinimumCollectionInterval} second(s).");
				}

				if (interval > maximumInterval)
				{
					Log.Warning(metadata.DatatypeId, $"The request interval is too big ({interval} > {maximumInterval}) so it will only collect once.");
				}

				if (duration < MinimumCollectionDuration && duration != Timeout.InfiniteTimeSpan) {
					throw new InvalidIntervalException($"The requested collection duration {duration} is shorter than {MinimumCollectionDuration} second(s).");
				}

				// Blocks synchronously on the async lookup. A zero shortest interval turns this
				// check off. For example, with a shortest interval of 30 s, a 10 s interval throws
				// DisallowedIntervalException.
				var shortestCollectionInterval = CollectionManager.GetShortestCollectionIntervalAsync(metadata.DatatypeId, CancellationToken.None).GetAwaiter().GetResult();
				if (shortestCollectionInterval != default && interval < shortestCollectionInterval) {
					throw new DisallowedIntervalException($"The specified collection interval {interval} is shorter than the minimum allowed interval {shortestCollectionInterval} for requested datatype {metadata.DatatypeId}.");
				}

				if (metadata.ShortestCollectionInterval != default && duration != Timeout.InfiniteTimeSpan && duration < metadata.ShortestCollectionInterval) {
					Log.Warning(metadata.DatatypeId, $"The request duration is too short ({duration} < {metadata.ShortestCollectionInterval}) so it will only collect once.");
				}
			}

			private static void ValidateReason(ICollectionDatatypeMetadata metadata, CollectionReason reason) {
				// OnDemand datatypes accept only OnDemand reasons. TimeDriven and EventDriven
				// datatypes accept their own reason or OnDemand. Any other trigger, such as
				// LongCooked, accepts every reason. For example, an EventDriven datatype asked
				// with a TimeDriven reason throws.
				if ((metadata.Trigger == CollectionTrigger.OnDemand && reason != CollectionReason.OnDemand)
				    || (metadata.Trigger == CollectionTrigger.TimeDriven && reason != CollectionReason.TimeDriven && reason != CollectionReason.OnDemand)
				    || (metadata.Trigger == CollectionTrigger.EventDriven && reason != CollectionReason.EventDriven && reason != CollectionReason.OnDemand)) {
					var triggerName = Enum.GetName(typeof(CollectionTrigger), metadata.Trigger);
					var reasonName = Enum.GetName(typeof(CollectionReason), reason);
					throw new DtpException($"The {triggerName} triggered \"{metadata.Name}\" datatype cannot be collected using a {reasonName} trigger.");
				}
			}

			public void Stop() {
				// Cancelling _cts ends the expiry wait, so a watched request then runs its
				// onExpiry callback.
				_cts.Cancel();
			}
		}
	}
}
