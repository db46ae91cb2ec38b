using System;
using MelveVo.Plugin.Misc.Zendesk.Domain;
using Nop.Core.Configuration;

namespace MelveVo.Plugin.Misc.Zendesk;

/// <summary>
/// Plugin settings
/// </summary>
public class ZendeskSettings : ISettings
{
    #region Instance Settings

    /// <summary>
    /// Gets or sets a value indicating whether the plugin is enabled
    /// </summary>
    public bool Enabled { get; set; }

    /// <summary>
    /// Gets or sets the Zendesk Support subdomain (the part before .zendesk.com)
    /// </summary>
    public string Subdomain { get; set; }

    /// <summary>
    /// Gets or sets the authentication mode
    /// </summary>
    public ZendeskAuthMode AuthMode { get; set; }

    /// <summary>
    /// Gets or sets the agent email used as the username for API token authentication
    /// </summary>
    public string AgentEmail { get; set; }

    /// <summary>
    /// Gets or sets the Zendesk API token
    /// </summary>
    public string ApiToken { get; set; }

    /// <summary>
    /// Gets or sets the OAuth 2.0 client identifier
    /// </summary>
    public string OAuthClientId { get; set; }

    /// <summary>
    /// Gets or sets the OAuth 2.0 client secret
    /// </summary>
    public string OAuthClientSecret { get; set; }

    /// <summary>
    /// Gets or sets the OAuth 2.0 requested scope (for example "read write")
    /// </summary>
    public string OAuthScope { get; set; }

    /// <summary>
    /// Gets or sets the name of the connected user
    /// </summary>
    public string ConnectedUserName { get; set; }

    /// <summary>
    /// Gets or sets the email of the connected user
    /// </summary>
    public string ConnectedUserEmail { get; set; }

    /// <summary>
    /// Gets or sets the role of the connected user
    /// </summary>
    public string ConnectedUserRole { get; set; }

    /// <summary>
    /// Gets or sets the identifier of the connected user
    /// </summary>
    public long ConnectedUserId { get; set; }

    /// <summary>
    /// Gets or sets the date and time (UTC) of the connection
    /// </summary>
    public DateTime? ConnectedOnUtc { get; set; }

    /// <summary>
    /// Gets or sets the account rate limit
    /// </summary>
    public int AccountRateLimit { get; set; }

    /// <summary>
    /// Gets or sets the rate limit per minute
    /// </summary>
    public int RateLimitPerMinute { get; set; }

    /// <summary>
    /// Gets or sets the identifier of the order number ticket field
    /// </summary>
    public long OrderNumberTicketFieldId { get; set; }

    /// <summary>
    /// Gets or sets the date and time (UTC) the fields were created
    /// </summary>
    public DateTime? FieldsCreatedOnUtc { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether customers are synchronised
    /// </summary>
    public bool SyncCustomers { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether only customers with orders are synchronised
    /// </summary>
    public bool SyncOnlyCustomersWithOrders { get; set; }

    /// <summary>
    /// Gets or sets the external identifier prefix
    /// </summary>
    public string ExternalIdPrefix { get; set; }

    /// <summary>
    /// Gets or sets the customer tags
    /// </summary>
    public string CustomerTags { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether customer roles are added as tags
    /// </summary>
    public bool TagCustomerRoles { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether order statistics are sent
    /// </summary>
    public bool SendOrderStatistics { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether emails are marked as verified
    /// </summary>
    public bool MarkEmailsVerified { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether the Zendesk user is deleted on a GDPR delete
    /// </summary>
    public bool DeleteZendeskUserOnGdprDelete { get; set; }

    /// <summary>
    /// Gets or sets the maximum number of synchronisation attempts
    /// </summary>
    public int MaxSyncAttempts { get; set; }

    /// <summary>
    /// Gets or sets the date (UTC) from which the initial synchronisation starts
    /// </summary>
    public DateTime? InitialSyncFromDateUtc { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether tickets are created from the contact form
    /// </summary>
    public bool CreateTicketsFromContactForm { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether tickets are created for return requests
    /// </summary>
    public bool CreateTicketsForReturnRequests { get; set; }

    /// <summary>
    /// Gets or sets the ticket tags
    /// </summary>
    public string TicketTags { get; set; }

    /// <summary>
    /// Gets or sets the default ticket priority
    /// </summary>
    public ZendeskTicketPriority DefaultTicketPriority { get; set; }

    /// <summary>
    /// Gets or sets the default ticket type
    /// </summary>
    public ZendeskTicketType DefaultTicketType { get; set; }

    /// <summary>
    /// Gets or sets the default group identifier
    /// </summary>
    public long DefaultGroupId { get; set; }

    /// <summary>
    /// Gets or sets the brand identifier
    /// </summary>
    public long BrandId { get; set; }

    /// <summary>
    /// Gets or sets the maximum number of ticket attempts
    /// </summary>
    public int MaxTicketAttempts { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether customer tickets are enabled
    /// </summary>
    public bool EnableCustomerTickets { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether new tickets are allowed from the account
    /// </summary>
    public bool AllowNewTicketsFromAccount { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether customer replies are allowed
    /// </summary>
    public bool AllowCustomerReplies { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether the help button is shown on order details
    /// </summary>
    public bool ShowHelpButtonOnOrderDetails { get; set; }

    /// <summary>
    /// Gets or sets the tickets page size
    /// </summary>
    public int TicketsPageSize { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether the widget is enabled
    /// </summary>
    public bool WidgetEnabled { get; set; }

    /// <summary>
    /// Gets or sets the widget type
    /// </summary>
    public ZendeskWidgetType WidgetType { get; set; }

    /// <summary>
    /// Gets or sets the widget key
    /// </summary>
    public string WidgetKey { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether the widget locale is set
    /// </summary>
    public bool WidgetSetLocale { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether the widget is hidden on checkout
    /// </summary>
    public bool WidgetHideOnCheckout { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether messaging authentication is enabled
    /// </summary>
    public bool MessagingAuthenticationEnabled { get; set; }

    /// <summary>
    /// Gets or sets the messaging key identifier
    /// </summary>
    public string MessagingKeyId { get; set; }

    /// <summary>
    /// Gets or sets the messaging shared secret
    /// </summary>
    public string MessagingSharedSecret { get; set; }

    /// <summary>
    /// Gets or sets the messaging token lifetime in minutes
    /// </summary>
    public int MessagingTokenLifetimeMinutes { get; set; }

    /// <summary>
    /// Gets or sets the agent API key
    /// </summary>
    public string AgentApiKey { get; set; }

    /// <summary>
    /// Gets or sets the number of orders shown to agents
    /// </summary>
    public int AgentOrdersToShow { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether internal order notes are shown to agents
    /// </summary>
    public bool AgentShowInternalOrderNotes { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether agents may add order notes
    /// </summary>
    public bool AgentAllowOrderNotes { get; set; }

    /// <summary>
    /// Gets or sets the log mode
    /// </summary>
    public IntegrationLogMode LogMode { get; set; }

    /// <summary>
    /// Gets or sets the number of days log records are kept
    /// </summary>
    public int LogRetentionDays { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether debug information is shown
    /// </summary>
    public bool showDebugInfo { get; set; }

    /// <summary>
    /// Gets or sets the serial number
    /// </summary>
    public string SerialNumber { get; set; }

    /// <summary>
    /// Gets or sets the version
    /// </summary>
    public int Version { get; set; }

    /// <summary>
    /// Gets or sets the language (culture) of the texts the plugin writes into Zendesk; empty for the plugin's default texts
    /// </summary>
    public string Language { get; set; }

    #endregion
}
