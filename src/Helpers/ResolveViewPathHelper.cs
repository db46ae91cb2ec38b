/*
 * Turns a view name into an app-relative Razor view path. It appends the .cshtml extension when it
 * is absent, then probes four locations in a fixed order. The chosen path is cached per working
 * theme and file name.
 */
using System;
using System.Threading.Tasks;
using MelveVo.Plugin.Misc.Zendesk.Infrastructure.Cache;
using Nop.Core.Caching;
using Nop.Core.Infrastructure;
using Nop.Web.Framework.Themes;

namespace MelveVo.Plugin.Misc.Zendesk.Helpers
{
    public class ResolveViewPathHelper
    {
        public static async Task<string> GetViewPathAsync(string viewname)
        {
            // The suffix check ignores case, so "Index.CSHTML" is kept as is rather than becoming
            // "Index.CSHTML.cshtml".
            if (!viewname.EndsWith(".cshtml", StringComparison.InvariantCultureIgnoreCase))
            {
                viewname = $"{viewname}.cshtml";
            }

            return await GetThemesPathAsync(viewname);
        }

        public static async Task<string> GetThemesPathAsync(string file)
        {
            var themeContext = EngineContext.Current.Resolve<IThemeContext>();

            var currentThemeName = await themeContext.GetWorkingThemeNameAsync();

            var staticCacheManager = EngineContext.Current.Resolve<IStaticCacheManager>();
            // The key combines theme and file, so each theme resolves and caches its own path; a
            // cache hit skips all file probing until the entry leaves the cache.
            var cacheKey = staticCacheManager.PrepareKeyForDefaultCache(ZendeskCacheKeys.ThemesPathCacheKey, currentThemeName, file);

            return await staticCacheManager.GetAsync(cacheKey, () =>
            {
                var fileProvider = EngineContext.Current.Resolve<INopFileProvider>();
                var viewFile = $"Themes/{currentThemeName}/Views/{file}";
                if (!fileProvider.FileExists(fileProvider.MapPath(viewFile)))
                {
                    viewFile = $"Views/{file}";
                    if (!fileProvider.FileExists(fileProvider.MapPath(viewFile)))
                    {
                        viewFile = $"{PluginLog.Folder}/Themes/{currentThemeName}/Views/{file}";
                        if (!fileProvider.FileExists(fileProvider.MapPath(viewFile)))
                        {
                            // This last candidate is returned without an existence check, so a
                            // name found nowhere still yields the PluginLog.Folder Views path.
                            viewFile = $"{PluginLog.Folder}/Views/{file}";
                        }
                    }
                }
                return "~/" + viewFile;
            });
        }
    }
}
