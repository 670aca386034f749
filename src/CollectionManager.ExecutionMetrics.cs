namespace Torritix.TechHub.Instrumentation.CollectionManager;

public partial class CollectionManager
{
    /// <summary>
    /// Keeps count, average, minimum and maximum of registered execution times.
    /// </summary>
    private class ExecutionMetrics
    {
        private double _totalElapsedMs;

        /// <summary>
        /// Number of registered executions.
        /// </summary>
        public long EvalCount { get; private set; }

        /// <summary>
        /// Average execution time in milliseconds, or 0 when nothing was registered.
        /// </summary>
        public float Average => EvalCount <= 0 ? 0f : (float)(_totalElapsedMs / EvalCount);

        /// <summary>
        /// Registers the elapsed time of one execution.
        /// </summary>
        /// <param name="elapsedMs">The elapsed time in milliseconds.</param>
        public void Register(int elapsedMs)
        {
            _totalElapsedMs += elapsedMs;

            if (elapsedMs < Min)
                Min = elapsedMs;

            if (elapsedMs > Max)
                Max = elapsedMs;

            EvalCount++;
        }

        /// <summary>
        /// Shortest registered execution time in milliseconds.
        /// </summary>
        public int Min { get; private set; } = int.MaxValue;

        /// <summary>
        /// Longest registered execution time in milliseconds.
        /// </summary>
        public int Max { get; private set; } = int.MinValue;
    }
}
