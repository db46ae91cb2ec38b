/*
 * Plain settings for the storefront chat widget view. No member holds logic, so the code that
 * builds this model must fill every value.
 */
using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Misc.Zendesk.Models
{
    public record WidgetModel : BaseNopModel
    {
        public string WidgetKey { get; set; }
        public bool IsMessaging { get; set; }
        public bool SetLocale { get; set; }
        public string Locale { get; set; }
        public bool IsRegistered { get; set; }
        public bool LoginEnabled { get; set; }
        public string TokenUrl { get; set; }
        public string LoginStorageKey { get; set; }
    }
}
