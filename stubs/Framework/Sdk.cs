// Stand-in for the host SDK (Torritix.TechHub.Sdk.*): id types with value equality, the datatype
// state, exceptions, the logger, helpers, keyed locks and the metadata aggregator base class that
// src/ uses. Only the members that src/ and the stand-ins call are here; the helpers do real work.
using System.Collections;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using Nito.AsyncEx;
using Torritix.Client.Framework.Common;
using Torritix.Client.Framework.Interfaces;
using Torritix.TechHub.Sdk.Common.Identifiers;
using Torritix.TechHub.Sdk.Metadata;

namespace Torritix.TechHub.Sdk.Common.Identifiers
{
    public sealed record DatatypeId(string Value)
    {
        public override string ToString() => Value;
    }

    public sealed record ClientAppId(string Value)
    {
        /// <summary>The signed-in user's own client app.</summary>
        public static readonly ClientAppId User = new("User");

        public override string ToString() => Value;
    }

    public sealed record ItemId(string Value)
    {
        /// <summary>Every item of a datatype.</summary>
        public static readonly ItemId All = new("*");

        public bool IsAll => Value == All.Value;

        public bool IsSpecific => !IsAll;

        public override string ToString() => Value;
    }

    public sealed record CollectionRequestId(Guid Value)
    {
        public static CollectionRequestId New() => new(Guid.NewGuid());

        public override string ToString() => Value.ToString();
    }

    public sealed record CollectionId(Guid Value)
    {
        public static CollectionId New() => new(Guid.NewGuid());

        public override string ToString() => Value.ToString();
    }

    /// <summary>
    /// The state of a datatype. Enabled and Loaded are Active, Dormant is Inactive and Disabled is
    /// Blocked; 0 is no state at all.
    /// </summary>
    public enum DatatypeState
    {
        Active = 1,
        Enabled = Active,
        Loaded = Active,
        Inactive = 2,
        Dormant = Inactive,
        Blocked = 3,
        Disabled = Blocked,
        Available = 4,
        Collecting = 5,
        Unknown = 6,
    }
}

namespace Torritix.TechHub.Sdk.Metadata
{
    /// <summary>What every datatype's metadata tells.</summary>
    public interface IDatatypeMetadata
    {
        DatatypeId DatatypeId { get; }
        string Name { get; }
    }
}

namespace Torritix.TechHub.Sdk.Exceptions
{
    public class DtpException(string message, Exception? innerException = null) : Exception(message, innerException);

    public class DatatypeNotApplicableException(string message) : DtpException(message);

    public class DisallowedIntervalException(string message) : DtpException(message);

    public class InvalidIntervalException(string message) : DtpException(message);

    public class DisabledDatatypeException(string message) : DtpException(message);

    public class DuplicateRequestException(string message) : DtpException(message);

    public class ConfigurationException(string message) : DtpException(message);

    public class PluginNotReadyException(string message) : DtpException(message);

    public class DatatypeCollectionRestrictionException(string message) : DtpException(message);
}

namespace Torritix.TechHub.Sdk.Common.Utilities.Logging
{
    public enum DtpLogLevel { Trace, Verbose, Debug, Info, Warning, Error }

    /// <summary>The logger: every overload writes one line through <see cref="Write"/>.</summary>
    public interface IDtpLog
    {
        IDtpLog Write(DtpLogLevel level, DatatypeId? datatypeId, Exception? exception, string? message);

        IDtpLog Trace(string message) => Write(DtpLogLevel.Trace, null, null, message);
        IDtpLog Trace(DatatypeId datatypeId, string message) => Write(DtpLogLevel.Trace, datatypeId, null, message);
        IDtpLog Verbose(string message) => Write(DtpLogLevel.Verbose, null, null, message);
        IDtpLog Verbose(DatatypeId datatypeId, string message) => Write(DtpLogLevel.Verbose, datatypeId, null, message);
        IDtpLog Debug(string message) => Write(DtpLogLevel.Debug, null, null, message);
        IDtpLog Debug(Exception exception, string? message = null) => Write(DtpLogLevel.Debug, null, exception, message);
        IDtpLog Debug(DatatypeId datatypeId, string message) => Write(DtpLogLevel.Debug, datatypeId, null, message);
        IDtpLog Debug(DatatypeId datatypeId, Exception exception, string? message = null) => Write(DtpLogLevel.Debug, datatypeId, exception, message);
        IDtpLog Info(string message) => Write(DtpLogLevel.Info, null, null, message);
        IDtpLog Info(DatatypeId datatypeId, string message) => Write(DtpLogLevel.Info, datatypeId, null, message);
        IDtpLog Warning(string message) => Write(DtpLogLevel.Warning, null, null, message);
        IDtpLog Warning(DatatypeId datatypeId, string message) => Write(DtpLogLevel.Warning, datatypeId, null, message);
        IDtpLog Warning(Exception exception, string message) => Write(DtpLogLevel.Warning, null, exception, message);
        IDtpLog Error(string message) => Write(DtpLogLevel.Error, null, null, message);
        IDtpLog Error(DatatypeId datatypeId, string message) => Write(DtpLogLevel.Error, datatypeId, null, message);
        IDtpLog Error(Exception exception, string message) => Write(DtpLogLevel.Error, null, exception, message);
        IDtpLog Error(DatatypeId datatypeId, Exception exception, string message) => Write(DtpLogLevel.Error, datatypeId, exception, message);
    }

    /// <summary>
    /// Writes log lines at or above a level (the host's <see cref="DefaultLevel"/> unless given) to a
    /// writer (standard error by default).
    /// </summary>
    public sealed class DtpLog(string name, DtpLogLevel? level = null, TextWriter? writer = null) : IDtpLog
    {
        public static DtpLogLevel DefaultLevel { get; set; } = DtpLogLevel.Info;

        private readonly DtpLogLevel _minimumLevel = level ?? DefaultLevel;
        private readonly TextWriter _writer = writer ?? Console.Error;

        public IDtpLog Write(DtpLogLevel level, DatatypeId? datatypeId, Exception? exception, string? message)
        {
            if (level >= _minimumLevel)
            {
                var about = datatypeId == null ? "" : $" [{datatypeId}]";
                var line = $"{DateTime.Now:HH:mm:ss.fff} {level,-7} {name}{about}: {message}{(exception == null ? "" : " " + exception)}";
                lock (_writer)
                {
                    _writer.WriteLine(line);
                }
            }
            return this;
        }
    }
}

namespace Torritix.TechHub.Sdk.Common.Utilities.Helpers
{
    using Torritix.TechHub.Sdk.Common.Utilities.Logging;

    /// <summary>A base class for the objects that log through a logger they are given.</summary>
    public abstract class DebugExProperty(IDtpLog log)
    {
        protected IDtpLog DebugLog { get; } = log;
    }

    /// <summary>Debug tracing of method entry and exit.</summary>
    public static class DebugEx
    {
        public static IDisposable TraceEntryAndExit([CallerMemberName] string member = "")
        {
            System.Diagnostics.Debug.WriteLine($"Entering {member}");
            return new Exit(member);
        }

        private sealed class Exit(string member) : IDisposable
        {
            public void Dispose() => System.Diagnostics.Debug.WriteLine($"Leaving {member}");
        }
    }

    /// <summary>Runs steps one after another and keeps the exceptions of those that fail.</summary>
    public sealed class ExceptionAggregator
    {
        public List<Exception>? AggregatedExceptions { get; private set; }

        public async Task ExecuteAsync(Func<Task> step)
        {
            try
            {
                await step();
            }
            catch (Exception e)
            {
                (AggregatedExceptions ??= []).Add(e);
            }
        }

        public void ThrowIfExceptionsPresent(string message)
        {
            if (AggregatedExceptions?.Count > 0)
            {
                throw new AggregateException(message, AggregatedExceptions);
            }
        }
    }

    /// <summary>Measures how long a call takes.</summary>
    public sealed class Performance
    {
        public TimeSpan ExecutionTimeSpan { get; private set; }

        public T MeasureExecution<T>(Func<T> call)
        {
            var stopwatch = Stopwatch.StartNew();
            try
            {
                return call();
            }
            finally
            {
                ExecutionTimeSpan = stopwatch.Elapsed;
            }
        }
    }

    public static class EnumValidator
    {
        /// <summary>Whether the value is one that the enum defines.</summary>
        public static bool IsValid<T>(T value) where T : struct, Enum => Enum.IsDefined(value);
    }
}

namespace Torritix.TechHub.Sdk.Common.Utilities.Extensions
{
    public static class EnumerableExtensions
    {
        public static void ForEach<T>(this IEnumerable<T> items, Action<T> action)
        {
            foreach (var item in items)
            {
                action(item);
            }
        }
    }
}

namespace Torritix.TechHub.Sdk.Common.Utilities.Concurrency
{
    /// <summary>One async semaphore per key, made when the key is first used.</summary>
    public sealed class KeyedSemaphore<TKey> : IEnumerable<TKey>, IDisposable where TKey : notnull
    {
        private readonly ConcurrentDictionary<TKey, SemaphoreSlim> _semaphores = new();

        public KeyedSemaphore()
        {
        }

        public KeyedSemaphore(IEnumerable<TKey> keys)
        {
            foreach (var key in keys)
            {
                _semaphores.TryAdd(key, new SemaphoreSlim(1, 1));
            }
        }

        public async Task<IDisposable> AcquireAsync(TKey key, CancellationToken cancellationToken)
        {
            var semaphore = _semaphores.GetOrAdd(key, _ => new SemaphoreSlim(1, 1));
            await semaphore.WaitAsync(cancellationToken);
            return new Releaser(semaphore);
        }

        public IEnumerator<TKey> GetEnumerator() => _semaphores.Keys.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public void Dispose()
        {
            foreach (var semaphore in _semaphores.Values)
            {
                semaphore.Dispose();
            }
        }

        private sealed class Releaser(SemaphoreSlim semaphore) : IDisposable
        {
            private int _released;

            public void Dispose()
            {
                if (Interlocked.Exchange(ref _released, 1) == 0)
                {
                    semaphore.Release();
                }
            }
        }
    }

    /// <summary>
    /// One async reader/writer lock per key. An upgradeable reader excludes writers and other
    /// upgradeable readers, so that its upgrade to a writer finds the state it read.
    /// </summary>
    public sealed class KeyedReaderWriterLock<TKey> where TKey : notnull
    {
        private readonly ConcurrentDictionary<TKey, (AsyncReaderWriterLock Lock, SemaphoreSlim Gate)> _locks = new();

        private (AsyncReaderWriterLock Lock, SemaphoreSlim Gate) Get(TKey key)
            => _locks.GetOrAdd(key, _ => (new AsyncReaderWriterLock(), new SemaphoreSlim(1, 1)));

        public async Task<IDisposable> AcquireReaderAsync(TKey key, CancellationToken cancellationToken)
            => await Get(key).Lock.ReaderLockAsync(cancellationToken);

        public async Task<IDisposable> AcquireWriterAsync(TKey key, CancellationToken cancellationToken)
        {
            var upgradeable = await AcquireUpgradeableReaderAsync(key, cancellationToken);
            await upgradeable.UpgradeAsync(cancellationToken);
            return upgradeable;
        }

        public async Task<UpgradeableLock> AcquireUpgradeableReaderAsync(TKey key, CancellationToken cancellationToken)
        {
            var (rwLock, gate) = Get(key);
            await gate.WaitAsync(cancellationToken);
            try
            {
                return new UpgradeableLock(rwLock, gate, await rwLock.ReaderLockAsync(cancellationToken));
            }
            catch
            {
                gate.Release();
                throw;
            }
        }

        public sealed class UpgradeableLock(AsyncReaderWriterLock rwLock, SemaphoreSlim gate, IDisposable held) : IDisposable
        {
            private IDisposable? _held = held;

            public async Task UpgradeAsync(CancellationToken cancellationToken)
            {
                _held?.Dispose();
                _held = null;
                _held = await rwLock.WriterLockAsync(cancellationToken);
            }

            public void Dispose()
            {
                var held = Interlocked.Exchange(ref _held, null);
                if (held != null)
                {
                    held.Dispose();
                    gate.Release();
                }
            }
        }
    }
}

namespace Torritix.TechHub.Sdk.Common.PluginInterfaces
{
    /// <summary>A part that plugs into the agent.</summary>
    public interface IPlugin;

    /// <summary>Something that signals when it has started, and can be waited on until then.</summary>
    public interface IInitializationNotificationSupport
    {
        Task WaitForStartAsync(CancellationToken cancellationToken);
    }

    /// <summary>
    /// Signals start once, when its conditions are met, and lets others wait for that signal.
    /// </summary>
    public sealed class InitializationNotificationSupport(params Func<bool>[] conditions) : IInitializationNotificationSupport
    {
        private readonly TaskCompletionSource _started = new(TaskCreationOptions.RunContinuationsAsynchronously);

        public bool InitializationConditionsMet() => conditions.All(condition => condition());

        public void SignalInitialization() => _started.TrySetResult();

        public Task WaitForStartAsync(CancellationToken cancellationToken) => _started.Task.WaitAsync(cancellationToken);

        public void WaitForStart(CancellationToken cancellationToken) => WaitForStartAsync(cancellationToken).Wait(cancellationToken);
    }
}

namespace Torritix.TechHub.Sdk.Common.Utilities.BaseClasses
{
    /// <summary>A plug-in that declares the metadata of the datatypes it owns.</summary>
    public interface IMetadataProvider<out TMetadata>
    {
        IEnumerable<TMetadata> GetDatatypeMetadata();
    }

    /// <summary>Answers the metadata of the datatypes that its plug-ins own.</summary>
    public interface IMetadataAggregator<TMetadata>
    {
        Task<TMetadata> GetDatatypeMetadataAsync(DatatypeId datatypeId, CancellationToken cancellationToken);
    }

    /// <summary>
    /// The base of a plug-in that gathers other plug-ins and the metadata they declare. Its start
    /// raises <see cref="InitializationStateChanged"/> once the base is initialized.
    /// </summary>
    public abstract class BaseMetadataAggregator<TPlugin, TMetadata> : IAgentPlugin
        where TPlugin : class, IMetadataProvider<TMetadata>
        where TMetadata : IDatatypeMetadata
    {
        protected List<TPlugin> StartedPlugins { get; } = [];

        protected List<TMetadata> AvailableDatatypeMetadata { get; } = [];

        protected event EventHandler<InitializationStateEventArgs>? InitializationStateChanged;

        protected void RegisterPluginsAndMetadata(List<TPlugin> plugins)
        {
            StartedPlugins.AddRange(plugins);
            AvailableDatatypeMetadata.AddRange(plugins.SelectMany(p => p.GetDatatypeMetadata()));
        }

        protected TMetadata? GetMetadata(DatatypeId datatypeId)
            => AvailableDatatypeMetadata.FirstOrDefault(m => m.DatatypeId == datatypeId);

        public AgentPluginInfo GetAgentPluginInfo() => AgentPluginInfo.Of(GetType());

        public virtual void Start()
            => InitializationStateChanged?.Invoke(this, new InitializationStateEventArgs(InitializationState.Initialized));

        public virtual void Stop()
        {
        }
    }
}
