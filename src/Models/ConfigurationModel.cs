/*
 * Carries every value the help-desk settings page shows and posts back, as one flat record that
 * the admin view binds to and that model binding fills again on save. Most editable settings come
 * in pairs: the value itself and a matching _OverrideForStore flag. Each flag is read together
 * with ActiveStoreScopeConfiguration to decide whether a store-level value applies. Select-list
 * collections supply the dropdown choices. Unpaired values such as IsConnected, SetupWarnings or
 * HasApiToken have no per-store variant and only carry status to the page. The constructor seeds
 * every list, so a new model can be rendered before anything fills it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Web.Framework.Models;
using Nop.Web.Framework.Mvc;
using Nop.Web.Framework.Mvc.ModelBinding;

namespace MelveVo.Plugin.Misc.Zendesk.Models;

/// <summary>
/// Represents plugin configuration model
/// </summary>
public record ConfigurationModel : BaseNopModel
{
    #region Ctor

    /// <summary>
    /// Every collection starts empty rather than null, so the view can loop over dropdown options
    /// and warnings even when nothing has added to them.
    /// </summary>
    public ConfigurationModel()
    {
        SetupWarnings = new List<string>();
        AvailableAuthModes = new List<SelectListItem>();
        AvailableTicketPriorities = new List<SelectListItem>();
        AvailableTicketTypes = new List<SelectListItem>();
        AvailableWidgetTypes = new List<SelectListItem>();
        AvailableLogModes = new List<SelectListItem>();
    }

    #endregion

    #region Properties

    /// <summary>
    /// Selected store scope. In nopCommerce, 0 means the shared settings for all stores. A store id
    /// means the _OverrideForStore flags decide which values that store keeps for itself.
    /// </summary>
    public int ActiveStoreScopeConfiguration { get; set; }

    #region General

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.Zendesk.Fields.Enabled")]
    public bool Enabled { get; set; }
    /// <summary>
    /// Pattern for every _OverrideForStore flag below: it only matters when
    /// ActiveStoreScopeConfiguration is not 0, and it marks whether this field's value belongs to
    /// that store rather than being taken from the all-stores value.
    /// </summary>
    public bool Enabled_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.Zendesk.Fields.Subdomain")]
    public string Subdomain { get; set; }
    public bool Subdomain_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.Zendesk.Fields.AuthMode")]
    public int AuthModeId { get; set; }
    public bool AuthModeId_OverrideForStore { get; set; }
    public IList<SelectListItem> AvailableAuthModes { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.Zendesk.Fields.AgentEmail")]
    public string AgentEmail { get; set; }
    public bool AgentEmail_OverrideForStore { get; set; }

    /// <summary>
    /// DataType.Password renders a masked input, and NoTrim stops nopCommerce's binder from
    /// trimming whitespace, so the secret is posted exactly as typed.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.Zendesk.Fields.ApiToken")]
    [DataType(DataType.Password)]
    [NoTrim]
    public string ApiToken { get; set; }
    public bool ApiToken_OverrideForStore { get; set; }
    /// <summary>
    /// Has no display name or override flag, so it is not an editable setting but a status value
    /// passed to the view alongside ApiToken.
    /// </summary>
    public bool HasApiToken { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.Zendesk.Fields.OAuthClientId")]
    public string OAuthClientId { get; set; }
    public bool OAuthClientId_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.Zendesk.Fields.OAuthClientSecret")]
    [DataType(DataType.Password)]
    [NoTrim]
    public string OAuthClientSecret { get; set; }
    public bool OAuthClientSecret_OverrideForStore { get; set; }
    public bool HasOAuthClientSecret { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.Zendesk.Fields.OAuthScope")]
    public string OAuthScope { get; set; }
    public bool OAuthScope_OverrideForStore { get; set; }

    /// <summary>
    /// Has no override flag, so there is no per-store variant of it in this model.
    /// </summary>
    public string RedirectUrl { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.Zendesk.Fields.RateLimitPerMinute")]
    public int RateLimitPerMinute { get; set; }
    public bool RateLimitPerMinute_OverrideForStore { get; set; }

    /// <summary>
    /// The values from here through SetupWarnings have no display names and no override flags. They
    /// describe state for the page rather than per-store settings.
    /// </summary>
    public bool HasCredentials { get; set; }
    public bool IsConnected { get; set; }
    public bool NeedsReauthorization { get; set; }
    public string ConnectedUserName { get; set; }
    public string ConnectedUserEmail { get; set; }
    public string ConnectedUserRole { get; set; }
    /// <summary>
    /// Nullable, so an unset time is null and the view can test for it instead of comparing against
    /// DateTime.MinValue.
    /// </summary>
    public DateTime? ConnectedOn { get; set; }
    public int AccountRateLimit { get; set; }
    /// <summary>
    /// Seeded by the constructor, so an empty list, not null, is the no-warnings case.
    /// </summary>
    public IList<string> SetupWarnings { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.Zendesk.Fields.OrderNumberTicketFieldId")]
    public long OrderNumberTicketFieldId { get; set; }
    public bool OrderNumberTicketFieldId_OverrideForStore { get; set; }
    /// <summary>
    /// Has no override flag; a null value means no time has been recorded in the model.
    /// </summary>
    public DateTime? FieldsCreatedOn { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.Zendesk.Fields.SyncCustomers")]
    public bool SyncCustomers { get; set; }
    public bool SyncCustomers_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.Zendesk.Fields.SyncOnlyCustomersWithOrders")]
    public bool SyncOnlyCustomersWithOrders { get; set; }
    public bool SyncOnlyCustomersWithOrders_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.Zendesk.Fields.ExternalIdPrefix")]
    public string ExternalIdPrefix { get; set; }
    /// <summary>
    /// ExternalIdPrefix is paired with this lock flag instead of an _OverrideForStore flag, so the
    /// prefix has no per-store variant in this model.
    /// </summary>
    public bool ExternalIdPrefixLocked { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.Zendesk.Fields.CustomerTags")]
    public string CustomerTags { get; set; }
    public bool CustomerTags_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.Zendesk.Fields.TagCustomerRoles")]
    public bool TagCustomerRoles { get; set; }
    public bool TagCustomerRoles_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.Zendesk.Fields.SendOrderStatistics")]
    public bool SendOrderStatistics { get; set; }
    public bool SendOrderStatistics_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.Zendesk.Fields.MarkEmailsVerified")]
    public bool MarkEmailsVerified { get; set; }
    public bool MarkEmailsVerified_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.Zendesk.Fields.DeleteZendeskUserOnGdprDelete")]
    public bool DeleteZendeskUserOnGdprDelete { get; set; }
    public bool DeleteZendeskUserOnGdprDelete_OverrideForStore { get; set; }

    /// <summary>
    /// No range attribute is declared, so any int binds here, including 0 or a negative number.
    /// MaxTicketAttempts, TicketsPageSize and the other plain int settings behave the same way.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.Zendesk.Fields.MaxSyncAttempts")]
    public int MaxSyncAttempts { get; set; }
    public bool MaxSyncAttempts_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.Zendesk.Fields.InitialSyncFromDateUtc")]
    [UIHint("DateTimeNullable")]
    public DateTime? InitialSyncFromDateUtc { get; set; }
    public bool InitialSyncFromDateUtc_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.Zendesk.Fields.CreateTicketsFromContactForm")]
    public bool CreateTicketsFromContactForm { get; set; }
    public bool CreateTicketsFromContactForm_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.Zendesk.Fields.CreateTicketsForReturnRequests")]
    public bool CreateTicketsForReturnRequests { get; set; }
    public bool CreateTicketsForReturnRequests_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.Zendesk.Fields.TicketTags")]
    public string TicketTags { get; set; }
    public bool TicketTags_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.Zendesk.Fields.DefaultTicketPriority")]
    public int DefaultTicketPriorityId { get; set; }
    public bool DefaultTicketPriorityId_OverrideForStore { get; set; }
    public IList<SelectListItem> AvailableTicketPriorities { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.Zendesk.Fields.DefaultTicketType")]
    public int DefaultTicketTypeId { get; set; }
    public bool DefaultTicketTypeId_OverrideForStore { get; set; }
    public IList<SelectListItem> AvailableTicketTypes { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.Zendesk.Fields.DefaultGroupId")]
    public long DefaultGroupId { get; set; }
    public bool DefaultGroupId_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.Zendesk.Fields.BrandId")]
    public long BrandId { get; set; }
    public bool BrandId_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.Zendesk.Fields.MaxTicketAttempts")]
    public int MaxTicketAttempts { get; set; }
    public bool MaxTicketAttempts_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.Zendesk.Fields.EnableCustomerTickets")]
    public bool EnableCustomerTickets { get; set; }
    public bool EnableCustomerTickets_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.Zendesk.Fields.AllowNewTicketsFromAccount")]
    public bool AllowNewTicketsFromAccount { get; set; }
    public bool AllowNewTicketsFromAccount_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.Zendesk.Fields.AllowCustomerReplies")]
    public bool AllowCustomerReplies { get; set; }
    public bool AllowCustomerReplies_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.Zendesk.Fields.ShowHelpButtonOnOrderDetails")]
    public bool ShowHelpButtonOnOrderDetails { get; set; }
    public bool ShowHelpButtonOnOrderDetails_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.Zendesk.Fields.TicketsPageSize")]
    public int TicketsPageSize { get; set; }
    public bool TicketsPageSize_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.Zendesk.Fields.WidgetEnabled")]
    public bool WidgetEnabled { get; set; }
    public bool WidgetEnabled_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.Zendesk.Fields.WidgetType")]
    public int WidgetTypeId { get; set; }
    public bool WidgetTypeId_OverrideForStore { get; set; }
    public IList<SelectListItem> AvailableWidgetTypes { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.Zendesk.Fields.WidgetKey")]
    public string WidgetKey { get; set; }
    public bool WidgetKey_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.Zendesk.Fields.WidgetSetLocale")]
    public bool WidgetSetLocale { get; set; }
    public bool WidgetSetLocale_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.Zendesk.Fields.WidgetHideOnCheckout")]
    public bool WidgetHideOnCheckout { get; set; }
    public bool WidgetHideOnCheckout_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.Zendesk.Fields.MessagingAuthenticationEnabled")]
    public bool MessagingAuthenticationEnabled { get; set; }
    public bool MessagingAuthenticationEnabled_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.Zendesk.Fields.MessagingKeyId")]
    public string MessagingKeyId { get; set; }
    public bool MessagingKeyId_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.Zendesk.Fields.MessagingSharedSecret")]
    [DataType(DataType.Password)]
    [NoTrim]
    public string MessagingSharedSecret { get; set; }
    public bool MessagingSharedSecret_OverrideForStore { get; set; }
    /// <summary>
    /// Has no display name or override flag; it is a status value for the view next to
    /// MessagingSharedSecret.
    /// </summary>
    public bool HasMessagingSharedSecret { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.Zendesk.Fields.MessagingTokenLifetimeMinutes")]
    public int MessagingTokenLifetimeMinutes { get; set; }
    public bool MessagingTokenLifetimeMinutes_OverrideForStore { get; set; }
    
    /// <summary>
    /// Has no override flag, so one value stands for all stores in this model.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.Zendesk.Fields.AgentApiKey")]
    public string AgentApiKey { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.Zendesk.Fields.AgentOrdersToShow")]
    public int AgentOrdersToShow { get; set; }
    public bool AgentOrdersToShow_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.Zendesk.Fields.AgentShowInternalOrderNotes")]
    public bool AgentShowInternalOrderNotes { get; set; }
    public bool AgentShowInternalOrderNotes_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.Zendesk.Fields.AgentAllowOrderNotes")]
    public bool AgentAllowOrderNotes { get; set; }
    public bool AgentAllowOrderNotes_OverrideForStore { get; set; }

    /// <summary>
    /// PingUrl and StoreNotPublic have no display names or override flags and only carry values to
    /// the page.
    /// </summary>
    public string PingUrl { get; set; }
    public bool StoreNotPublic { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.Zendesk.Fields.LogMode")]
    public int LogModeId { get; set; }
    public bool LogModeId_OverrideForStore { get; set; }
    public IList<SelectListItem> AvailableLogModes { get; set; }

    /// <summary>
    /// Has no override flag. It is a plain int, so 0 or a negative number binds without complaint.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.Zendesk.Fields.LogRetentionDays")]
    public int LogRetentionDays { get; set; }

    /// <summary>
    /// Has no override flag, so the same value holds whatever store scope is selected.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.Zendesk.Fields.showDebugInfo")]
    public bool showDebugInfo { get; set; }

    /// <summary>
    /// The licence values from here to the end have no override flags and no per-store variants in
    /// this model.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.Zendesk.Fields.SerialNumber")]
    public string SerialNumber { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.Zendesk.Fields.StoreUrl")]
    public string StoreUrl { get; set; }
    public LicenseStatus LicenseStatus { get; set; }
    /// <summary>
    /// Kept as a string, so the view shows whatever text was set rather than formatting a date
    /// itself.
    /// </summary>
    public string TrialPeriodEnd { get; set; }

    #endregion

    #endregion
}
