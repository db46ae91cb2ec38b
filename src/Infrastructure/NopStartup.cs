using MelveVo.Plugin.Misc.Zendesk.Factories;
using MelveVo.Plugin.Misc.Zendesk.Logger;
using MelveVo.Plugin.Misc.Zendesk.Services;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Infrastructure;
using Nop.Web.Framework.Infrastructure.Extensions;

namespace MelveVo.Plugin.Misc.Zendesk.Infrastructure;

/// <summary>
/// Represents object for the configuring services on application startup
/// </summary>
public class NopStartup : INopStartup
{
    /// <summary>
    /// Add and configure any of the middleware
    /// </summary>
    /// <param name="services">Collection of service descriptors</param>
    /// <param name="configuration">Configuration of the application</param>
    public void ConfigureServices(IServiceCollection services, IConfiguration configuration)
    {
        //HttpClient
        services.AddHttpClient<ZendeskHttpClient>().WithProxy();

        //Misc services
        services.AddScoped<IZendeskStateService, ZendeskStateService>();
        services.AddScoped<IZendeskConnectionService, ZendeskConnectionService>();
        services.AddScoped<IZendeskService, ZendeskService>();
        services.AddScoped<IZendeskCustomerLinkService, ZendeskCustomerLinkService>();
        services.AddScoped<IZendeskTicketLinkService, ZendeskTicketLinkService>();
        services.AddScoped<IZendeskLogService, ZendeskLogService>();

        //Misc services
        services.AddScoped<ZendeskMessagingTokenService>();
        services.AddScoped<ZendeskAppPackageService>();
        services.AddScoped<ZendeskAgentDataService>();

        //Factories
        services.AddScoped<ZendeskModelFactory>();

        services.AddScoped<TestDataPlugin>();

        //Misc services
        services.AddScoped(_ => new ZENDATRALogger(true));
    }

    /// <summary>
    /// Configure the using of added middleware
    /// </summary>
    /// <param name="application">Builder for configuring an application's request pipeline</param>
    public void Configure(IApplicationBuilder application)
    {
    }

    /// <summary>
    /// Gets order of this startup configuration implementation
    /// </summary>
    public int Order => 3000;
}
