/*
 * Hooks a Zendesk integration into Nop as a plugin with an admin configuration page and as a
 * widget that renders into a fixed set of public and admin zones. Install saves a full default
 * ZendeskSettings record, adds itself to the active widget list and creates the sync schedule task
 * if none of that type exists. Uninstall undoes those steps and also deletes leftover state
 * settings and customer-link generic attributes. Update compares the stored Version with
 * PluginLog.ReleaseVersion to decide whether locale resources and the version stamp are refreshed.
 */
using MelveVo.Plugin.Misc.Zendesk.Components;
using MelveVo.Plugin.Misc.Zendesk.Domain;
using MelveVo.Plugin.Misc.Zendesk.Logger;
using Nop.Core;
using Nop.Core.Domain.Cms;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.ScheduleTasks;
using Nop.Core.Infrastructure;
using Nop.Data;
using Nop.Services.Cms;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.ScheduleTasks;
using Nop.Services.Plugins;
using Nop.Web.Framework.Infrastructure;

namespace MelveVo.Plugin.Misc.Zendesk
{
    public partial class ZendeskPlugin : BasePlugin, IMiscPlugin, IWidgetPlugin
    {
        private readonly ISettingService _settingService;
        private readonly IScheduleTaskService _scheduleTaskService;
        private readonly IWebHelper _webHelper;
        private readonly IRepository<GenericAttribute> _genericAttributeRepository;
        /// <summary>
        /// Shared list of active widget system names; install and uninstall edit it in memory and
        /// then save it back through the setting service.
        /// </summary>
        private readonly WidgetSettings _widgetSettings;

        public ZendeskPlugin(
            ISettingService settingService,
            IScheduleTaskService scheduleTaskService,
            IWebHelper webHelper,
            IRepository<GenericAttribute> genericAttributeRepository,
            WidgetSettings widgetSettings)
        {
            _settingService = settingService;
            _scheduleTaskService = scheduleTaskService;
            _webHelper = webHelper;
            _genericAttributeRepository = genericAttributeRepository;
            _widgetSettings = widgetSettings;
        }

        public override string GetConfigurationPageUrl()
        {
            // The path is appended with no separator, so the store location is expected to end
            // with a slash.
            return _webHelper.GetStoreLocation() + "Admin/ZendeskSettings/Configure";
        }

        public Task<IList<string>> GetWidgetZonesAsync()
        {
            // A new list is built on each call, so callers cannot change what later calls return.
            var list = new List<string>
            {
                PublicWidgetZones.BodyEndHtmlTagBefore,
                PublicWidgetZones.AccountNavigationAfter,
                PublicWidgetZones.OrderDetailsPageBottom,
                AdminWidgetZones.CustomerDetailsBlock,
                AdminWidgetZones.OrderDetailsBlock,
                AdminWidgetZones.CustomerListButtons,
            };
            return Task.FromResult<IList<string>>(list);
        }

        public Type GetWidgetViewComponent(string widgetZone)
        {
            // Fails with ArgumentNullException before StartsWith would throw on a null zone.
            ArgumentNullException.ThrowIfNull(widgetZone);

            // The prefix match ignores case, so an admin zone in any casing gets
            // ZendeskViewComponent. Every other zone gets the public component, including a zone
            // name that is not in the list above.
            var isAdmin = widgetZone.StartsWith(AdminWidgetZones.AdminWidgetZonesPrefix, StringComparison.InvariantCultureIgnoreCase);
            return !isAdmin
                ? typeof(ZendeskPublicViewComponent)
                : typeof(ZendeskViewComponent);
        }

        /// <summary>
        /// Kept out of the widget list because install activates the widget itself.
        /// </summary>
        public bool HideInWidgetList => true;

        public override async Task InstallAsync()
        {
            await InstallLocaleResources.InstallAsync();

            // AgentApiKey is generated here only, so a reinstall yields a new key because
            // uninstall deletes these settings. Version is stamped with the release version, so
            // UpdateAsync finds nothing pending right after install.
            await _settingService.SaveSettingAsync(new ZendeskSettings
            {
                Enabled = true,
                Subdomain = string.Empty,
                AuthMode = ZendeskAuthMode.OAuth,
                AgentEmail = string.Empty,
                ApiToken = string.Empty,
                OAuthClientId = string.Empty,
                OAuthClientSecret = string.Empty,
                OAuthScope = ZendeskDefaults.DefaultOAuthScope,
                ConnectedUserName = string.Empty,
                ConnectedUserEmail = string.Empty,
                ConnectedUserRole = string.Empty,
                RateLimitPerMinute = ZendeskDefaults.DefaultRateLimitPerMinute,
                SyncCustomers = true,
                SyncOnlyCustomersWithOrders = false,
                ExternalIdPrefix = ZendeskDefaults.DefaultExternalIdPrefix,
                CustomerTags = ZendeskDefaults.NopTag,
                TagCustomerRoles = false,
                SendOrderStatistics = true,
                MarkEmailsVerified = true,
                DeleteZendeskUserOnGdprDelete = false,
                MaxSyncAttempts = 5,
                InitialSyncFromDateUtc = null,
                CreateTicketsFromContactForm = true,
                CreateTicketsForReturnRequests = false,
                TicketTags = ZendeskDefaults.NopTag,
                DefaultTicketPriority = ZendeskTicketPriority.None,
                DefaultTicketType = ZendeskTicketType.None,
                MaxTicketAttempts = 5,
                EnableCustomerTickets = true,
                AllowNewTicketsFromAccount = true,
                AllowCustomerReplies = true,
                ShowHelpButtonOnOrderDetails = true,
                TicketsPageSize = 20,
                WidgetEnabled = false,
                WidgetType = ZendeskWidgetType.Messaging,
                WidgetKey = string.Empty,
                WidgetSetLocale = true,
                WidgetHideOnCheckout = false,
                MessagingAuthenticationEnabled = false,
                MessagingKeyId = string.Empty,
                MessagingSharedSecret = string.Empty,
                MessagingTokenLifetimeMinutes = 5,
                AgentApiKey = ZendeskDefaults.GenerateStoreKey(),
                AgentOrdersToShow = 5,
                AgentShowInternalOrderNotes = true,
                AgentAllowOrderNotes = true,
                LogMode = IntegrationLogMode.All,
                LogRetentionDays = 30,
                showDebugInfo = false,
                SerialNumber = string.Empty,
                Version = PluginLog.ReleaseVersion
            });

            // The check keeps a reinstall from adding a duplicate system name.
            if (!_widgetSettings.ActiveWidgetSystemNames.Contains(PluginDescriptor.SystemName))
            {
                _widgetSettings.ActiveWidgetSystemNames.Add(PluginDescriptor.SystemName);
                await _settingService.SaveSettingAsync(_widgetSettings);
            }

            // A task is inserted only when none of this type exists, which avoids a second sync
            // task. StopOnError false keeps it scheduled after a failed run.
            if (await _scheduleTaskService.GetTaskByTypeAsync(ZendeskDefaults.TaskType) is null)
                await _scheduleTaskService.InsertTaskAsync(new ScheduleTask
                {
                    Name = ZendeskDefaults.TaskName,
                    Seconds = ZendeskDefaults.TaskSeconds,
                    Type = ZendeskDefaults.TaskType,
                    Enabled = true,
                    StopOnError = false
                });

            await base.InstallAsync();
        }

        public override async Task UninstallAsync()
        {
            // Uninstall runs install in reverse, with locale resources removed first and the base
            // call made last.
            await InstallLocaleResources.UnInstallAsync();

            var syncTask = await _scheduleTaskService.GetTaskByTypeAsync(ZendeskDefaults.TaskType);
            if (syncTask is not null)
                await _scheduleTaskService.DeleteTaskAsync(syncTask);

            if (_widgetSettings.ActiveWidgetSystemNames.Contains(PluginDescriptor.SystemName))
            {
                _widgetSettings.ActiveWidgetSystemNames.Remove(PluginDescriptor.SystemName);
                await _settingService.SaveSettingAsync(_widgetSettings);
            }

            // This removes only the properties of ZendeskSettings; state values stored under the
            // same prefix are deleted separately below.
            await _settingService.DeleteSettingAsync<ZendeskSettings>();

            // Each state name becomes a full key as SettingsPrefix followed by the name, matching
            // how those values are stored.
            var stateSettingKeys = ZendeskDefaults.StateNamesFromSettings
                .Select(name =>
                    $"{ZendeskDefaults.SettingsPrefix}{name}")
                .ToList();

            // All settings are loaded and filtered in memory with a case-insensitive name match,
            // so a key stored in different casing is still removed.
            var settings = (await _settingService.GetAllSettingsAsync())
                .Where(setting => stateSettingKeys.Contains(
                    setting.Name,
                    StringComparer.InvariantCultureIgnoreCase))
                .ToList();

            // The bulk delete is skipped when no state setting was found.
            if (settings.Any())
                await _settingService.DeleteSettingsAsync(settings);

            // nameof gives "ZendeskCustomerLink", so the prefix matches attribute keys such as
            // "ZendeskCustomerLink." followed by any suffix.
            const string syncLinkPrefix = $"{nameof(ZendeskCustomerLink)}.";
            await _genericAttributeRepository.DeleteAsync(attribute =>
                attribute.Key.StartsWith(syncLinkPrefix));

            await base.UninstallAsync();
        }

        public override async Task UpdateAsync(string currentVersion, string targetVersion)
        {
            var settingService = EngineContext.Current.Resolve<ISettingService>();
            var settings = await settingService.LoadSettingAsync<ZendeskSettings>();
            // The update runs only when the stored version is older than the release. An equal or
            // newer stored version gives false, and then neither the resources nor the stamp are
            // changed.
            var update = settings.Version < PluginLog.ReleaseVersion;

            // The flag is passed on so the locale step knows whether a version change happened.
            await InstallLocaleResources.UpdateAsync(update);

            if (update)
            {
                settings.Version = PluginLog.ReleaseVersion;
                // The selector saves only the Version property and leaves the other settings as
                // stored. Clearing the cache makes later loads read the new value.
                await settingService.SaveSettingAsync(settings, settings => settings.Version);
                await settingService.ClearCacheAsync();
            }

            await base.UpdateAsync(currentVersion, targetVersion);
        }
    }
}
