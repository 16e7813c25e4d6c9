using Autofac;

namespace Plugin.Sdk.Wpf
{
    public static class PluginContext
    {
        /// <summary>
        /// The container that the plugin builds at start.
        /// </summary>
        public static IContainer Container { get; set; }
    }
}
