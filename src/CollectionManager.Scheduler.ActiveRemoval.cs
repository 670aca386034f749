/*
 * Removes scheduled work in two layers: active collection requests, which are taken out of their
 * table and stopped through Remove, and active collection operations, which are taken out and
 * disposed. Each overload matches entries by a different mix of client, datatype and item, where
 * an item that IsAll matches every item. The async wrappers in the evaluation file acquire the
 * matching per-datatype access lock before calling these methods. DescribeRequest separately turns
 * the same three filters into readable text.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Torritix.Client.Framework.Common;
using Torritix.Client.Framework.Common.Annotations;
using Torritix.TechHub.Common.PluginInterfaces.Instrumentation;
using Torritix.TechHub.Common.Utilities.Extensions;
using Torritix.TechHub.Common.Utilities.Helpers;
using Torritix.TechHub.DataManager.Interfaces;
using Torritix.TechHub.Instrumentation.CollectionManager.Interfaces;
using Torritix.TechHub.Metadata;
using Torritix.TechHub.Sdk.Common.Identifiers;
using Torritix.TechHub.Sdk.Common.PluginInterfaces.DataManager;
using Torritix.TechHub.Sdk.Common.Utilities.BaseClasses;
using Torritix.TechHub.Sdk.Common.Utilities.Helpers;
using Torritix.TechHub.Sdk.Common.Utilities.Logging;
using Torritix.TechHub.Sdk.Exceptions;

namespace Torritix.TechHub.Instrumentation.CollectionManager;

public sealed partial class CollectionManager :
    BaseMetadataAggregator<ICollector, ICollectionDatatypeMetadata>,
    ICollectionManager
{
    private sealed partial class Scheduler : DebugExProperty, IScheduler, IDisposable
    {
        /// <summary>
        /// Produce a string that describes what the request parameters mean
        /// </summary>
        internal static string DescribeRequest(ClientAppId? clientAppId, DatatypeId? datatypeId, ItemId itemId)
        {
            // Builds the phrase piece by piece; for example an application id, no datatype and a
            // specific item yield: made by application <app> for all Datatypes whose Item is
            // "<item>".
            var result = new System.Text.StringBuilder();

            if (clientAppId != null)
            {
                result.Append($"made by application {clientAppId} for ");
            }

            // A null datatype reads as all Datatypes; otherwise the name comes from
            // DatatypeNameResolver rather than the raw id.
            result.Append(datatypeId == null ? "all Datatypes"
                                             : DatatypeNameResolver.GetName(datatypeId));

            // Only a specific item adds a clause, so an item meaning all items leaves the text
            // ending at the datatype part.
            if (itemId.IsSpecific)
            {
                result.Append($" whose Item is \"{itemId}\"");
            }

            return result.ToString();
        }



        /// <summary>
        /// Remove active collection requests active by a specific client.
        /// Could do all data types, all instances, or something specific.
        /// </summary>
        private void HandleRemoveActiveCollectionRequests(ClientAppId clientAppId, DatatypeId datatypeId, ItemId itemId)
        {
            _log.Debug(datatypeId, $"Removing client {clientAppId} datatype {datatypeId} item {itemId} request");

            // Matches on datatype, on item unless itemId IsAll, and on the owning client stored in
            // the request value. All calls Remove for each matched key and stops at the first one
            // that returns false, which leads to the exception.
            if ( !_activeCollectionRequests.Where(kvp => kvp.Key.DatatypeId == datatypeId
                                                      && (itemId.IsAll || kvp.Key.ItemId == itemId)
                                                      && kvp.Value.ClientAppId == clientAppId)
                                           .Select(kvp => kvp.Key)
                                           .All(Remove) )
            {
                throw new DtpException("Failed to remove some requests from the scheduler");
            }
        }

        /// <summary>
        /// Remove active collection requests for a specific data type.
        /// Could do all instances, or something specific.
        /// </summary>
        private void HandleRemoveActiveCollectionRequests(DatatypeId datatypeId, ItemId itemId)
        {
            // Same filtering without the client check, so matching requests from every client for
            // this datatype and item are removed.
            if (!_activeCollectionRequests.Where(kvp => kvp.Key.DatatypeId == datatypeId
                                                        && (itemId.IsAll || kvp.Key.ItemId == itemId))
                                          .Select(kvp => kvp.Key)
                                          .All(Remove))
            {
                throw new DtpException("Failed to remove some requests from the scheduler");
            }
        }

        /// <summary>
        /// Remove all requests for a specific client.
        /// </summary>
        private void HandleRemoveActiveCollectionRequests(ClientAppId clientAppId, ItemId itemId)
        {
            _log.Debug($"Removing client {clientAppId} all datatypes requests");

            // Filters only on client and item, covering every datatype that client has an active
            // request for.
            if ( !_activeCollectionRequests.Where(kvp => kvp.Value.ClientAppId == clientAppId
                                                      && (itemId.IsAll || kvp.Key.ItemId == itemId))
                                           .Select(kvp => kvp.Key)
                                           .All(Remove) )
            {
                throw new DtpException("Failed to remove some requests from the scheduler");
            }
        }

        /// <summary>
        /// Remove and dispose one request.
        /// </summary>
        private bool Remove(RequestKey k)
        {
            // TryRemove is the deciding step: the method returns false only when the key is no
            // longer in the table.
            if ( _activeCollectionRequests.TryRemove(k, out var request) )
            {
                try
                {
                    // A failure in Stop is logged and swallowed; the entry is already gone from
                    // the table, so the method still reports success.
                    request.Stop();
                }
                catch (Exception ex)
                {
                    _log.Warning($"Failed while disposing an active collection request with id {request.RequestId}: {ex}");
                }

                return true;
            }

            return false;
        }


        private void HandleRemoveCollectionOperations(ClientAppId clientAppId, DatatypeId datatypeId, ItemId itemId)
        {
            Func<KeyValuePair<RequestKey, CollectionOperation>, bool> isOperationToRemove = null;

            // The match predicate is built once; with IsAll the item is not compared, otherwise
            // the request's ItemId must equal itemId as well.
            if (itemId.IsAll)
            {
                isOperationToRemove = kvp => kvp.Key.DatatypeId == datatypeId
                           && kvp.Value.Request.ClientAppId == clientAppId;
            }
            else
            {
                isOperationToRemove = kvp => kvp.Key.DatatypeId == datatypeId
                           && kvp.Value.Request.ClientAppId == clientAppId
                           && kvp.Value.Request.ItemId == itemId;
            }

            // The query is lazy, so Any and the loop below each enumerate the table afresh with
            // the same filter.
            var opsToRemove = _activeCollectionOperations.Where(isOperationToRemove)
                                                         .Select(kvp => (kvp.Key, kvp.Value));

            if (opsToRemove == default  ||  !opsToRemove.Any())
            {
                _log.Info(datatypeId, $"There was no active operation for datatype {datatypeId}, itemId {itemId} by client {clientAppId}");
                return;
            }

            foreach ( var (requestKey, collectionOperation) in opsToRemove )
            {
                // An operation is disposed only when this call actually removed it; if TryRemove
                // fails the error is logged and the loop moves on without disposing.
                if ( !_activeCollectionOperations.TryRemove(requestKey, out _) )
                {
                    _log.Error("Failed to remove an active operation");
                    continue;
                }

                collectionOperation?.Dispose();
            }
        }

        private void HandleRemoveCollectionOperations(ClientAppId clientAppId)
        {
            // Matches every operation whose request belongs to the client, across all datatypes
            // and items.
            var opsToRemove = _activeCollectionOperations.Where(kvp => kvp.Value.Request.ClientAppId == clientAppId)
                                                         .Select(kvp => (kvp.Key, kvp.Value));

            if (opsToRemove != default  &&  opsToRemove.Any())
            {
                foreach ( var (requestKey, collectionOperation) in opsToRemove )
                {
                    if ( !_activeCollectionOperations.TryRemove(requestKey, out _) )
                    {
                        _log.Error("Failed to remove an active operation");
                        continue;
                    }

                    collectionOperation?.Dispose();
                }
            }
        }

        private void HandleRemoveCollectionOperations(DatatypeId datatypeId, ItemId itemId)
        {
            // Looks up a single entry by the exact key built from datatype and item instead of
            // filtering, so no client check applies.
            var key = new RequestKey(datatypeId, itemId);

            // Both a missing key and a null stored operation leave the table untouched.
            if ( _activeCollectionOperations.TryGetValue(key, out var op)  &&  op != null )
            {
                if ( !_activeCollectionOperations.TryRemove(key, out _) )
                {
                    _log.Error("Failed to remove an active operation");
                    return;
                }

                op?.Dispose();
            }
        }
    }
}
