// Stand-in for the agent framework (Torritix.Client.Framework.*): the agent instance, its plug-in
// manager, the plug-in interfaces and attributes, and the initialization state that src/ reads.
// Only the members that src/ and the stand-in agent call are here.
using System.Reflection;
using Torritix.Client.Framework.Common;
using Torritix.Client.Framework.Common.Annotations;
using Torritix.Client.Framework.Interfaces;
using Torritix.TechHub.Sdk.Common.Utilities.Logging;

namespace Torritix.Client.Framework.Interfaces
{
    /// <summary>A plug-in that the agent loads: it answers with its identity.</summary>
    public interface IAgentPlugin : IFrameworkPlugin
    {
        AgentPluginInfo GetAgentPluginInfo();
    }

    /// <summary>Marks a proxy to a plug-in that runs in a user process.</summary>
    public interface IUserProcessProxy;
}

namespace Torritix.Client.Framework.Common.Annotations
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DtpPluginAttribute(string id, string name, string description) : Attribute
    {
        public Guid Id { get; } = Guid.Parse(id);
        public string Name { get; } = name;
        public string Description { get; } = description;
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DtpPublisherAttribute : Attribute;

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class PluginRequiresAttribute : Attribute
    {
        public string Id { get; set; } = "";
        public string Version { get; set; } = "";
        public bool AllowDynamicResolving { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class PublishedInterfaceAttribute(Type type) : Attribute
    {
        public Type Type { get; } = type;
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DependencyKnownTypesAttribute(params Type[] types) : Attribute
    {
        public Type[] Types { get; } = types;
    }
}

namespace Torritix.Client.Framework.Common
{
    /// <summary>A plug-in's lifecycle, as the plug-in manager drives it.</summary>
    public interface IFrameworkPlugin
    {
        void Start();
        void Stop();
    }

    public sealed record AgentPluginInfo(Guid PluginGuid, string PluginName, Version PluginVersion)
    {
        /// <summary>The identity that a plug-in class declares with its <see cref="DtpPluginAttribute"/>.</summary>
        public static AgentPluginInfo Of(Type pluginType)
        {
            var attribute = pluginType.GetCustomAttribute<DtpPluginAttribute>()!;
            return new AgentPluginInfo(attribute.Id, attribute.Name, pluginType.Assembly.GetName().Version!);
        }
    }

    public enum InitializationState { NotInitialized, Initialized }

    public sealed class InitializationStateEventArgs(InitializationState currentState) : EventArgs
    {
        public InitializationState CurrentState { get; } = currentState;
    }

    public enum PluginResolution { LoadedOnly }

    /// <summary>Compares agent plug-ins by their plug-in ID.</summary>
    public sealed class PluginIdComparer : IEqualityComparer<IAgentPlugin>
    {
        public bool Equals(IAgentPlugin? x, IAgentPlugin? y)
            => x?.GetAgentPluginInfo().PluginGuid == y?.GetAgentPluginInfo().PluginGuid;

        public int GetHashCode(IAgentPlugin obj) => obj.GetAgentPluginInfo().PluginGuid.GetHashCode();
    }

    /// <summary>A source of plug-ins: the assemblies in the agent's folder whose file name matches a pattern.</summary>
    public sealed class AgentPluginSourceHelper(IDtpLog log, string filePattern)
    {
        public IEnumerable<Assembly> GetAssemblies()
        {
            foreach (var path in Directory.EnumerateFiles(AppContext.BaseDirectory, filePattern))
            {
                Assembly? assembly = null;
                try
                {
                    assembly = Assembly.LoadFrom(path);
                }
                catch (Exception e)
                {
                    log.Error(e, $"Cannot load plug-in assembly {path}");
                }
                if (assembly != null)
                {
                    yield return assembly;
                }
            }
        }
    }

    public interface IPluginManagerExposer
    {
        PluginManager PluginManager { get; }
    }

    /// <summary>Loads plug-ins from their sources, starts and stops them, and finds them by type.</summary>
    public sealed class PluginManager(IDtpLog log)
    {
        private readonly List<IFrameworkPlugin> _loaded = [];
        private readonly List<IFrameworkPlugin> _started = [];

        public List<IFrameworkPlugin> LoadPluginsFromSources<T>(params AgentPluginSourceHelper[] sources)
        {
            var loaded = new List<IFrameworkPlugin>();
            foreach (var type in sources.SelectMany(s => s.GetAssemblies()).Distinct().SelectMany(a => a.GetTypes()))
            {
                if (type.IsAbstract || !typeof(T).IsAssignableFrom(type) || type.GetCustomAttribute<DtpPluginAttribute>() == null)
                {
                    continue;
                }
                var plugin = (IFrameworkPlugin)Activator.CreateInstance(type)!;
                loaded.Add(plugin);
            }
            lock (_loaded)
            {
                _loaded.AddRange(loaded);
            }
            return loaded;
        }

        public List<IFrameworkPlugin> StartPlugins(List<IFrameworkPlugin> plugins)
        {
            var started = new List<IFrameworkPlugin>();
            foreach (var plugin in plugins)
            {
                try
                {
                    plugin.Start();
                    started.Add(plugin);
                }
                catch (Exception e)
                {
                    log.Error(e, $"Plug-in {plugin.GetType().Name} failed to start");
                }
            }
            lock (_started)
            {
                _started.AddRange(started);
            }
            return started;
        }

        public void StopPlugins()
        {
            List<IFrameworkPlugin> started;
            lock (_started)
            {
                started = [.. _started];
                _started.Clear();
            }
            foreach (var plugin in Enumerable.Reverse(started))
            {
                try
                {
                    plugin.Stop();
                }
                catch (Exception e)
                {
                    log.Error(e, $"Plug-in {plugin.GetType().Name} failed to stop");
                }
            }
        }

        public IEnumerable<IFrameworkPlugin> FindPluginsByType(Type type, PluginResolution resolution)
        {
            lock (_loaded)
            {
                return _loaded.Where(type.IsInstanceOfType).ToList();
            }
        }
    }
}

namespace Torritix.Client.Framework.Agent
{
    /// <summary>The agent that hosts the plug-ins, with its plug-in manager and settings.</summary>
    public sealed class AgentInstance(IDtpLog log, IReadOnlyDictionary<string, string> settings) : IPluginManagerExposer
    {
        public static AgentInstance Current { get; set; } = null!;

        public PluginManager PluginManager { get; } = new(log);

        public IReadOnlyDictionary<string, string> Settings { get; } = settings;
    }
}
