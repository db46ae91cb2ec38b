using Nop.Services.Events;
using Nop.Web.Areas.Admin.Models.Common;

namespace MelveVo.Plugin.Misc.Zendesk;

/// <summary>System warning created event consumer (reports a license issue)</summary>
public class SystemWarningCreatedEventConsumer(TestDataPlugin vsn) : IConsumer<SystemWarningCreatedEvent>
{
	#region Fields

	private readonly TestDataPlugin _vsn = vsn;

	#endregion

	#region Methods

	/// <summary>Handle system warning created event</summary>
	/// <param name="eventMessage">Event message</param>
	/// <returns>A task that represents the asynchronous operation</returns>
	public async Task HandleEventAsync(SystemWarningCreatedEvent eventMessage)
	{
		var messageAboutLicence = await _vsn.GetMessageAboutLicenceAsync();

		if (string.IsNullOrEmpty(messageAboutLicence))
			return;

		//display notification to the administrator
		eventMessage.SystemWarnings.Add(new SystemWarningModel
		{
			Level = SystemWarningLevel.CopyrightRemovalKey,
			Text = $"{PluginLog.SystemName} - {messageAboutLicence}",
			DontEncode = true
		});
	}

	#endregion
}
