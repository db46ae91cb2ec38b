// Stand-in for the nopCommerce host: controller and view-component bases, attributes, routes and themes.
using System.ComponentModel;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Abstractions;
using Microsoft.AspNetCore.Mvc.ActionConstraints;
using Microsoft.AspNetCore.Routing;
using Nop.Core.Infrastructure;
using Nop.Services.Localization;
using Nop.Web.Framework;
using Nop.Web.Framework.Mvc.Filters;

namespace Nop.Web.Framework
{
    public static class AreaNames
    {
        public const string ADMIN = "Admin";
    }
}

namespace Nop.Web.Framework.Controllers
{
    public abstract class BaseController : Controller
    {
        /// <summary>The host's "page not found" result</summary>
        protected virtual IActionResult InvokeHttp404() => NotFound();
    }

    public abstract class BasePluginController : BaseController
    {
    }

    /// <summary>Selects the action only when the posted form has one of the named keys (e.g. the name of the pressed button)</summary>
    public class FormValueRequiredAttribute(params string[] submitButtonNames) : ActionMethodSelectorAttribute
    {
        public override bool IsValidForRequest(RouteContext routeContext, ActionDescriptor action)
        {
            var request = routeContext.HttpContext.Request;
            return request.HasFormContentType && submitButtonNames.Any(name => request.Form.ContainsKey(name));
        }
    }
}

namespace Nop.Web.Areas.Admin.Controllers
{
    [AuthorizeAdmin]
    [Area(AreaNames.ADMIN)]
    [AutoValidateAntiforgeryToken]
    public abstract class BaseAdminController : Framework.Controllers.BaseController
    {
    }
}

namespace Nop.Web.Controllers
{
    public abstract class BasePublicController : Framework.Controllers.BaseController
    {
    }
}

namespace Nop.Web.Framework.Components
{
    public abstract class NopViewComponent : ViewComponent
    {
    }
}

namespace Nop.Web.Framework.Mvc.ModelBinding
{
    /// <summary>A display name read from the host's locale resources</summary>
    public class NopResourceDisplayNameAttribute(string resourceKey) : DisplayNameAttribute(resourceKey)
    {
        public string ResourceKey { get; } = resourceKey;

        public override string DisplayName =>
            EngineContext.Current?.Resolve<ILocalizationService>().GetResourceAsync(ResourceKey).GetAwaiter().GetResult() ?? ResourceKey;
    }

    /// <summary>Marks a string property whose bound value is kept untrimmed</summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class NoTrimAttribute : Attribute
    {
    }
}

namespace Nop.Web.Framework.Mvc.Routing
{
    public interface IRouteProvider
    {
        void RegisterRoutes(IEndpointRouteBuilder endpointRouteBuilder);

        int Priority { get; }
    }
}

namespace Nop.Web.Infrastructure
{
    public abstract class BaseRouteProvider
    {
        /// <summary>The stand-in store has no language codes in its URLs: an empty pattern</summary>
        protected string GetLanguageRoutePattern() => string.Empty;
    }
}

namespace Nop.Web.Framework.Themes
{
    public interface IThemeContext
    {
        Task<string> GetWorkingThemeNameAsync();
    }

    /// <summary>The stand-in host has one theme</summary>
    public class ThemeContext : IThemeContext
    {
        public const string DefaultThemeName = "DefaultClean";

        public Task<string> GetWorkingThemeNameAsync() => Task.FromResult(DefaultThemeName);
    }
}
