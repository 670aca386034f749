namespace Torritix.TechHub.Instrumentation.CollectionManager;

public partial class CollectionManager
{
    /// <summary>
    /// What one pass of the scheduler's watch loop found: the keys that were due for evaluation
    /// and the keys whose datatype had no requests left.
    /// </summary>
    public sealed class WatchLoopCompletedEventArgs(List<RequestKey> dueKeys, List<RequestKey> expiredKeys) : EventArgs
    {
        public List<RequestKey> DueKeys { get; } = dueKeys;

        public List<RequestKey> ExpiredKeys { get; } = expiredKeys;
    }
}
