/*
 * Collects the filters for searching the add-on's activity log, on top of the paging settings
 * inherited from BaseSearchModel. The three select lists are only created empty here, so the code
 * that prepares the page must fill them before the view renders the store, type and level
 * dropdowns.
 */
using System;
using System.Collections.Generic;
using Microsoft.AspNetCore.Mvc.Rendering;
using System.ComponentModel.DataAnnotations;
using Nop.Web.Framework.Models;
using Nop.Web.Framework.Mvc.ModelBinding;

namespace MelveVo.Plugin.Misc.Zendesk.Models
{
    public record ZendeskLogSearchModel : BaseSearchModel
    {
        #region Ctor

        public ZendeskLogSearchModel()
        {
            // Creating the lists up front means a view never meets a null collection, even when
            // the caller adds no options.
            AvailableStores = new List<SelectListItem>();
            AvailableLogTypes = new List<SelectListItem>();
            AvailableLogLevels = new List<SelectListItem>();
        }

        #endregion

        #region Properties

        /// <summary>
        /// Both dates are nullable and use the DateNullable editor, so either end of the range can
        /// be left blank.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.Zendesk.Log.Search.CreatedFrom")]
        [UIHint("DateNullable")]
        public DateTime? CreatedFrom { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.Zendesk.Log.Search.CreatedTo")]
        [UIHint("DateNullable")]
        public DateTime? CreatedTo { get; set; }

        /// <summary>
        /// StoreId, LogTypeId and LogLevelId are not nullable, so an unset selection binds as 0,
        /// and the search code decides what 0 means.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.Zendesk.Log.Search.Store")]
        public int StoreId { get; set; }
        public IList<SelectListItem> AvailableStores { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.Zendesk.Log.Search.LogType")]
        public int LogTypeId { get; set; }
        public IList<SelectListItem> AvailableLogTypes { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.Zendesk.Log.Search.LogLevel")]
        public int LogLevelId { get; set; }
        public IList<SelectListItem> AvailableLogLevels { get; set; }

        /// <summary>
        /// Nullable with the Int32Nullable editor, so an empty box binds to null rather than 0,
        /// which keeps "no filter" apart from a real id.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.Zendesk.Log.Search.CustomerId")]
        [UIHint("Int32Nullable")]
        public int? CustomerId { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.Zendesk.Log.Search.OrderId")]
        [UIHint("Int32Nullable")]
        public int? OrderId { get; set; }
        
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.Zendesk.Log.Search.SearchText")]
        public string SearchText { get; set; }

        #endregion
    }
}
