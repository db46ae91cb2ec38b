/*
 * Carries the admin filters for listing customer sync links and the paged result type the grid
 * returns. The search record holds the email, status and store filters. It also holds the dropdown
 * choices the view renders for the status and store filters.
 */
using System.Collections.Generic;
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Web.Framework.Models;
using Nop.Web.Framework.Mvc.ModelBinding;

namespace MelveVo.Plugin.Misc.Zendesk.Models
{
    public record ZendeskCustomerSyncSearchModel : BaseSearchModel
    {
        public ZendeskCustomerSyncSearchModel()
        {
            // Both choice lists start empty rather than null, so the view can bind its dropdowns
            // before any options are added.
            AvailableStatuses = new List<SelectListItem>();
            AvailableStores = new List<SelectListItem>();
        }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.Zendesk.Sync.Search.Email")]
        public string Email { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.Zendesk.Sync.Search.Status")]
        public int StatusId { get; set; }
        public IList<SelectListItem> AvailableStatuses { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.Zendesk.Sync.Search.Store")]
        public int StoreId { get; set; }
        public IList<SelectListItem> AvailableStores { get; set; }
    }

    /// <summary>
    /// One page of sync-link rows, with paging data inherited from BasePagedListModel.
    /// </summary>
    public record ZendeskCustomerSyncListModel : BasePagedListModel<ZendeskCustomerSyncModel>;
}
