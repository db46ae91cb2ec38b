using Microsoft.AspNetCore.WebUtilities;
using System.Security.Cryptography;

namespace MelveVo.Plugin.Misc.Zendesk;

/// <summary>Represents default values related to Zendesk Helpdesk</summary>
public static class ZendeskDefaults
{
	#region Constants

	/// <summary>The prefix of the plugin's table names</summary>
	public const string TablePrefix = "ZENDATRA_ZD_";

	/// <summary>The scheduled task type (full name)</summary>
	public const string TaskType = "MelveVo.Plugin.Misc.Zendesk.ZendeskTask";

	/// <summary>The scheduled task name</summary>
	public const string TaskName = "Zendesk Helpdesk (synchronize)";

	/// <summary>The default scheduled task period (seconds)</summary>
	public const int TaskSeconds = 300;

	/// <summary>The user agent sent with requests</summary>
	public const string UserAgent = "MelveVo-nopCommerce-Zendesk/1.00";

	/// <summary>The default request timeout (seconds)</summary>
	public const int RequestTimeoutSeconds = 30;

	/// <summary>The shorter timeout used when the administrator waits inside the page (seconds)</summary>
	public const int InlineTimeoutSeconds = 15;

	/// <summary>The maximum number of attempts for one request</summary>
	public const int MaxAttemptsPerRequest = 3;

	/// <summary>The default rate limit per minute</summary>
	public const int DefaultRateLimitPerMinute = 150;

	/// <summary>The default OAuth scope</summary>
	public const string DefaultOAuthScope = "read write";

	/// <summary>The number of records sent in one import job</summary>
	public const int BulkJobSize = 100;

	/// <summary>The maximum number of jobs handled in one run</summary>
	public const int MaxJobsPerRun = 10;

	/// <summary>The minimum bulk import job size</summary>
	public const int MinBulkSize = 5;

	/// <summary>The number of tickets returned by one Zendesk batch request</summary>
	public const int TicketBatchSize = 50;

	/// <summary>How long a fetched live Zendesk profile stays in the memory cache (minutes)</summary>
	public const int LiveCacheMinutes = 1;

	/// <summary>The hidden order field where the nopCommerce order number is stored</summary>
	public const string OrderNumberFieldTitle = "nopCommerce order number";

	/// <summary>Profile field: the nopCommerce customer id</summary>
	public const string FieldCustomerId = "nop_customer_id";

	/// <summary>Profile field: the URL of the customer page in the nopCommerce administration</summary>
	public const string FieldCustomerUrl = "nop_customer_url";

	/// <summary>Profile field: the customer registration date</summary>
	public const string FieldRegisteredOn = "nop_registered_on";

	/// <summary>Profile field: the customer registration store</summary>
	public const string FieldStore = "nop_store";

	/// <summary>Profile field: the number of customer orders</summary>
	public const string FieldOrdersCount = "nop_orders_count";

	/// <summary>Profile field: the total amount spent by the customer</summary>
	public const string FieldTotalSpent = "nop_total_spent";

	/// <summary>Profile field: the date of the last order</summary>
	public const string FieldLastOrderDate = "nop_last_order_date";

	/// <summary>The default prefix for the ticket external id</summary>
	public const string DefaultExternalIdPrefix = "nop-";

	/// <summary>The tag prefix for orders</summary>
	public const string OrderTagPrefix = "nop-order-";

	/// <summary>The tag prefix for stores</summary>
	public const string StoreTagPrefix = "nop-store-";

	/// <summary>The default tag of customers and tickets from the store</summary>
	public const string NopTag = "nopcommerce";

	/// <summary>The tag prefix for the source of a ticket</summary>
	public const string SourceTagPrefix = "nop-source-";

	/// <summary>The tag prefix for a single role</summary>
	public const string RoleTagPrefix = "nop-role-";

	/// <summary>The maximum subject length sent to Zendesk</summary>
	public const int MaxSubjectLength = 500;

	/// <summary>The maximum ticket message length sent to Zendesk</summary>
	public const int MaxMessageLength = 20000;

	/// <summary>The state name of the OAuth access token</summary>
	public const string StateOAuthAccessToken = "OAuthAccessToken";

	/// <summary>The state name of the OAuth refresh token</summary>
	public const string StateOAuthRefreshToken = "OAuthRefreshToken";

	/// <summary>The state name of the OAuth access token expiry</summary>
	public const string StateOAuthAccessTokenExpiresOnUtc = "OAuthAccessTokenExpiresOnUtc";

	/// <summary>The state name of the OAuth refresh token expiry</summary>
	public const string StateOAuthRefreshTokenExpiresOnUtc = "OAuthRefreshTokenExpiresOnUtc";

	/// <summary>The state name of the settings snapshot</summary>
	public const string StateSettingsCopied = "SettingsCopied";

	/// <summary>The prefix of the plugin's setting keys</summary>
	public const string SettingsPrefix = "zendesksettings.";

	/// <summary>The Zendesk administrator role</summary>
	public const string AdminRole = "admin";

	/// <summary>The Zendesk agent role</summary>
	public const string AgentRole = "agent";

	/// <summary>The path of the Zendesk OAuth authorization page</summary>
	public const string OAuthAuthorizePath = "/oauth/authorizations/new";

	/// <summary>The OAuth grant that exchanges an authorization code</summary>
	public const string AuthorizationCodeGrant = "authorization_code";

	/// <summary>The OAuth grant that exchanges a refresh token</summary>
	public const string RefreshTokenGrant = "refresh_token";

	/// <summary>The maximum size of details saved in the log (characters)</summary>
	public const int MaxLoggedDetailsLength = 100000;

	#endregion

	#region Order notes

	/// <summary>The order note prefix</summary>
	public const string OrderNotePrefix = "Zendesk.";

	#endregion

	#region Bulk queue

	/// <summary>The page size used when queueing all records</summary>
	public const int QueueAllPageSize = 500;

	#endregion

	#region Agent app

	/// <summary>The header carrying the store key</summary>
	public const string StoreKeyHeader = "X-Store-Key";

	/// <summary>The length of the generated store key (bytes)</summary>
	public const int StoreKeyBytes = 48;

	/// <summary>The maximum number of orders returned by the agent API</summary>
	public const int MaxAgentOrders = 25;

	/// <summary>The app version</summary>
	public const string AppVersion = "1.0.0";

	/// <summary>The localStorage key of the messaging user login</summary>
	public const string MessagingLoginStorageKey = "zendatra_zd_login";

	/// <summary>The resource key prefix of Zendesk ticket statuses</summary>
	public const string StatusResourcePrefix = "Plugins.MelveVo.Zendesk.TicketStatus.";

	/// <summary>The resource key of a request that waits to become a ticket</summary>
	public const string StatusQueuedResourceKey = StatusResourcePrefix + "queued";

	/// <summary>The Zendesk status of a closed ticket</summary>
	public const string StatusClosed = "closed";

	/// <summary>The resource key naming the customer as a comment's author</summary>
	public const string CommentYouResourceKey = "Plugins.MelveVo.Zendesk.Comment.You";

	/// <summary>The resource key naming an agent as a comment's author</summary>
	public const string CommentAgentResourceKey = "Plugins.MelveVo.Zendesk.Comment.Agent";

	/// <summary>The route name of the ticket list</summary>
	public const string TicketsRouteName = "MelveVo.Zendesk.Tickets";

	/// <summary>The route name of a new ticket</summary>
	public const string NewTicketRouteName = "MelveVo.Zendesk.NewTicket";

	/// <summary>The route name of the ticket detail</summary>
	public const string TicketDetailsRouteName = "MelveVo.Zendesk.TicketDetails";

	/// <summary>The route name of a ticket reply</summary>
	public const string TicketReplyRouteName = "MelveVo.Zendesk.TicketReply";

	/// <summary>The route name of the messaging token</summary>
	public const string MessagingTokenRouteName = "MelveVo.Zendesk.MessagingToken";

	/// <summary>The agent ping path</summary>
	public const string AgentPingPath = "zendesk/agent/ping";

	/// <summary>The agent customer path</summary>
	public const string AgentCustomerPath = "zendesk/agent/customer";

	/// <summary>The agent order path</summary>
	public const string AgentOrderPath = "zendesk/agent/order";

	/// <summary>Hides the customer lookup block</summary>
	public const string HideCustomerBlockAttribute = $"{AdminPageAttributePrefix}.HideCustomerBlock";

	/// <summary>Hides the order lookup block</summary>
	public const string HideOrderBlockAttribute = $"{AdminPageAttributePrefix}.HideOrderBlock";

	/// <summary>Hides the synchronization search block</summary>
	public const string HideSyncSearchBlockAttribute = $"{AdminPageAttributePrefix}.HideSyncSearchBlock";

	/// <summary>Hides the ticket search block</summary>
	public const string HideTicketSearchBlockAttribute = $"{AdminPageAttributePrefix}.HideTicketSearchBlock";

	/// <summary>Hides the log search block</summary>
	public const string HideLogSearchBlockAttribute = $"{AdminPageAttributePrefix}.HideLogSearchBlock";

	/// <summary>Shows an OAuth state line inside the OAuth section</summary>
	public const string OAuthStateAttribute = $"{AdminPageAttributePrefix}.OAuthState";

	/// <summary>The attribute group name on the view model</summary>
	public const string AdminPageAttributePrefix = "ZENDATRAZendeskPage";

	#endregion

	#region Destinations (purchase, documentation)

	/// <summary>The purchase destination</summary>
	public const string BuyUrl = "https://www.melvevo.example/nopzendeskhelpdesk";

	/// <summary>The documentation destination</summary>
	public const string DocumentationUrl = "https://www.melvevo.example/documentation-nopzendeskhelpdesk";

	#endregion

	#region Delay constants

	/// <summary>The maximum accepted delay</summary>
	public static TimeSpan MaxRetryDelay => TimeSpan.FromSeconds(60);

	/// <summary>The refresh window inside a user request</summary>
	public static TimeSpan RefreshBeforeRequest => TimeSpan.FromSeconds(60);

	/// <summary>The refresh window inside the task</summary>
	public static TimeSpan RefreshInTask => TimeSpan.FromMinutes(10);

	/// <summary>How long a job may stay in the processing state before it is rescheduled</summary>
	public static TimeSpan JobLifetime => TimeSpan.FromMinutes(60);

	/// <summary>The longest wait of the administrator when a running import cannot be started</summary>
	public static TimeSpan ManualRunWait => TimeSpan.FromSeconds(60);

	/// <summary>How long the task waits before retrying after a connection problem</summary>
	public static TimeSpan PostponeAfterConnectionProblem => TimeSpan.FromMinutes(30);

	#endregion

	#region Paths

	/// <summary>The folder of the app</summary>
	public static string AppFolder => PluginLog.Folder + "/MelveVo.Zendesk";

	/// <summary>Generates a random base64url store key</summary>
	public static string GenerateStoreKey()
	{
		return WebEncoders.Base64UrlEncode(RandomNumberGenerator.GetBytes(StoreKeyBytes));
	}

	#endregion

	#region Messages

	/// <summary>Messages written to the integration log</summary>
	public static class Messages
	{
		/// <summary>Zendesk answered an import request without a job</summary>
		public const string NoImportJobError = "Zendesk did not return an import job for the customers.";
	}

	#endregion

	#region Arrays

	/// <summary>Names of all the settings states copied from the current settings</summary>
	public static string[] StateNamesFromSettings { get; } =
	[
		"CreateTicketsFromContactForm",
		"CreateTicketsFromReturnRequests",
		"SettingsCopied",
		"FullNameCustomer"
	];

	/// <summary>The retry delays after connection problem</summary>
	public static TimeSpan[] RetryDelays { get; } =
	[
		TimeSpan.FromMinutes(5),
		TimeSpan.FromMinutes(15),
		TimeSpan.FromMinutes(30),
		TimeSpan.FromHours(1),
		TimeSpan.FromHours(2),
		TimeSpan.FromHours(4),
		TimeSpan.FromHours(8),
		TimeSpan.FromHours(12),
		TimeSpan.FromHours(24)
	];

	#endregion
}
