/*
 * Keeps the plugin's default locale texts in a dictionary keyed by resource name and writes or
 * removes them through the localization service. Install pushes every pair, uninstall deletes by
 * the same key set, and update runs install only when its flag is set, so all three act on exactly
 * what the dictionary holds at that moment. The dictionary ignores case in its own lookups.
 * Because it is filled with index assignments, a repeated key, even one that differs only in case,
 * throws nothing and keeps the later text.
 */
using Nop.Core.Infrastructure;
using Nop.Services.Localization;

namespace MelveVo.Plugin.Misc.Zendesk;

/// <summary>
/// The plugin's locale resources
/// </summary>
public static class InstallLocaleResources
{
    /// <summary>
    /// The default resource texts
    /// </summary>
    public static Dictionary<string, string> Resources { get; } = new(StringComparer.InvariantCultureIgnoreCase)
    {
        ["Admin.MelveVo.Plugin.Misc.Zendesk.CreateTicket.Internal"] = "Create ticket internal",
        ["Admin.MelveVo.Plugin.Misc.Zendesk.CreateTicket.Message"] = "Create ticket message",
        ["Admin.MelveVo.Plugin.Misc.Zendesk.CreateTicket.Subject"] = "Create ticket subject",
        ["Admin.MelveVo.Plugin.Misc.Zendesk.Fields.AgentAllowOrderNotes"] = "Agent allow order notes",
        ["Admin.MelveVo.Plugin.Misc.Zendesk.Fields.AgentApiKey"] = "Agent api key",
        ["Admin.MelveVo.Plugin.Misc.Zendesk.Fields.AgentEmail"] = "Agent email",
        ["Admin.MelveVo.Plugin.Misc.Zendesk.Fields.AgentOrdersToShow"] = "Agent orders to show",
        ["Admin.MelveVo.Plugin.Misc.Zendesk.Fields.AgentShowInternalOrderNotes"] = "Agent show internal order notes",
        ["Admin.MelveVo.Plugin.Misc.Zendesk.Fields.AllowCustomerReplies"] = "Allow customer replies",
        ["Admin.MelveVo.Plugin.Misc.Zendesk.Fields.AllowNewTicketsFromAccount"] = "Allow new tickets from account",
        ["Admin.MelveVo.Plugin.Misc.Zendesk.Fields.ApiToken"] = "Api token",
        ["Admin.MelveVo.Plugin.Misc.Zendesk.Fields.AuthMode"] = "Auth mode",
        ["Admin.MelveVo.Plugin.Misc.Zendesk.Fields.BrandId"] = "Brand id",
        ["Admin.MelveVo.Plugin.Misc.Zendesk.Fields.CreateTicketsForReturnRequests"] = "Create tickets for return requests",
        ["Admin.MelveVo.Plugin.Misc.Zendesk.Fields.CreateTicketsFromContactForm"] = "Create tickets from contact form",
        ["Admin.MelveVo.Plugin.Misc.Zendesk.Fields.CustomerTags"] = "Customer tags",
        ["Admin.MelveVo.Plugin.Misc.Zendesk.Fields.DefaultGroupId"] = "Default group id",
        ["Admin.MelveVo.Plugin.Misc.Zendesk.Fields.DefaultTicketPriority"] = "Default ticket priority",
        ["Admin.MelveVo.Plugin.Misc.Zendesk.Fields.DefaultTicketType"] = "Default ticket type",
        ["Admin.MelveVo.Plugin.Misc.Zendesk.Fields.DeleteZendeskUserOnGdprDelete"] = "Delete zendesk user on gdpr delete",
        ["Admin.MelveVo.Plugin.Misc.Zendesk.Fields.EnableCustomerTickets"] = "Enable customer tickets",
        ["Admin.MelveVo.Plugin.Misc.Zendesk.Fields.Enabled"] = "Enabled",
        ["Admin.MelveVo.Plugin.Misc.Zendesk.Fields.ExternalIdPrefix"] = "External id prefix",
        ["Admin.MelveVo.Plugin.Misc.Zendesk.Fields.InitialSyncFromDateUtc"] = "Initial sync from date utc",
        ["Admin.MelveVo.Plugin.Misc.Zendesk.Fields.LogMode"] = "Log mode",
        ["Admin.MelveVo.Plugin.Misc.Zendesk.Fields.LogRetentionDays"] = "Log retention days",
        ["Admin.MelveVo.Plugin.Misc.Zendesk.Fields.MarkEmailsVerified"] = "Mark emails verified",
        ["Admin.MelveVo.Plugin.Misc.Zendesk.Fields.MaxSyncAttempts"] = "Max sync attempts",
        ["Admin.MelveVo.Plugin.Misc.Zendesk.Fields.MaxTicketAttempts"] = "Max ticket attempts",
        ["Admin.MelveVo.Plugin.Misc.Zendesk.Fields.MessagingAuthenticationEnabled"] = "Messaging authentication enabled",
        ["Admin.MelveVo.Plugin.Misc.Zendesk.Fields.MessagingKeyId"] = "Messaging key id",
        ["Admin.MelveVo.Plugin.Misc.Zendesk.Fields.MessagingSharedSecret"] = "Messaging shared secret",
        ["Admin.MelveVo.Plugin.Misc.Zendesk.Fields.MessagingTokenLifetimeMinutes"] = "Messaging token lifetime minutes",
        ["Admin.MelveVo.Plugin.Misc.Zendesk.Fields.OAuthClientId"] = "Oauth client id",
        ["Admin.MelveVo.Plugin.Misc.Zendesk.Fields.OAuthClientSecret"] = "Oauth client secret",
        ["Admin.MelveVo.Plugin.Misc.Zendesk.Fields.OAuthScope"] = "Oauth scope",
        ["Admin.MelveVo.Plugin.Misc.Zendesk.Fields.OrderNumberTicketFieldId"] = "Order number ticket field id",
        ["Admin.MelveVo.Plugin.Misc.Zendesk.Fields.RateLimitPerMinute"] = "Rate limit per minute",
        ["Admin.MelveVo.Plugin.Misc.Zendesk.Fields.SendOrderStatistics"] = "Send order statistics",
        ["Admin.MelveVo.Plugin.Misc.Zendesk.Fields.SerialNumber"] = "Serial number",
        ["Admin.MelveVo.Plugin.Misc.Zendesk.Fields.showDebugInfo"] = "Show debug info",
        ["Admin.MelveVo.Plugin.Misc.Zendesk.Fields.ShowHelpButtonOnOrderDetails"] = "Show help button on order details",
        ["Admin.MelveVo.Plugin.Misc.Zendesk.Fields.StoreUrl"] = "Store url",
        ["Admin.MelveVo.Plugin.Misc.Zendesk.Fields.Subdomain"] = "Subdomain",
        ["Admin.MelveVo.Plugin.Misc.Zendesk.Fields.SyncCustomers"] = "Sync customers",
        ["Admin.MelveVo.Plugin.Misc.Zendesk.Fields.SyncOnlyCustomersWithOrders"] = "Sync only customers with orders",
        ["Admin.MelveVo.Plugin.Misc.Zendesk.Fields.TagCustomerRoles"] = "Tag customer roles",
        ["Admin.MelveVo.Plugin.Misc.Zendesk.Fields.TicketsPageSize"] = "Tickets page size",
        ["Admin.MelveVo.Plugin.Misc.Zendesk.Fields.TicketTags"] = "Ticket tags",
        ["Admin.MelveVo.Plugin.Misc.Zendesk.Fields.WidgetEnabled"] = "Widget enabled",
        ["Admin.MelveVo.Plugin.Misc.Zendesk.Fields.WidgetHideOnCheckout"] = "Widget hide on checkout",
        ["Admin.MelveVo.Plugin.Misc.Zendesk.Fields.WidgetKey"] = "Widget key",
        ["Admin.MelveVo.Plugin.Misc.Zendesk.Fields.WidgetSetLocale"] = "Widget set locale",
        ["Admin.MelveVo.Plugin.Misc.Zendesk.Fields.WidgetType"] = "Widget type",
        ["Admin.MelveVo.Plugin.Misc.Zendesk.Log.CreatedOn"] = "Log created on",
        ["Admin.MelveVo.Plugin.Misc.Zendesk.Log.CustomerId"] = "Log customer id",
        ["Admin.MelveVo.Plugin.Misc.Zendesk.Log.Details"] = "Log details",
        ["Admin.MelveVo.Plugin.Misc.Zendesk.Log.LogLevel"] = "Log log level",
        ["Admin.MelveVo.Plugin.Misc.Zendesk.Log.LogType"] = "Log log type",
        ["Admin.MelveVo.Plugin.Misc.Zendesk.Log.Message"] = "Log message",
        ["Admin.MelveVo.Plugin.Misc.Zendesk.Log.OrderId"] = "Log order id",
        ["Admin.MelveVo.Plugin.Misc.Zendesk.Log.Search.CreatedFrom"] = "Search created from",
        ["Admin.MelveVo.Plugin.Misc.Zendesk.Log.Search.CreatedTo"] = "Search created to",
        ["Admin.MelveVo.Plugin.Misc.Zendesk.Log.Search.CustomerId"] = "Search customer id",
        ["Admin.MelveVo.Plugin.Misc.Zendesk.Log.Search.LogLevel"] = "Search log level",
        ["Admin.MelveVo.Plugin.Misc.Zendesk.Log.Search.LogType"] = "Search log type",
        ["Admin.MelveVo.Plugin.Misc.Zendesk.Log.Search.OrderId"] = "Search order id",
        ["Admin.MelveVo.Plugin.Misc.Zendesk.Log.Search.SearchText"] = "Search search text",
        ["Admin.MelveVo.Plugin.Misc.Zendesk.Log.Search.Store"] = "Search store",
        ["Admin.MelveVo.Plugin.Misc.Zendesk.Log.Store"] = "Log store",
        ["Admin.MelveVo.Plugin.Misc.Zendesk.Log.TicketId"] = "Log ticket id",
        ["Admin.MelveVo.Plugin.Misc.Zendesk.Sync.Attempts"] = "Sync attempts",
        ["Admin.MelveVo.Plugin.Misc.Zendesk.Sync.Customer"] = "Sync customer",
        ["Admin.MelveVo.Plugin.Misc.Zendesk.Sync.Email"] = "Sync email",
        ["Admin.MelveVo.Plugin.Misc.Zendesk.Sync.LastError"] = "Sync last error",
        ["Admin.MelveVo.Plugin.Misc.Zendesk.Sync.NextAttemptOn"] = "Sync next attempt on",
        ["Admin.MelveVo.Plugin.Misc.Zendesk.Sync.Search.Email"] = "Search email",
        ["Admin.MelveVo.Plugin.Misc.Zendesk.Sync.Search.Status"] = "Search status",
        ["Admin.MelveVo.Plugin.Misc.Zendesk.Sync.Search.Store"] = "Search store",
        ["Admin.MelveVo.Plugin.Misc.Zendesk.Sync.Status"] = "Sync status",
        ["Admin.MelveVo.Plugin.Misc.Zendesk.Sync.SyncedOn"] = "Sync synced on",
        ["Admin.MelveVo.Plugin.Misc.Zendesk.Sync.ZendeskUserId"] = "Sync zendesk user id",
        ["Admin.MelveVo.Plugin.Misc.Zendesk.Ticket.CreatedOn"] = "Ticket created on",
        ["Admin.MelveVo.Plugin.Misc.Zendesk.Ticket.LastError"] = "Ticket last error",
        ["Admin.MelveVo.Plugin.Misc.Zendesk.Ticket.Order"] = "Ticket order",
        ["Admin.MelveVo.Plugin.Misc.Zendesk.Ticket.Requester"] = "Ticket requester",
        ["Admin.MelveVo.Plugin.Misc.Zendesk.Ticket.Search.Email"] = "Search email",
        ["Admin.MelveVo.Plugin.Misc.Zendesk.Ticket.Search.OrderId"] = "Search order id",
        ["Admin.MelveVo.Plugin.Misc.Zendesk.Ticket.Search.Source"] = "Search source",
        ["Admin.MelveVo.Plugin.Misc.Zendesk.Ticket.Search.Status"] = "Search status",
        ["Admin.MelveVo.Plugin.Misc.Zendesk.Ticket.Search.Store"] = "Search store",
        ["Admin.MelveVo.Plugin.Misc.Zendesk.Ticket.Source"] = "Ticket source",
        ["Admin.MelveVo.Plugin.Misc.Zendesk.Ticket.Status"] = "Ticket status",
        ["Admin.MelveVo.Plugin.Misc.Zendesk.Ticket.Subject"] = "Ticket subject",
        ["Admin.MelveVo.Plugin.Misc.Zendesk.Ticket.TicketStatus"] = "Ticket ticket status",
        ["Admin.MelveVo.Plugin.Misc.Zendesk.Ticket.ZendeskTicketId"] = "Ticket zendesk ticket id",
        ["FNSMisc.Zendesk.Admin.Configuration.Saved"] = "Configuration saved",
        ["FNSMisc.Zendesk.Admin.Configuration.TestConnection.Connected"] = "Connected as {0} ({1}).",
        ["FNSMisc.Zendesk.Admin.Configuration.TestConnection.Error"] = "The connection failed: {0}",
        ["FNSMisc.Zendesk.Configure.FieldsCreated"] = "The Zendesk fields are ready; the order number ticket field is {0}.",
        ["FNSMisc.Zendesk.Configure.FieldsCreated.Error"] = "The Zendesk fields could not be created: {0}",
        ["FNSMisc.Zendesk.Configure.Warning.CredentialsMissing"] = "Enter the credentials of the authentication mode.",
        ["FNSMisc.Zendesk.Configure.Warning.NotConnected"] = "The plugin is not connected to Zendesk yet: test the connection or connect with OAuth.",
        ["FNSMisc.Zendesk.Configure.Warning.SubdomainMissing"] = "Enter your Zendesk subdomain.",
        ["FNSMisc.Zendesk.Configure.Warning.WidgetKeyMissing"] = "The widget is on but has no key.",
        ["FNSMisc.Zendesk.Fields.Subdomain.InvalidFormat"] = "The subdomain is not a valid Zendesk subdomain.",
        ["FNSMisc.Zendesk.OAuth.Connected"] = "Connected to Zendesk with OAuth.",
        ["FNSMisc.Zendesk.OAuth.ConnectedAs.Format"] = "Connected as {0} ({1}).",
        ["FNSMisc.Zendesk.OAuth.Disconnected"] = "Disconnected from Zendesk.",
        ["FNSMisc.Zendesk.OAuth.Error.ClientIdOrSecretIsMissing"] = "enter the OAuth client identifier and secret.",
        ["FNSMisc.Zendesk.OAuth.Error.Format"] = "OAuth failed: {0}",
        ["FNSMisc.Zendesk.OAuth.Error.InvalidStateOrCode"] = "The answer from Zendesk did not match this request; connect again.",
        ["MelveVo.Plugin.Misc.Zendesk.Account.Details.Reply"] = "Details reply",
        ["MelveVo.Plugin.Misc.Zendesk.Account.New.Message"] = "New message",
        ["MelveVo.Plugin.Misc.Zendesk.Account.New.Order"] = "New order",
        ["MelveVo.Plugin.Misc.Zendesk.Account.New.Subject"] = "New subject",
        ["MelveVo.Plugin.Misc.Zendesk.Admin.Customer.NoEmail"] = "The customer has no email address for a ticket.",
        ["MelveVo.Plugin.Misc.Zendesk.Admin.Order.CreateTicket.Created"] = "Zendesk ticket #{0} created.",
        ["MelveVo.Plugin.Misc.Zendesk.Admin.Order.CreateTicket.Error"] = "The ticket could not be created: {0}",
        ["MelveVo.Plugin.Misc.Zendesk.Admin.Order.CreateTicket.Queued"] = "The ticket is queued and will be sent to Zendesk shortly.",
        ["MelveVo.Plugin.Misc.Zendesk.Admin.Order.CreateTicket.Subject.Default"] = "Order {0}",
        ["MelveVo.Plugin.Misc.Zendesk.Admin.Order.Tickets.Error"] = "The order's tickets could not be read: {0}",
        ["MelveVo.ZendeskIntegration.CustomerCard.Tickets.Error"] = "The customer's tickets could not be read: {0}",
        ["MelveVo.ZendeskIntegration.CustomerSync.Queue.Success"] = "{0} customer(s) queued for synchronization.",
        ["MelveVo.ZendeskIntegration.CustomerSync.Retry.Success"] = "{0} failed customer(s) queued again.",
        ["MelveVo.ZendeskIntegration.CustomerSync.Select.Error"] = "Select at least one customer.",
        ["MelveVo.ZendeskIntegration.CustomerSync.Sync.Now.Error"] = "Synchronization failed: {0}",
        ["MelveVo.ZendeskIntegration.CustomerSync.Sync.Now.Success"] = "Synchronized with Zendesk user {0}.",
        ["Plugins.MelveVo.Zendesk.Comment.Agent"] = "Support agent",
        ["Plugins.MelveVo.Zendesk.Comment.You"] = "You",
        ["Plugins.MelveVo.Zendesk.Error.GuestUserCreation"] = "Zendesk did not create the guest requester.",
        ["Plugins.MelveVo.Zendesk.Error.UserValidation"] = "Zendesk did not accept the requester.",
        ["Plugins.MelveVo.Zendesk.Fields.Error.CredentialsMissing"] = "Enter and save the Zendesk credentials first.",
        ["Plugins.MelveVo.Zendesk.Fields.Error.InvalidCreateResponse"] = "Zendesk did not return the new field.",
        ["Plugins.MelveVo.Zendesk.Fields.TicketFieldDescription"] = "The number of the store order the ticket is about.",
        ["Plugins.MelveVo.Zendesk.Fields.UserFieldDescription"] = "Filled in by the store.",
        ["Plugins.MelveVo.Zendesk.Log.Fields.OrderNumberFieldCreateFailed"] = "Log order number field create failed",
        ["Plugins.MelveVo.Zendesk.Log.Fields.TicketFieldsListFailed"] = "Log ticket fields list failed",
        ["Plugins.MelveVo.Zendesk.Log.Fields.UserFieldCreateFailed"] = "Log user field create failed",
        ["Plugins.MelveVo.Zendesk.Log.Fields.UserFieldsListFailed"] = "Log user fields list failed",
        ["Plugins.MelveVo.Zendesk.Subject.ContactForm"] = "Contact form message from {0}",
        ["Plugins.MelveVo.Zendesk.Tickets.Create.MessageRequired"] = "Enter a message.",
        ["Plugins.MelveVo.Zendesk.Tickets.Retry.Success"] = "The ticket is queued for another attempt.",
        ["Plugins.MelveVo.Zendesk.TicketStatus.closed"] = "Closed",
        ["Plugins.MelveVo.Zendesk.TicketStatus.hold"] = "On hold",
        ["Plugins.MelveVo.Zendesk.TicketStatus.new"] = "New",
        ["Plugins.MelveVo.Zendesk.TicketStatus.open"] = "Open",
        ["Plugins.MelveVo.Zendesk.TicketStatus.pending"] = "Awaiting your reply",
        ["Plugins.MelveVo.Zendesk.TicketStatus.queued"] = "Being sent",
        ["Plugins.MelveVo.Zendesk.TicketStatus.solved"] = "Solved",
        ["Plugins.Misc.MelveVo.ZendeskTicket.CustomerFields.CreateFirst"] = "Create the Zendesk fields first.",
        ["Plugins.Misc.MelveVo.ZendeskTicket.Fields.AgentApiKey.Required"] = "Generate an agent API key for the Zendesk agent app.",
        ["Plugins.Misc.MelveVo.ZendeskTicket.QueueAllSuccess"] = "{0} customer(s) queued for synchronization.",
        ["Plugins.Misc.MelveVo.ZendeskTicket.SuccessRestoreDefaultResources"] = "The default texts have been restored.",
        ["Plugins.Misc.MelveVo.ZendeskTicket.TaskCompletedWithStats"] = "Run finished: {0} processed, {1} succeeded, {2} failed, {3} skipped, {4} tickets created, {5} customers synchronized, {6} import jobs submitted.",
        ["Plugins.Misc.MelveVo.ZendeskTicket.TaskPreviouslyLaunched"] = "A run is already in progress.",
        ["Plugins.ZENDATRA.Zendesk"] = "Zendesk Support",
        ["Plugins.ZENDATRA.Zendesk.Menu.Credentials"] = "Configuration",
        ["Plugins.ZENDATRA.Zendesk.Menu.CustomerLinks"] = "Customer synchronization",
        ["Plugins.ZENDATRA.Zendesk.Menu.Logs"] = "Integration log",
        ["Plugins.ZENDATRA.Zendesk.Menu.TicketLinks"] = "Tickets",
        ["Zendesk.DefaultOrderSubject"] = "Question about order {0}",
        ["Zendesk.EnterMessageError"] = "Please enter a message.",
        ["Zendesk.EnterReplyError"] = "Please enter a message.",
        ["Zendesk.EnterSubjectError"] = "Please enter a subject.",
        ["Zendesk.NewTicketCreated"] = "Your request #{0} has been created.",
        ["Zendesk.NewTicketQueued"] = "Your request has been received and will be sent to support shortly.",
        ["Zendesk.NoOrder"] = "No order",
        ["Zendesk.ReplyAdded"] = "Your reply has been added.",
        ["Zendesk.ReplyQueued"] = "The ticket is closed; please open a new request.",
        ["Zendesk.TicketNotAvailable"] = "This ticket is not available.",
        ["Zendesk.WidgetUnavailable"] = "Support is not available at the moment. Please try again later.",
    };

    /// <summary>
    /// Adds the default texts, or puts them back when they were changed
    /// </summary>
    public static async Task InstallAsync()
    {
        // The localization service is looked up through the engine context at call time because
        // the class is static and has no constructor injection, so the engine must already be
        // running when this is called. The whole dictionary goes in one call. Texts with
        // composite-format placeholders are stored as they are and filled in later by callers with
        // string.Format. The test-connection text takes the name as {0} and the email as {1}, and
        // the run-statistics text needs seven arguments, {0} to {6}; passing fewer makes
        // string.Format throw a FormatException.
        await EngineContext.Current.Resolve<ILocalizationService>().AddOrUpdateLocaleResourceAsync(Resources);
    }

    /// <summary>
    /// Removes the plugin's texts
    /// </summary>
    public static async Task UnInstallAsync()
    {
        // Only the keys are needed for deletion; they are copied into a list, so the call works on
        // a snapshot of the dictionary's keys at that moment. Resource names that are not in the
        // dictionary, such as ones dropped from it earlier, are not touched by this call.
        await EngineContext.Current.Resolve<ILocalizationService>().DeleteLocaleResourcesAsync(Resources.Keys.ToList());
    }

    /// <summary>
    /// Brings the texts up to date when the plugin's version changes
    /// </summary>
    public static async Task UpdateAsync(bool update)
    {
        // With false nothing is written. With true every default text is pushed again exactly as
        // in install, so an update rewrites the whole set rather than only new or changed keys.
        if (update)
            await InstallAsync();
    }
}
