// Stand-in for the nopCommerce host: renders a widget zone through the view components of the active widget plugins.
using Microsoft.AspNetCore.Mvc;
using Nop.Services.Cms;
using Nop.Services.Plugins;

namespace NopWebStandIn;

public class WidgetViewComponent(PluginDescriptor descriptor, Nop.Core.Domain.Cms.WidgetSettings widgetSettings, IServiceProvider services) : ViewComponent
{
    public async Task<IViewComponentResult> InvokeAsync(string widgetZone, object additionalData = null)
    {
        var components = new List<Type>();
        // Checks only the one injected plugin; nopCommerce gathers every active widget plugin for
        // the zone.
        if (descriptor.Installed && widgetSettings.ActiveWidgetSystemNames.Contains(descriptor.SystemName)
            && descriptor.Instance<IPlugin>(services) is IWidgetPlugin plugin && (await plugin.GetWidgetZonesAsync()).Contains(widgetZone))
            components.Add(plugin.GetWidgetViewComponent(widgetZone));
        ViewBag.WidgetZone = widgetZone;
        ViewBag.AdditionalData = additionalData;
        return View("~/Views/Shared/_Widgets.cshtml", components);
    }
}
