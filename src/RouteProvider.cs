/*
 * Registers the plugin's customer support-ticket pages, messaging token endpoint and agent API
 * endpoints with ASP.NET Core endpoint routing. The four ticket pages get the base provider's
 * language pattern as a prefix. The messaging token and agent endpoints use fixed paths without
 * it. The public route names come from ZendeskDefaults so other code can build URLs by name.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Routing;
using Nop.Web.Framework.Mvc.Routing;
using Nop.Web.Infrastructure;

namespace MelveVo.Plugin.Misc.Zendesk;

/// <summary>To register the plugin routes.</summary>
public class RouteProvider : BaseRouteProvider, IRouteProvider
{
	#region Methods

	/// <summary>Registers routes</summary>
	/// <param name="endpointRouteBuilder">Route builder</param>
	public void RegisterRoutes(IEndpointRouteBuilder endpointRouteBuilder)
	{
		#region Variables

		var lang = base.GetLanguageRoutePattern();
		// The slash separates the language pattern from the path, so a pattern P gives routes such
		// as "P/customer/supporttickets".
		lang += "/";

		#endregion

		#region Public

		endpointRouteBuilder.MapControllerRoute(
			ZendeskDefaults.TicketsRouteName,
			lang + "customer/supporttickets",
			new { controller = "ZendeskPublic", action = "Tickets" }
		);

		endpointRouteBuilder.MapControllerRoute(
			ZendeskDefaults.NewTicketRouteName,
			lang + "customer/supporttickets/new",
			new { controller = "ZendeskPublic", action = "NewTicket" }
		);

		// The long constraint only matches numeric ids, so "customer/supporttickets/new" goes to
		// NewTicket and never binds "new" as an id here.
		endpointRouteBuilder.MapControllerRoute(
			ZendeskDefaults.TicketDetailsRouteName,
			lang + "customer/supporttickets/{id:long}",
			new { controller = "ZendeskPublic", action = "TicketDetails" }
		);

		endpointRouteBuilder.MapControllerRoute(
			ZendeskDefaults.TicketReplyRouteName,
			lang + "customer/supporttickets/{id:long}/reply",
			new { controller = "ZendeskPublic", action = "TicketReply" }
		);

		// This path has no language prefix, so it stays the same whatever the current language.
		endpointRouteBuilder.MapControllerRoute(
			ZendeskDefaults.MessagingTokenRouteName,
			"zendesk/messaging/token",
			new { controller = "ZendeskPublic", action = "MessagingToken" }
		);

		#endregion

		#region Agent API

		// Agent routes use literal route names, and their paths from ZendeskDefaults carry no
		// language prefix.
		endpointRouteBuilder.MapControllerRoute(
			"MelveVo.Zendesk.Agent.Ping",
			ZendeskDefaults.AgentPingPath,
			new { controller = "ZendeskAgent", action = "Ping" }
		);

		endpointRouteBuilder.MapControllerRoute(
			"MelveVo.Zendesk.Agent.Customer",
			ZendeskDefaults.AgentCustomerPath,
			new { controller = "ZendeskAgent", action = "Customer" }
		);

		endpointRouteBuilder.MapControllerRoute(
			"MelveVo.Zendesk.Agent.Order",
			ZendeskDefaults.AgentOrderPath,
			new { controller = "ZendeskAgent", action = "Order" }
		);

		// Order ids are constrained to int, unlike ticket ids, so "zendesk/agent/order/42/note"
		// reaches OrderNote with id 42.
		endpointRouteBuilder.MapControllerRoute(
			"MelveVo.Zendesk.Agent.OrderNote",
			ZendeskDefaults.AgentOrderPath + "/{id:int}/note",
			new { controller = "ZendeskAgent", action = "OrderNote" }
		);

		#endregion
	}

	#endregion

	#region Properties

	/// <summary>Gets a priority of route provider</summary>
	public int Priority => 1;

	#endregion
}
