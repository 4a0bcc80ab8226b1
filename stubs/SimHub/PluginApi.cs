// Stand-in for the host program's plugin API (SimHub.Plugins): only the members that the EVLEREN
// plugin calls. The real host is not rebuilt; this lets the plugin load, publish and read properties.
using System;
using System.Collections.Generic;
using GameReaderCommon;

namespace SimHub.Plugins
{
    public interface IPlugin
    {
        PluginManager PluginManager { get; set; }

        void Init(PluginManager pluginManager);

        void End(PluginManager pluginManager);
    }

    public interface IDataPlugin : IPlugin
    {
        void DataUpdate(PluginManager pluginManager, ref GameData data);
    }

    public interface IWPFSettings : IPlugin
    {
        System.Windows.Controls.Control GetWPFSettingsControl(PluginManager pluginManager);
    }

    /// <summary>
    /// The host's property table: values the host fills in (game telemetry) and properties that
    /// plugins publish with AttachDelegate, read back at their current value.
    /// </summary>
    public class PluginManager
    {
        private readonly Dictionary<string, Func<object>> _properties = new Dictionary<string, Func<object>>(StringComparer.OrdinalIgnoreCase);

        public void SetPropertyValue(string propertyName, object value)
        {
            _properties[propertyName] = () => value;
        }

        public object GetPropertyValue(string propertyName)
        {
            return propertyName != null && _properties.TryGetValue(propertyName, out var provider) ? provider() : null;
        }

        internal void AttachDelegate(string propertyName, Func<object> valueProvider)
        {
            _properties[propertyName] = valueProvider;
        }
    }

    public static class PluginExtensions
    {
        public static void AttachDelegate<TPlugin, TValue>(this TPlugin plugin, string propertyName, Func<TValue> valueProvider)
            where TPlugin : IPlugin
        {
            plugin.PluginManager.AttachDelegate(propertyName, () => valueProvider());
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class PluginNameAttribute : Attribute
    {
        public PluginNameAttribute(string name) { Name = name; }

        public string Name { get; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class PluginDescriptionAttribute : Attribute
    {
        public PluginDescriptionAttribute(string description) { Description = description; }

        public string Description { get; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class PluginAuthorAttribute : Attribute
    {
        public PluginAuthorAttribute(string author) { Author = author; }

        public string Author { get; }
    }
}
