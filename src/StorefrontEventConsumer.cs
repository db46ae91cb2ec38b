/*
 * Turns storefront events into queued help-desk tickets: one for a contact-us form that was sent
 * successfully, and one for each inserted return request. The ticket service is resolved from the
 * engine container on each use rather than injected. A per-request HttpContext item makes sure
 * repeated model-prepared events in one request queue at most one contact-form ticket. Exceptions
 * are caught in both handlers, and they are logged only when the store's settings have
 * showDebugInfo turned on.
 */
using Microsoft.AspNetCore.Http;
using Nop.Core;
using Nop.Core.Domain.Orders;
using Nop.Core.Events;
using Nop.Core.Infrastructure;
using Nop.Services.Configuration;
using Nop.Services.Customers;
using Nop.Services.Events;
using Nop.Services.Localization;
using Nop.Services.Stores;
using Nop.Web.Framework.Events;
using Nop.Web.Framework.Models;
using Nop.Web.Models.Common;
using MelveVo.Plugin.Misc.Zendesk.Domain;
using MelveVo.Plugin.Misc.Zendesk.Logger;
using MelveVo.Plugin.Misc.Zendesk.Services;

namespace MelveVo.Plugin.Misc.Zendesk;

/// <summary>Turns storefront activities (contact form, return requests) into tickets</summary>
public class StorefrontEventConsumer :
	IConsumer<ModelPreparedEvent<BaseNopModel>>,
	IConsumer<EntityInsertedEvent<ReturnRequest>>
{
	#region Fields

	/// <summary>
	/// This HttpContext.Items key marks that the current request has already produced a
	/// contact-form ticket.
	/// </summary>
	private const string ContactFormHandledKey = "MelveVo.Zendesk.ContactFormHandled";

	private readonly ZENDATRALogger _zendatraLogger;
	private readonly ICustomerService _customerService;
	private readonly IHttpContextAccessor _httpContextAccessor;
	private readonly ILocalizationService _localizationService;
	private readonly ISettingService _settingService;
	private readonly IStoreContext _storeContext;
	private readonly IWorkContext _workContext;

	#endregion

	#region Ctor

	public StorefrontEventConsumer(
		ZENDATRALogger zendatraLogger,
		ICustomerService customerService,
		IHttpContextAccessor httpContextAccessor,
		ILocalizationService localizationService,
		ISettingService settingService,
		IStoreContext storeContext,
		IWorkContext workContext)
	{
		_zendatraLogger = zendatraLogger;
		_customerService = customerService;
		_httpContextAccessor = httpContextAccessor;
		_localizationService = localizationService;
		_settingService = settingService;
		_storeContext = storeContext;
		_workContext = workContext;
	}

	#endregion

	#region Utilities

	/// <summary>
	/// Each call resolves the service again, and the contact-form handler can call this twice.
	/// </summary>
	protected virtual IZendeskService GetZendeskService()
	{
		return EngineContext.Current.Resolve<IZendeskService>();
	}

	#endregion

	#region IConsumer<ModelPreparedEvent<BaseNopModel>>

	/// <summary>Captures a successfully delivered contact-us message as a ticket</summary>
	public async Task HandleEventAsync(ModelPreparedEvent<BaseNopModel> eventMessage)
	{
		// This handler receives every prepared BaseNopModel, so anything other than a successfully
		// sent ContactUsModel is ignored.
		if (eventMessage.Model is not ContactUsModel model || !model.SuccessfullySent)
			return;

		var httpContext = _httpContextAccessor.HttpContext;
		// A missing HttpContext gives null here, which is not true, so handling goes on without
		// the once-per-request guard.
		if (httpContext?.Items.ContainsKey(ContactFormHandledKey) == true)
			return; //handle once per request

		ZendeskSettings settings = null;
		try
		{
			var store = await _storeContext.GetCurrentStoreAsync();
			settings = await _settingService.LoadSettingAsync<ZendeskSettings>(store.Id);

			// The handler stops when the option is off, when the service is not enabled or not
			// configured for this store, or when the form has no email.
			if (!settings.CreateTicketsFromContactForm ||
				!await GetZendeskService().IsEnabledAndConfiguredAsync(settings, store.Id) ||
				string.IsNullOrWhiteSpace(model.Email))
				return;

			// The flag is set before queueing, so a later failure in this request still blocks a
			// second attempt.
			if (httpContext != null)
				httpContext.Items[ContactFormHandledKey] = true;

			var customer = await _workContext.GetCurrentCustomerAsync();
			// The ticket is linked to the customer only if they are registered and their email
			// matches the form email, ignoring case and surrounding spaces. A guest, or a
			// registered customer who types a different email, gives CustomerId 0.
			var isRegistered = await _customerService.IsRegisteredAsync(customer) &&
				string.Equals(customer.Email?.Trim(), model.Email.Trim(), StringComparison.InvariantCultureIgnoreCase);

			// Without an enabled, non-blank subject, the subject becomes the localized template
			// with the store name filled in as its first argument.
			var subject = model.SubjectEnabled && !string.IsNullOrWhiteSpace(model.Subject)
				? model.Subject
				: string.Format(await _localizationService.GetResourceAsync("Plugins.MelveVo.Zendesk.Subject.ContactForm"), store.Name);

			await GetZendeskService().QueueTicketAsync(new ZendeskTicketLink
			{
				StoreId = store.Id,
				CustomerId = isRegistered ? customer.Id : 0,
				RequesterEmail = model.Email,
				RequesterName = model.FullName,
				Subject = subject,
				Body = model.Enquiry,
				IsPublic = true,
				Source = ZendeskTicketSource.ContactForm
			});
		}
		catch (Exception exception)
		{
			// Settings stay null when the failure happens before they load, and in that case
			// nothing is logged.
			if (settings?.showDebugInfo ?? false)
				await _zendatraLogger.LogMessageAsync("Zendesk: contact form capture failed: " + exception.Message);
		}
	}

	#endregion

	#region IConsumer<EntityInsertedEvent<ReturnRequest>>

	/// <summary>Captures a new return request as a ticket</summary>
	public async Task HandleEventAsync(EntityInsertedEvent<ReturnRequest> eventMessage)
	{
		if (eventMessage.Entity is null)
			return;

		try
		{
			await GetZendeskService().QueueReturnRequestTicketAsync(eventMessage.Entity);
		}
		catch (Exception exception)
		{
			// Settings are loaded from the return request's own store, and only after a failure.
			var settings = await _settingService.LoadSettingAsync<ZendeskSettings>(eventMessage.Entity.StoreId);
			if (settings.showDebugInfo)
				await _zendatraLogger.LogMessageAsync($"Zendesk: return request {eventMessage.Entity.Id} capture failed: {exception.Message}");
		}
	}

	#endregion
}
