// Stand-in for the nopCommerce host: work and store context, the engine, generic attributes, notifications, HTML formatting.
using System.ComponentModel;
using System.Net;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.ViewFeatures;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Nop.Core;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Stores;
using Nop.Data;
using Nop.Services.Common;
using Nop.Services.Customers;
using Nop.Services.Localization;
using Nop.Services.Stores;

namespace Nop.Core
{
    public interface IWorkContext
    {
        Task<Customer> GetCurrentCustomerAsync();

        Task<Language> GetWorkingLanguageAsync();
    }

    /// <summary>The current customer is the one whose id the cookie Nop.Customer holds, else a guest (Id 0, no roles)</summary>
    public class WebWorkContext(IHttpContextAccessor httpContextAccessor, ICustomerService customerService, ILanguageService languageService) : IWorkContext
    {
        public const string CustomerCookieName = "Nop.Customer";

        private Customer _customer;
        private Language _language;

        /// <summary>
        /// nopCommerce finds the customer by the GUID in its cookie and otherwise inserts a guest
        /// customer and sets the cookie. Here an integer id is read, and the fallback guest is
        /// never saved and no cookie is written.
        /// </summary>
        public async Task<Customer> GetCurrentCustomerAsync()
        {
            if (_customer != null)
                return _customer;
            var cookie = httpContextAccessor.HttpContext?.Request.Cookies[CustomerCookieName];
            var customer = int.TryParse(cookie, out var id) ? await customerService.GetCustomerByIdAsync(id) : null;
            return _customer = customer is { Deleted: false } ? customer : new Customer { Active = true, CreatedOnUtc = DateTime.UtcNow };
        }

        /// <summary>The first language</summary>
        public async Task<Language> GetWorkingLanguageAsync() =>
            _language ??= (await languageService.GetAllLanguagesAsync()).FirstOrDefault()
                ?? new Language { Name = "English", LanguageCulture = "en-US", Published = true };
    }

    public interface IStoreContext
    {
        Task<Store> GetCurrentStoreAsync();

        Task<int> GetActiveStoreScopeConfigurationAsync();
    }

    /// <summary>The current store is the one whose URL host is the request's host, else the first store; the admin's
    /// store scope is the store id kept as the administrator's generic attribute (0 = all stores, or fewer than two stores)</summary>
    public class WebStoreContext(IStoreService storeService, IHttpContextAccessor httpContextAccessor, IWorkContext workContext,
        IGenericAttributeService genericAttributeService) : IStoreContext
    {
        public const string StoreScopeAttribute = "AdminAreaStoreScopeConfiguration";

        private Store _store;

        /// <summary>
        /// nopCommerce matches the request host against each store's Hosts list; here only the host
        /// part of the store's Url is compared.
        /// </summary>
        public async Task<Store> GetCurrentStoreAsync()
        {
            if (_store != null)
                return _store;
            var stores = await storeService.GetAllStoresAsync();
            var host = httpContextAccessor.HttpContext?.Request.Host.Host;
            return _store = stores.FirstOrDefault(store => Uri.TryCreate(store.Url, UriKind.Absolute, out var url) && string.Equals(url.Host, host, StringComparison.OrdinalIgnoreCase))
                ?? stores.FirstOrDefault() ?? new Store { Name = "Store" };
        }

        public async Task<int> GetActiveStoreScopeConfigurationAsync()
        {
            var stores = await storeService.GetAllStoresAsync();
            if (stores.Count < 2)
                return 0;
            var storeId = await genericAttributeService.GetAttributeAsync<int>(await workContext.GetCurrentCustomerAsync(), StoreScopeAttribute);
            return stores.Any(store => store.Id == storeId) ? storeId : 0;
        }
    }
}

namespace Nop.Core.Infrastructure
{
    /// <summary>Resolves services from the current request's scope, else from a new scope</summary>
    public class NopEngine(IServiceProvider serviceProvider)
    {
        public IServiceProvider ServiceProvider { get; } = serviceProvider;

        public T Resolve<T>() where T : class => (T)Resolve(typeof(T));

        public object Resolve(Type type)
        {
            var services = ServiceProvider.GetService<IHttpContextAccessor>()?.HttpContext?.RequestServices
                ?? ServiceProvider.CreateScope().ServiceProvider;
            return services.GetRequiredService(type);
        }
    }

    public static class EngineContext
    {
        public static NopEngine Current { get; private set; }

        /// <summary>Called by the host once its root service provider is built</summary>
        public static NopEngine Create(IServiceProvider serviceProvider) => Current = new NopEngine(serviceProvider);
    }
}

namespace Nop.Services.Common
{
    public interface IGenericAttributeService
    {
        Task<TPropType> GetAttributeAsync<TPropType>(BaseEntity entity, string key, int storeId = 0, TPropType defaultValue = default);

        Task SaveAttributeAsync<TPropType>(BaseEntity entity, string key, TPropType value, int storeId = 0);
    }

    /// <summary>Values kept per entity (key group = the entity's type name) in the GenericAttribute table; an empty value deletes</summary>
    public class GenericAttributeService(IRepository<GenericAttribute> attributes) : IGenericAttributeService
    {
        private Task<GenericAttribute> FindAsync(BaseEntity entity, string key, int storeId)
        {
            var keyGroup = entity.GetType().Name;
            return attributes.Table.FirstOrDefaultAsync(a => a.EntityId == entity.Id && a.KeyGroup == keyGroup && a.Key == key && a.StoreId == storeId);
        }

        public async Task<TPropType> GetAttributeAsync<TPropType>(BaseEntity entity, string key, int storeId = 0, TPropType defaultValue = default)
        {
            ArgumentNullException.ThrowIfNull(entity);
            var attribute = await FindAsync(entity, key, storeId);
            return string.IsNullOrEmpty(attribute?.Value) ? defaultValue
                : (TPropType)TypeDescriptor.GetConverter(typeof(TPropType)).ConvertFromInvariantString(attribute.Value);
        }

        public async Task SaveAttributeAsync<TPropType>(BaseEntity entity, string key, TPropType value, int storeId = 0)
        {
            ArgumentNullException.ThrowIfNull(entity);
            var text = value == null ? string.Empty : TypeDescriptor.GetConverter(typeof(TPropType)).ConvertToInvariantString(value);
            var attribute = await FindAsync(entity, key, storeId);
            if (attribute == null && !string.IsNullOrEmpty(text))
                await attributes.InsertAsync(new GenericAttribute { EntityId = entity.Id, KeyGroup = entity.GetType().Name, Key = key, Value = text, StoreId = storeId });
            else if (attribute != null && string.IsNullOrEmpty(text))
                await attributes.DeleteAsync(attribute);
            else if (attribute != null)
            {
                attribute.Value = text;
                await attributes.UpdateAsync(attribute);
            }
        }
    }
}

namespace Nop.Services.Messages
{
    public enum NotifyType
    {
        Success,
        Error,
        Warning
    }

    public record NotifyData(NotifyType Type, string Message, bool Encode);

    public interface INotificationService
    {
        void SuccessNotification(string message, bool encode = true);
        void WarningNotification(string message, bool encode = true);
        void ErrorNotification(string message, bool encode = true);
        Task ErrorNotificationAsync(Exception exception, bool logException = true);
    }

    /// <summary>Notifications kept in the request's TempData (so they outlive a redirect) until the host shows them;
    /// without a request or MVC, in the service itself</summary>
    public class NotificationService(IHttpContextAccessor httpContextAccessor, Logging.ILogger logger) : INotificationService
    {
        public const string TempDataKey = "nop.notifications";

        private readonly List<NotifyData> _notifications = new();

        /// <summary>Notifications made without a request</summary>
        public IReadOnlyList<NotifyData> Notifications => _notifications;

        public void SuccessNotification(string message, bool encode = true) => Add(new(NotifyType.Success, message, encode));

        public void WarningNotification(string message, bool encode = true) => Add(new(NotifyType.Warning, message, encode));

        public void ErrorNotification(string message, bool encode = true) => Add(new(NotifyType.Error, message, encode));

        public async Task ErrorNotificationAsync(Exception exception, bool logException = true)
        {
            if (exception == null)
                return;
            if (logException)
                await logger.ErrorAsync(exception.Message, exception);
            ErrorNotification(exception.Message);
        }

        private static ITempDataDictionary GetTempData(HttpContext httpContext) =>
            httpContext?.RequestServices?.GetService<ITempDataDictionaryFactory>()?.GetTempData(httpContext);

        private static List<NotifyData> Read(ITempDataDictionary tempData) =>
            tempData.Peek(TempDataKey) is string json ? JsonConvert.DeserializeObject<List<NotifyData>>(json) : new();

        private void Add(NotifyData notification)
        {
            var tempData = GetTempData(httpContextAccessor.HttpContext);
            if (tempData == null)
            {
                _notifications.Add(notification);
                return;
            }

            var list = Read(tempData);
            list.Add(notification);
            tempData[TempDataKey] = JsonConvert.SerializeObject(list);
        }

        /// <summary>Takes the notifications to show out of the request's TempData (the host's pages call this)</summary>
        public static IList<NotifyData> TakeNotifications(HttpContext httpContext)
        {
            var tempData = GetTempData(httpContext);
            if (tempData == null)
                return new List<NotifyData>();
            var list = Read(tempData);
            tempData.Remove(TempDataKey);
            return list;
        }
    }
}

namespace Nop.Services.Html
{
    public interface IHtmlFormatter
    {
        string FormatText(string text, bool stripTags, bool convertPlainTextToHtml, bool allowHtml, bool allowBBCode, bool resolveLinks, bool addNoFollowTag);
    }

    /// <summary>Strips tags, HTML-encodes unless HTML is allowed, turns line breaks into &lt;br /&gt;; no BBCode or link resolving</summary>
    public class HtmlFormatter : IHtmlFormatter
    {
        /// <summary>
        /// allowBBCode, resolveLinks and addNoFollowTag are ignored, and with allowHtml true the
        /// text is left as it is, whereas nopCommerce then keeps only its allowed tags.
        /// </summary>
        public string FormatText(string text, bool stripTags, bool convertPlainTextToHtml, bool allowHtml, bool allowBBCode, bool resolveLinks, bool addNoFollowTag)
        {
            if (string.IsNullOrEmpty(text))
                return string.Empty;
            if (stripTags)
                text = Regex.Replace(text, "<[^>]*>", string.Empty);
            if (!allowHtml)
                text = WebUtility.HtmlEncode(text);
            if (convertPlainTextToHtml)
                text = text.Replace("\r\n", "<br />").Replace("\n", "<br />").Replace("\r", "<br />");
            return text;
        }
    }
}
