using Torritix.TechHub.Common.PluginInterfaces.Instrumentation;
using Torritix.TechHub.Metadata;
using Torritix.TechHub.Sdk.Common.Utilities.Helpers;
using Torritix.TechHub.Sdk.Common.Utilities.Logging;
using System.Runtime.CompilerServices;

namespace Torritix.TechHub.Instrumentation.CollectionManager;

public partial class CollectionManager
{
    /// <summary>
    /// Manages a collection operation.
    /// </summary>
    private sealed class CollectionOperation : DebugExProperty, IDisposable
    {
        private CancellationTokenSource _tokenSource;

        private readonly List<Task> _fulfillmentOperations;
        private Task _requestFulfillment;
        private readonly IDtpLog _log;

        public readonly CollectionRequest Request;

        /// <summary>
        /// <see langword="false"/> if the request has not been fulfilled.
        /// <see langword="true"/> if the request faulted.
        /// </summary>
        public bool IsFaulted => _requestFulfillment.IsFaulted;

        /// <summary>
        /// <see langword="false"/> if the request has not been fulfilled.
        /// <see langword="true"/> if the request was canceled.
        /// </summary>
        public bool IsCanceled => _requestFulfillment.IsCanceled;

        /// <summary>
        /// <see langword="false"/> if the request has not been fulfilled.
        /// <see langword="true"/> if the request was completed.
        /// </summary>
        public bool IsCompleted => _requestFulfillment.IsCompleted;

        public CollectionOperation(CollectionRequest request, IDtpLog log, CancellationToken cancellationToken)
            : base(log)
        {
            ValidateOperationParams(request, log, cancellationToken);

            Request = request;
            _log = log;

            _fulfillmentOperations = [];
            _tokenSource = CancellationTokenSource.CreateLinkedTokenSource(default, cancellationToken);
        }

        public void Start()
        {
            _requestFulfillment = Task.Run(FulfillRequest, _tokenSource.Token);
        }

        public void Cancel()
        {
            _tokenSource.Cancel();
        }

        #region Request Fulfillment Setup

        /// <summary>
        /// Performs collection for the <see cref="Request"/>.
        /// </summary>
        private async Task FulfillRequest()
        {
            switch (Request.Reason)
            {
                case CollectionReason.Event:
                    throw new NotImplementedException(
                        "This should not be called, as event-based collection has no definition as of yet.");
                case CollectionReason.Periodic:

                    try
                    {
                        TimeSpan timeout = Request.Duration != TimeSpan.MaxValue
                            ? Request.Duration
                            : Timeout.InfiniteTimeSpan;

                        // Timer to stop the task after the duration of the request.
                        using var durationTimer = new Timer(_ => Cancel(), null, timeout, Timeout.InfiniteTimeSpan);

                        while (!_tokenSource.IsCancellationRequested)
                        {
                            // Main collection step, where we call DatatypeCollectionAvailable.
                            Task<List<ICollectionDatatypeItem>> fulfillment = Task.Run(async () =>
                                    await Request.FulfillAsync(_tokenSource.Token),
                                _tokenSource.Token);

                            // Add and remove complete tasks to fulfillment operations.
                            _fulfillmentOperations.Add(fulfillment);
                            _fulfillmentOperations.RemoveAll(x => x.IsCompleted || x.IsCanceled || x.IsFaulted);

                            _log.Trace(
                                $"Collecting {Request.DatatypeMetadata.Name} as scheduled per request {Request.RequestId}.");

                            // Wait until the next interval to run collection again.
                            await Task.Delay(Request.Interval, _tokenSource.Token);
                        }
                    }
                    catch (OperationCanceledException ex) when (ex.CancellationToken == _tokenSource.Token)
                    {
                        // Periodic collection was stopped via cancellation token.
                        _log.Warning($"{nameof(FulfillRequest)}: Periodic collection task was canceled.");
                    }
                    catch (Exception ex) when (ex is not OperationCanceledException)
                    {
                        _log.Error($"{nameof(FulfillRequest)}: Periodic collection failed").Debug(ex,
                            $"{nameof(FulfillRequest)}: An exception occurred while performing Periodic collection");
                    }
                    finally
                    {
                        // Wait for any remaining operations to finish.
                        Cancel();
                        await Task.WhenAll(_fulfillmentOperations);
                        _fulfillmentOperations.Clear();
                    }

                    break;
                case CollectionReason.OnDemand:
                default:
                    throw new NotImplementedException(
                        $"There is no default / on-demand mechanism defined within {nameof(FulfillRequest)}. On-demand collection should be triggered through the {nameof(CollectionRequest.FulfillAsync)} method.");
            }
        }

        /// <summary>
        /// Performs argument null / bounds checks, then logs any initial errors.
        /// </summary>
        /// <param name="request">The collection request to process.</param>
        /// <param name="log">The log object for the parent <see cref="CollectionManager"/>.</param>
        /// <param name="cancellationToken">Cancellation token required to cancel a pending renewal.</param>
        private void ValidateOperationParams(
            CollectionRequest request,
            IDtpLog log,
            CancellationToken cancellationToken)
        {
            // Validate our arguments, and fail otherwise
            if (log is null)
            {
                string message = "The log object can't be null.";
                throw new ArgumentException(message, nameof(log));
            }

            if (request is null)
            {
                string message = "The request object was null.";
                log.Error($"{nameof(ValidateOperationParams)}: {message}");
                throw new ArgumentException(message, nameof(request));
            }

            // CancellationToken is a struct, so we have to use equality instead of null-checking to see if it hasn't been assigned
            // https://stackoverflow.com/a/18361729
            if (cancellationToken == default)
            {
                string message = "Invalid default cancellation token.";
                log.Error($"{nameof(ValidateOperationParams)}: {message}");
                throw new ArgumentException(message, nameof(cancellationToken));
            }
        }

        #endregion Request Fulfillment Setup

        #region IDisposable / ~CollectionOperation

        ~CollectionOperation()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private bool _disposed;

        private void Dispose(bool disposing)
        {
            if (_disposed)
                return;

            if (disposing)
            {
                Task fulfillment = _requestFulfillment ?? Task.CompletedTask;
                try
                {
                    Cancel();
                    _fulfillmentOperations?.Clear();
                    _requestFulfillment = null!;
                }
                finally
                {
                    // The collection loop reads the token source until it ends, so it is let go only then.
                    fulfillment.ContinueWith(_ =>
                    {
                        _tokenSource?.Dispose();
                        _tokenSource = null!;
                    }, TaskScheduler.Default);
                }
            }

            _disposed = true;
        }

        #endregion
    }
}
