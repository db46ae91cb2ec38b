// Stand-in for the nopCommerce host: plugins, their descriptors, widget and payment plugins, start-up classes.
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Domain.Customers;
using Nop.Services.Plugins;

namespace Nop.Services.Plugins
{
    public enum LoadPluginsMode
    {
        All,
        InstalledOnly,
        NotInstalledOnly
    }

    /// <summary>What the host knows of a plugin (read from its plugin.json) and whether it is installed</summary>
    public class PluginDescriptor
    {
        public string Group { get; set; }
        public string FriendlyName { get; set; }
        public string SystemName { get; set; }
        public string Version { get; set; }
        public string Author { get; set; }
        public bool Installed { get; set; }
        public Type PluginType { get; set; }

        /// <summary>Makes the plugin's instance from the services and gives it this descriptor</summary>
        public T Instance<T>(IServiceProvider services) where T : class, IPlugin
        {
            var plugin = (T)ActivatorUtilities.CreateInstance(services, PluginType);
            plugin.PluginDescriptor = this;
            return plugin;
        }
    }

    public interface IPlugin
    {
        PluginDescriptor PluginDescriptor { get; set; }
        string GetConfigurationPageUrl();
        Task InstallAsync();
        Task UninstallAsync();
        Task UpdateAsync(string currentVersion, string targetVersion);
    }

    public abstract class BasePlugin : IPlugin
    {
        public virtual PluginDescriptor PluginDescriptor { get; set; }

        public virtual string GetConfigurationPageUrl() => null;

        public virtual Task InstallAsync() => Task.CompletedTask;

        public virtual Task UninstallAsync() => Task.CompletedTask;

        public virtual Task UpdateAsync(string currentVersion, string targetVersion) => Task.CompletedTask;
    }

    public interface IMiscPlugin : IPlugin
    {
    }

    public interface IPluginService
    {
        Task<PluginDescriptor> GetPluginDescriptorBySystemNameAsync<TPlugin>(string systemName, LoadPluginsMode loadMode = LoadPluginsMode.InstalledOnly)
            where TPlugin : class, IPlugin;
    }

    /// <summary>The descriptors the host registered (as singletons)</summary>
    public class PluginService(IEnumerable<PluginDescriptor> descriptors) : IPluginService
    {
        /// <summary>
        /// Only system name, plugin type and load mode are checked here; the host's service also
        /// takes a customer, a store and a group to filter by, which this interface lacks.
        /// </summary>
        public Task<PluginDescriptor> GetPluginDescriptorBySystemNameAsync<TPlugin>(string systemName, LoadPluginsMode loadMode = LoadPluginsMode.InstalledOnly)
            where TPlugin : class, IPlugin =>
            Task.FromResult(descriptors.FirstOrDefault(descriptor =>
                string.Equals(descriptor.SystemName, systemName, StringComparison.InvariantCultureIgnoreCase)
                && (descriptor.PluginType == null || typeof(TPlugin).IsAssignableFrom(descriptor.PluginType))
                && (loadMode == LoadPluginsMode.All || descriptor.Installed == (loadMode == LoadPluginsMode.InstalledOnly))));
    }
}

namespace Nop.Services.Cms
{
    public interface IWidgetPlugin : IPlugin
    {
        Task<IList<string>> GetWidgetZonesAsync();
        Type GetWidgetViewComponent(string widgetZone);
        bool HideInWidgetList { get; }
    }
}

namespace Nop.Core.Domain.Cms
{
    public class WidgetSettings : Nop.Core.Configuration.ISettings
    {
        /// <summary>System names of the widget plugins the host renders</summary>
        public List<string> ActiveWidgetSystemNames { get; set; } = new();
    }
}

namespace Nop.Services.Payments
{
    public interface IPaymentMethod : IPlugin
    {
    }

    public interface IPaymentPluginManager
    {
        Task<IPaymentMethod> LoadPluginBySystemNameAsync(string systemName, Customer customer = null, int storeId = 0);
    }

    /// <summary>The stand-in host has no payment plugins: none is found</summary>
    public class PaymentPluginManager : IPaymentPluginManager
    {
        public Task<IPaymentMethod> LoadPluginBySystemNameAsync(string systemName, Customer customer = null, int storeId = 0) =>
            Task.FromResult<IPaymentMethod>(null);
    }
}

namespace Nop.Core.Infrastructure
{
    /// <summary>A plugin's start-up class: the host calls ConfigureServices, then Configure, in Order</summary>
    public interface INopStartup
    {
        void ConfigureServices(IServiceCollection services, IConfiguration configuration);
        void Configure(IApplicationBuilder application);
        int Order { get; }
    }
}
