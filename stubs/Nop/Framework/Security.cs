// Stand-in for the nopCommerce host: permissions and the filters that check them.
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core;
using Nop.Core.Domain.Customers;
using Nop.Services.Customers;
using Nop.Services.Security;

namespace Nop.Services.Security
{
    /// <summary>System names of the host's permissions the plugin checks</summary>
    public static class StandardPermission
    {
        public static class Configuration
        {
            public const string MANAGE_SETTINGS = "Configuration.ManageSettings";
        }

        public static class Customers
        {
            public const string CUSTOMERS_VIEW = "Customers.View";
            public const string CUSTOMERS_EDIT = "Customers.Edit";
            public const string CUSTOMERS_CREATE_EDIT_DELETE = "Customers.CreateEditDelete";
        }

        public static class Orders
        {
            public const string ORDERS_VIEW = "Orders.View";
            public const string ORDERS_EDIT = "Orders.Edit";
        }
    }

    public interface IPermissionService
    {
        Task<bool> AuthorizeAsync(string permissionSystemName);

        Task<bool> AuthorizeAsync(string permissionSystemName, Customer customer);
    }

    /// <summary>An administrator (a customer in the Administrators role) may do everything; anyone else nothing</summary>
    public class PermissionService(IWorkContext workContext, ICustomerService customerService) : IPermissionService
    {
        public async Task<bool> AuthorizeAsync(string permissionSystemName) =>
            await AuthorizeAsync(permissionSystemName, await workContext.GetCurrentCustomerAsync());

        public async Task<bool> AuthorizeAsync(string permissionSystemName, Customer customer) =>
            !string.IsNullOrEmpty(permissionSystemName) && customer is { Id: > 0 } && await customerService.IsAdminAsync(customer);
    }
}

namespace Nop.Web.Framework.Mvc.Filters
{
    /// <summary>Lets the action run only when the current customer has the permission; else 403</summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, AllowMultiple = true)]
    public class CheckPermissionAttribute(string permissionSystemName) : Attribute, IAsyncAuthorizationFilter
    {
        public string PermissionSystemName { get; } = permissionSystemName;

        public async Task OnAuthorizationAsync(AuthorizationFilterContext context)
        {
            if (!await context.HttpContext.RequestServices.GetRequiredService<IPermissionService>().AuthorizeAsync(PermissionSystemName))
                context.Result = new StatusCodeResult(StatusCodes.Status403Forbidden);
        }
    }

    /// <summary>Lets only administrators into the admin area; else 403</summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method)]
    public class AuthorizeAdminAttribute : Attribute, IAsyncAuthorizationFilter
    {
        public async Task OnAuthorizationAsync(AuthorizationFilterContext context)
        {
            var services = context.HttpContext.RequestServices;
            var customer = await services.GetRequiredService<IWorkContext>().GetCurrentCustomerAsync();
            if (customer.Id == 0 || !await services.GetRequiredService<ICustomerService>().IsAdminAsync(customer))
                context.Result = new StatusCodeResult(StatusCodes.Status403Forbidden);
        }
    }

    /// <summary>The stand-in host serves plain HTTP: no redirect either way</summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method)]
    public class HttpsRequirementAttribute(bool ignore = false) : Attribute
    {
        public bool IgnoreFilter { get; } = ignore;
    }

    /// <summary>The stand-in store is always public</summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method)]
    public class CheckAccessPublicStoreAttribute(bool ignore = false) : Attribute
    {
        public bool IgnoreFilter { get; } = ignore;
    }

    /// <summary>The stand-in store is never closed</summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method)]
    public class CheckAccessClosedStoreAttribute(bool ignore = false) : Attribute
    {
        public bool IgnoreFilter { get; } = ignore;
    }

    /// <summary>The stand-in store has no language codes in its URLs</summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method)]
    public class CheckLanguageSeoCodeAttribute(bool ignore = false) : Attribute
    {
        public bool IgnoreFilter { get; } = ignore;
    }
}
