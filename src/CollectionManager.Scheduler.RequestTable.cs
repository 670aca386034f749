using System.Buffers.Binary;
using System.Diagnostics;
using Torritix.Client.Framework.Common.Annotations;
using Torritix.TechHub.Common.PluginInterfaces.Instrumentation;
using Torritix.TechHub.Datatypes;
using Torritix.TechHub.DataManager.Interfaces;
using Torritix.TechHub.Instrumentation.CollectionManager.Interfaces;
using Torritix.TechHub.Metadata;
using Torritix.TechHub.Sdk.Common.Identifiers;
using Torritix.TechHub.Sdk.Common.PluginInterfaces;
using Torritix.TechHub.Sdk.Common.PluginInterfaces.DataManager;
using Torritix.TechHub.Sdk.Common.Utilities.Extensions;
using Torritix.TechHub.Sdk.Common.Utilities.Helpers;
using Torritix.TechHub.Sdk.Common.Utilities.Logging;
using Torritix.TechHub.Sdk.Exceptions;
using Newtonsoft.Json;

namespace Torritix.TechHub.Instrumentation.CollectionManager;

public sealed partial class CollectionManager
{
    /// <summary>
    /// Gets passed to the <see cref="CollectionManager"/>'s constructor, where we cast it
    /// back to a <see cref="Scheduler"/>.
    /// </summary>
    public partial interface IScheduler : IPlugin;

    /// <summary>
    /// Provides scheduling capabilities for collection requests.
    /// </summary>
    private sealed partial class Scheduler : DebugExProperty, IScheduler, IDisposable
    {
        /// <summary>
        /// Removes collection requests for the specified client app id, for all datatypes.
        /// </summary>
        /// <param name="clientAppId">The unique ID of the client app whose requests are to be removed.</param>
        /// <param name="itemId">ID of the item whose requests are to be removed, or <see cref="ItemId.All"/> to remove the requests of all items.</param>
        internal void HandleRemoveCollectionRequests(ClientAppId clientAppId, ItemId itemId)
        {
            _log.Debug($"Removing client {clientAppId} all datatypes requests");
            if (!_collectionRequests.Where(kvp =>
                        (itemId.IsAll || kvp.Key.ItemId == itemId) &&
                        kvp.Value.ContainsKey(clientAppId))
                    .Select(kvp => kvp.Value)
                .All(d =>
                {
                    if (!d.Remove(clientAppId, out CollectionRequest? request))
                        return false;
                    try
                    {
                        request.Stop();
                    }
                    catch (Exception ex)
                    {
                        _log.Warning($"Failed while disposing a collection request with id {request.RequestId}: {ex}");
                    }

                    return true;
                }))
            {
                throw new DtpException("Failed to remove some requests from the scheduler");
            }
        }

        /// <summary>
        /// Removes collection requests for the specified client app id, filtered by the valid arguments.
        /// </summary>
        /// <param name="clientAppId">The unique ID of the client app whose requests are to be removed.</param>
        /// <param name="datatypeId">ID of the datatype whose collection requests are to be removed, or <see cref="DatatypeId.All"/> to remove all datatype requests.</param>
        /// <param name="itemId">ID of the item held by the datatype (when applicable) to be run, or <see cref="ItemId.All"/> to run all of the datatype's items.</param>
        internal void HandleRemoveCollectionRequests(
            ClientAppId clientAppId,
            DatatypeId datatypeId,
            ItemId itemId)
        {
            if (!_collectionRequests.Where(kvp =>
                        kvp.Key.DatatypeId == datatypeId &&
                        (itemId.IsAll || kvp.Key.ItemId == itemId) &&
                        kvp.Value.ContainsKey(clientAppId))
                    .Select(kvp => kvp.Key)
                    .All(RemoveRequest))
            {
                throw new DtpException("Failed to remove some requests from the scheduler");
            }

            return;

            // Removes the client's request from the request key and stops it; the key and the other clients' requests stay.
            bool RemoveRequest(RequestKey k)
            {
                if (!_collectionRequests.TryGetValue(k, out Dictionary<ClientAppId, CollectionRequest>? clientRequests)
                    || !clientRequests.Remove(clientAppId, out CollectionRequest? x))
                    return false;

                try
                {
                    x.Stop();
                }
                catch (Exception ex)
                {
                    _log.Warning($"Failed while disposing a collection request with id {x.RequestId}: {ex}");
                }

                return true;
            }
        }

        /// <summary>
        /// Removes collection requests for a specific datatype.
        /// </summary>
        /// <param name="datatypeId">ID of the datatype whose collection requests are to be removed, or <see cref="DatatypeId.All"/> to remove all datatype requests.</param>
        /// <param name="itemId">ID of the item held by the datatype (when applicable) to be run, or <see cref="ItemId.All"/> to run all of the datatype's items.</param>
        internal void HandleRemoveCollectionRequests(
            DatatypeId datatypeId,
            ItemId itemId)
        {
            if (!_collectionRequests.Where(kvp =>
                        kvp.Key.DatatypeId == datatypeId &&
                        (itemId.IsAll || kvp.Key.ItemId == itemId))
                    .Select(kvp => kvp.Key)
                    .All(RemoveRequest))
            {
                throw new DtpException("Failed to remove some requests from the scheduler");
            }

            return;

            // Removes the request key and stops the collection operations of all its client requests.
            bool RemoveRequest(RequestKey k)
            {
                if (!_collectionRequests.TryRemove(k, out Dictionary<ClientAppId, CollectionRequest>? clientRequests))
                    return false;

                clientRequests.Values.ForEach(x =>
                {
                    try
                    {
                        x.Stop();
                    }
                    catch (Exception ex)
                    {
                        _log.Warning($"Failed while disposing a collection request with id {x.RequestId}: {ex}");
                    }
                });

                return true;
            }
        }

        /// <summary>
        /// Gets the entries matching the specified datatype id and consolidate their ClientAppId.
        /// </summary>
        /// <param name="datatypeId"></param>
        /// <returns></returns>
        internal IEnumerable<ClientAppId> HandleGetClientAppIdsByDatatypeId(
            DatatypeId datatypeId)
        {
            return _collectionRequests.TryGetValue(new RequestKey(datatypeId, ItemId.All), out Dictionary<ClientAppId, CollectionRequest>? value) is false ? [] : value.Keys;
        }

        /// <summary>
        /// Gets the entries matching the specified datatype id and consolidate their ClientAppId.
        /// </summary>
        /// <param name="datatypeId">The datatype id to query for.</param>
        /// <param name="itemId">The item id to query for.</param>
        /// <returns>An <see cref="IEnumerable{ClientAppId}"/> containing all the client app ids registered for the datatype in question.</returns>
        internal IEnumerable<ClientAppId> HandleGetClientAppIdsByDatatypeId(
            DatatypeId datatypeId,
            ItemId itemId)
        {
            return itemId.IsSpecific && _collectionRequests.TryGetValue(new RequestKey(datatypeId, itemId), out Dictionary<ClientAppId, CollectionRequest>? value) ? value.Keys.Concat(GetAllItemsClientAppIds()) : GetAllItemsClientAppIds();

            IEnumerable<ClientAppId> GetAllItemsClientAppIds()
            {
                return _collectionRequests.TryGetValue(new RequestKey(datatypeId, ItemId.All), out Dictionary<ClientAppId, CollectionRequest>? value) ? value.Keys : [];
            }
        }

        /// <summary>
        /// Creates a new request dictionary holding the given request.
        /// </summary>
        /// <param name="key">The key containing the datatype ID and item ID to find (and possibly override) a request.</param>
        /// <param name="request">The request for collection.</param>
        /// <returns>The updated request dictionary object.</returns>
        internal Dictionary<ClientAppId, CollectionRequest> UpdateCollectionRequests(
            RequestKey key,
            CollectionRequest request)
        {
            const string methodName = nameof(UpdateCollectionRequests);

            // Adds the first request (will never have a duplicate request, guaranteed)
            Dictionary<ClientAppId, CollectionRequest> newDictionary = new() { { request.ClientAppId, request } };
            _log.Verbose($"{methodName}: Creating entry for client app {request.ClientAppId} request {request.RequestId} for datatype {request.DatatypeMetadata.Name}.");

            return newDictionary;
        }

        /// <summary>
        /// Adds a request to an existing <see cref="CollectionRequest"/> dictionary.
        /// </summary>
        /// <param name="key">The key containing the datatype ID and item ID to find (and possibly override) a request.</param>
        /// <param name="request">The request for collection.</param>
        /// <param name="clientRequests">The existing <see cref="CollectionRequest"/> dictionary.</param>
        /// <returns>The updated request dictionary object.</returns>
        internal Dictionary<ClientAppId, CollectionRequest> UpdateCollectionRequests(
            RequestKey key,
            CollectionRequest request,
            Dictionary<ClientAppId, CollectionRequest> clientRequests)
        {
            const string methodName = nameof(UpdateCollectionRequests);

            // Duplicate request
            if (clientRequests.ContainsKey(request.ClientAppId))
            {
                throw new DuplicateRequestException($"Request exists for {request.DatatypeId} and {request.ItemId}");
            }

            // Update request (new request)
            clientRequests[request.ClientAppId] = request;
            _log.Verbose($"{methodName}: Updating entry for client app {request.ClientAppId} request {request.RequestId} for datatype {request.DatatypeMetadata.Name}.");

            return clientRequests;
        }
    }
}
