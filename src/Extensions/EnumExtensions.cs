using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Services;

namespace MelveVo.Plugin.Misc.Zendesk.Extensions;

/// <summary>
/// Enum helpers of the plugin's admin pages
/// </summary>
public static class EnumExtensions
{
    /// <summary>
    /// Gets the values of an enum as select-list items, the given value selected
    /// </summary>
    public static Task<IList<SelectListItem>> ToSelectListAsync<TEnum>(this TEnum value) where TEnum : struct, Enum =>
        EnumSelectListExtensions.ToSelectListAsync(value);
}
