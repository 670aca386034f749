/*
 * Declares the scheduling contract the collection manager relies on, along with a callback type
 * and a small private enum. Requests go in through SubmitAsync and come out through the removal
 * overloads, which filter by client, datatype and item, or through RemoveRequestByIdAsync for a
 * single request. The remaining query members report per-datatype state and the active request
 * ids. The scheduler has a lifecycle: Start and Stop toggle what IsStarted reports, and both
 * events are described as raised only while the scheduler is started. Implementations are
 * IDisposable, so whoever creates the scheduler is responsible for disposing it once collection is
 * finished.
 */
using Torritix.TechHub.Sdk.Common.Identifiers;
using Torritix.TechHub.Sdk.Metadata;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Torritix.TechHub.Instrumentation.CollectionManager
{
    public sealed partial class CollectionManager
    {
        /// <summary>
        /// Callback to signal collection manager that results from a request are expires
        /// </summary>
        /// <param name="datatypeId">The datatype whose requests expired</param>
        public delegate Task DatatypeRequestsExpiredCallback(DatatypeId datatypeId);

        /// <summary>
        /// Scheduling interface
        /// </summary>
        public partial interface IScheduler : IDisposable
        {
            /// <summary>
            /// Submits a collection request to the scheduler
            /// </summary>
            /// <param name="request">The collection request</param>
            /// <param name="cancellationToken">Operation cancellation token</param>
            /// <returns>Task to track progress</returns>
            Task SubmitAsync(CollectionRequest request, CancellationToken cancellationToken);

            /// <summary>
            /// Removes requests from the scheduler
            /// </summary>
            /// <param name="clientAppId">The client application ID whose requests to remove</param>
            /// <param name="itemId">The item ID of the collection requests to remove.</param>
            /// <param name="ct">A cancellation token to use when interacting with the scheduler.</param>
            Task RemoveRequestsAsync(ClientAppId clientAppId, ItemId itemId, CancellationToken ct);

            /// <summary>
            /// Removes requests from the scheduler
            /// </summary>
            /// <param name="datatypeId">The datatype ID whose requests to remove</param>
            /// <param name="itemId">The item ID of the collection requests for the client.</param>
            /// <param name="ct">A cancellation token to use when interacting with the scheduler.</param>
            Task RemoveRequestsAsync(DatatypeId datatypeId, ItemId itemId, CancellationToken ct);

            /// <summary>
            /// Removes requests from the scheduler
            /// </summary>
            /// <param name="clientAppId">The application client ID whose requests to remove</param>
            /// <param name="datatypeId">The datatype ID whose requests to remove</param>
            /// <param name="itemId">The item ID of the collection requests to remove.</param>
            /// <param name="ct">A cancellation token to use when interacting with the scheduler.</param>
            Task RemoveRequestsAsync(ClientAppId clientAppId, DatatypeId datatypeId, ItemId itemId, CancellationToken ct);

            /// <summary>
            /// Removes a specific request by ID
            /// </summary>
            /// <param name="requestId">The request ID to remove</param>
            /// <param name="cancellationToken">Operation cancellation token</param>
            /// <returns>The task being waited on</returns>
            Task RemoveRequestByIdAsync(CollectionRequestId requestId, CancellationToken cancellationToken);

            /// <summary>
            /// Sets the state for a datatype
            /// </summary>
            /// <param name="datatypeId">The datatype id</param>
            /// <param name="state">The datatype state</param>
            /// <param name="cancellationToken">Operation cancellation token</param>
            /// <returns>Task representing execution of this method</returns>
            Task SetDatatypeStateAsync(DatatypeId datatypeId, DatatypeState state, CancellationToken cancellationToken);

            /// <summary>
            /// Gets the state for a datatype
            /// </summary>
            /// <param name="datatypeId">The datatype id</param>
            /// <returns>The datatype state</returns>
            DatatypeState GetDatatypeState(DatatypeId datatypeId);

            /// <summary>
            /// Gets the active collection request ID for the specified datatype and item.
            /// </summary>
            /// <param name="datatypeId">The datatype ID</param>
            /// <param name="itemId">The item ID</param>
            /// <returns>The collection ID.</returns>
            CollectionRequestId GetActiveCollectionRequestId(DatatypeId datatypeId, ItemId itemId);

            /// <summary>
            /// Gets the current collection request IDs for the specified datatype.
            /// </summary>
            /// <param name="datatypeId">The datatype ID</param>
            /// <returns>The active collection request IDs</returns>
            List<CollectionRequestId> GetActiveCollectionRequestIds(DatatypeId datatypeId);

            /// <summary>
            /// Gets the client request, or null if not found
            /// </summary>
            /// <param name="clientAppId">The client application ID</param>
            /// <param name="datatypeId">The datatype ID</param>
            /// <param name="itemId">The item ID</param>
            /// <param name="cancellationToken">Operation cancellation token</param>
            CollectionRequest GetClientRequest(ClientAppId clientAppId, DatatypeId datatypeId, ItemId itemId, CancellationToken cancellationToken);

            /// <summary>
            /// Gets all the collection requests for a client
            /// </summary>
            /// <param name="clientAppId">The client application ID</param>
            /// <param name="cancellationToken">Operation cancellation token</param>
            List<CollectionRequest> GetAllClientRequests(ClientAppId clientAppId, CancellationToken cancellationToken);

            /// <summary>
            /// Gets whether the scheduler is started.
            /// </summary>
            /// <returns>True if the scheduler has been started and false if it has been stopped.</returns>
            bool IsStarted();

            /// <summary>
            /// Start the scheduler
            /// </summary>
            void Start();

            /// <summary>
            /// Determines what to do when a set of requests for a datatype expires. Gets invoked
            /// if the scheduler is running and requests expire
            /// </summary>
            event DatatypeRequestsExpiredCallback AllDatatypeRequestsExpired;

            /// <summary>
            /// Determines what to do when a watch loop ends. Gets invoked if the scheduler is
            /// running and a watch loop ends, whether from a component completing the watch or
            /// something unexpected happening.
            /// </summary>
            event EventHandler<WatchLoopCompletedEventArgs> WatchLoopCompleted;

            /// <summary>
            /// Stops the scheduler
            /// </summary>
            void Stop();
        }

        /// <summary>
        /// Marks whether data handled by the collection manager is persisted. The members are
        /// numbered from 1, so default(DatabaseBehavior), which is 0, matches neither member, and
        /// any equality test against Store or DoNotStore is false for an uninitialized value.
        /// </summary>
        private enum DatabaseBehavior
        {
            /// <summary>
            /// Value 1; persist the data.
            /// </summary>
            Store = 1,
            /// <summary>
            /// Value 2; keep the data out of the store.
            /// </summary>
            DoNotStore = 2,
        }
    }
}
