// Stand-in for the nopCommerce host: the host's service registrations and its outgoing HTTP set-up.
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Infrastructure;
using Nop.Data;
using Nop.Services.Configuration;

namespace Nop.Web.Framework.Infrastructure.Extensions
{
    public static class HostServiceCollectionExtensions
    {
        /// <summary>Registers the host's services over the given database</summary>
        public static IServiceCollection AddNopHost(this IServiceCollection services, DataSettings dataSettings, string rootPath)
        {
            services.AddHttpContextAccessor();
            services.AddSingleton(dataSettings);
            services.AddSingleton<INopFileProvider>(new NopFileProvider(rootPath));
            services.AddSingleton<IStaticCacheManager, MemoryCacheManager>();
            services.AddScoped(typeof(IRepository<>), typeof(EntityRepository<>));
            services.AddScoped<IWebHelper, WebHelper>();
            services.AddScoped<ISettingService, SettingService>();
            return services;
        }
    }

    public static class HttpClientBuilderExtensions
    {
        /// <summary>Sends requests for *.zendesk.com to the address of the host setting Zendesk:Address, keeping the Host header</summary>
        public static IHttpClientBuilder WithProxy(this IHttpClientBuilder builder) =>
            builder.AddHttpMessageHandler(services => new AddressHandler(services.GetRequiredService<IConfiguration>()["Zendesk:Address"]));

        private class AddressHandler(string address) : DelegatingHandler
        {
            protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
            {
                var uri = request.RequestUri;
                if (!string.IsNullOrEmpty(address) && uri != null && uri.Host.EndsWith(".zendesk.com", StringComparison.OrdinalIgnoreCase))
                {
                    request.Headers.Host = uri.Host;
                    request.RequestUri = new Uri(new Uri(address), uri.PathAndQuery);
                }

                return base.SendAsync(request, cancellationToken);
            }
        }
    }
}
