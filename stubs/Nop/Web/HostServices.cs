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
            // Registers only a short list of the host's services, whereas nopCommerce's own
            // start-up also registers many more, such as the shopping cart, tax and discount
            // services.
            services.AddHttpContextAccessor();
            services.AddLogging();
            services.AddSingleton(dataSettings);
            services.AddSingleton<INopFileProvider>(new NopFileProvider(rootPath));
            services.AddSingleton<IStaticCacheManager, MemoryCacheManager>();
            services.AddScoped(typeof(IRepository<>), typeof(EntityRepository<>));
            services.AddScoped<IWebHelper, WebHelper>();
            services.AddScoped<ISettingService, SettingService>();
            services.AddScoped<Services.Customers.ICustomerService, Services.Customers.CustomerService>();
            services.AddScoped<Services.Common.IAddressService, Services.Common.AddressService>();
            services.AddScoped<Services.Orders.IOrderService, Services.Orders.OrderService>();
            services.AddScoped<Services.Orders.IReturnRequestService, Services.Orders.ReturnRequestService>();
            services.AddScoped<Services.Shipping.IShipmentService, Services.Shipping.ShipmentService>();
            services.AddScoped<Services.Catalog.IProductService, Services.Catalog.ProductService>();
            services.AddScoped<Services.Catalog.IPriceFormatter, Services.Catalog.PriceFormatter>();
            services.AddScoped<Services.Directory.ICurrencyService, Services.Directory.CurrencyService>();
            services.AddScoped<Services.Stores.IStoreService, Services.Stores.StoreService>();
            services.AddScoped<Services.Localization.ILanguageService, Services.Localization.LanguageService>();
            services.AddScoped<Services.Localization.ILocalizationService, Services.Localization.LocalizationService>();
            services.AddScoped<Services.Logging.ILogger, Services.Logging.DefaultLogger>();
            services.AddScoped<Services.Helpers.IDateTimeHelper, Services.Helpers.DateTimeHelper>();
            services.AddScoped<IWorkContext, WebWorkContext>();
            services.AddScoped<IStoreContext, WebStoreContext>();
            services.AddScoped<Services.Common.IGenericAttributeService, Services.Common.GenericAttributeService>();
            services.AddScoped<Services.Security.IPermissionService, Services.Security.PermissionService>();
            services.AddScoped<Services.Messages.INotificationService, Services.Messages.NotificationService>();
            services.AddScoped<Services.Html.IHtmlFormatter, Services.Html.HtmlFormatter>();
            services.AddScoped<Services.Events.IEventPublisher, Services.Events.EventPublisher>();
            services.AddScoped<Services.ScheduleTasks.IScheduleTaskService, Services.ScheduleTasks.ScheduleTaskService>();
            services.AddScoped<Services.ScheduleTasks.ScheduleTaskRunner>();
            services.AddScoped<Services.Plugins.IPluginService, Services.Plugins.PluginService>();
            services.AddScoped<Services.Payments.IPaymentPluginManager, Services.Payments.PaymentPluginManager>();
            services.AddSingleton<Themes.IThemeContext, Themes.ThemeContext>();
            // Only these two settings classes are registered here, whereas nopCommerce registers
            // every ISettings class its type finder discovers. nopCommerce also loads them with
            // store id 0 while the database is not yet installed; here the current store is always
            // resolved.
            services.AddNopSettings<Core.Domain.Cms.WidgetSettings>();
            services.AddNopSettings<Core.Domain.Directory.CurrencySettings>();
            return services;
        }

        /// <summary>Registers a settings class, loaded for the current store once per scope</summary>
        public static IServiceCollection AddNopSettings<T>(this IServiceCollection services) where T : class, Core.Configuration.ISettings, new() =>
            services.AddScoped(provider => provider.GetRequiredService<ISettingService>()
                .LoadSettingAsync<T>(provider.GetRequiredService<IStoreContext>().GetCurrentStoreAsync().GetAwaiter().GetResult().Id)
                .GetAwaiter().GetResult());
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
