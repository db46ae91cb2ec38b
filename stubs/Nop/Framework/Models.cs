// Stand-in for the nopCommerce host: model bases, grid paging, enum select lists, widget zones and the host's page models.
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Core;
using Nop.Core.Infrastructure;
using Nop.Services.Localization;
using Nop.Web.Framework.Models;

namespace Nop.Web.Framework.Models
{
    public record BaseNopModel
    {
        public Dictionary<string, object> CustomProperties { get; set; } = new();
    }

    public record BaseNopEntityModel : BaseNopModel
    {
        public int Id { get; set; }
    }

    /// <summary>Paging as the admin grid posts it (draw, start, length)</summary>
    public abstract record BaseSearchModel : BaseNopModel
    {
        public string Draw { get; set; }
        public int Start { get; set; }
        public int Length { get; set; } = 15;
        public string AvailablePageSizes { get; set; }

        /// <summary>1-based page number</summary>
        public int Page => Length > 0 ? Start / Length + 1 : 1;

        public int PageSize => Length > 0 ? Length : 15;

        public void SetGridPageSize(int pageSize = 15, string availablePageSizes = "15, 25, 50, 100")
        {
            Start = 0;
            Length = pageSize;
            AvailablePageSizes = availablePageSizes;
        }
    }

    /// <summary>One page of grid rows, as the admin grid reads it</summary>
    public abstract record BasePagedListModel<T> : BaseNopModel where T : BaseNopModel
    {
        public IEnumerable<T> Data { get; set; }
        public string Draw { get; set; }
        public int RecordsFiltered { get; set; }
        public int RecordsTotal { get; set; }
    }
}

namespace Nop.Web.Framework.Models.Extensions
{
    public static class PagedListModelExtensions
    {
        /// <summary>Fills a grid page from the rows the function yields and the counts of the paged list</summary>
        public static async Task<TListModel> PrepareToGridAsync<TListModel, TModel, TObject>(this TListModel listModel,
            BaseSearchModel searchModel, IPagedList<TObject> objectList, Func<IAsyncEnumerable<TModel>> dataFillFunction)
            where TListModel : BasePagedListModel<TModel>
            where TModel : BaseNopModel
        {
            var data = new List<TModel>();
            await foreach (var item in dataFillFunction())
                data.Add(item);
            listModel.Data = data;
            listModel.Draw = searchModel?.Draw;
            listModel.RecordsTotal = listModel.RecordsFiltered = objectList?.TotalCount ?? data.Count;
            return listModel;
        }
    }
}

namespace System.Linq
{
    public static class AsyncEnumerableSelectExtensions
    {
        /// <summary>Maps each item with an async selector, one after another</summary>
        public static async IAsyncEnumerable<TResult> SelectAwait<TSource, TResult>(this IEnumerable<TSource> source, Func<TSource, Task<TResult>> selector)
        {
            foreach (var item in source)
                yield return await selector(item);
        }
    }
}

namespace Nop.Services
{
    public static class EnumSelectListExtensions
    {
        /// <summary>The values of an enum as select-list items (text localized when the host's engine is set)</summary>
        public static async Task<IList<SelectListItem>> ToSelectListAsync<TEnum>(this TEnum enumObj, bool markCurrentAsSelected = true,
            int[] valuesToExclude = null, bool useLocalization = true) where TEnum : struct
        {
            if (!typeof(TEnum).IsEnum)
                throw new ArgumentException("An enumeration type is required.", nameof(enumObj));
            var localizationService = useLocalization ? EngineContext.Current?.Resolve<ILocalizationService>() : null;
            var items = new List<SelectListItem>();
            foreach (TEnum value in Enum.GetValues(typeof(TEnum)))
            {
                var id = Convert.ToInt32(value);
                if (valuesToExclude?.Contains(id) == true)
                    continue;
                var text = localizationService == null ? value.ToString() : await localizationService.GetLocalizedEnumAsync(value);
                items.Add(new SelectListItem(text, id.ToString(), markCurrentAsSelected && value.Equals(enumObj)));
            }

            return items;
        }
    }
}

namespace Nop.Web.Framework.Infrastructure
{
    public static class PublicWidgetZones
    {
        public static string BodyEndHtmlTagBefore => "body_end_html_tag_before";
        public static string AccountNavigationAfter => "account_navigation_after";
        public static string OrderDetailsPageBottom => "orderdetails_page_bottom";
    }

    public static class AdminWidgetZones
    {
        public static string AdminWidgetZonesPrefix => "admin_";
        public static string CustomerDetailsBlock => "admin_customer_details_block";
        public static string CustomerListButtons => "admin_customer_list_buttons";
        public static string OrderDetailsBlock => "admin_order_details_block";
    }
}

namespace Nop.Web.Areas.Admin.Models.Customers
{
    /// <summary>The admin customer page's model (passed to its widget zones)</summary>
    public record CustomerModel : BaseNopEntityModel;
}

namespace Nop.Web.Areas.Admin.Models.Orders
{
    /// <summary>The admin order page's model (passed to its widget zones)</summary>
    public record OrderModel : BaseNopEntityModel;
}

namespace Nop.Web.Models.Order
{
    /// <summary>The storefront order details page's model (passed to its widget zones)</summary>
    public record OrderDetailsModel : BaseNopEntityModel;
}

namespace Nop.Web.Models.Common
{
    /// <summary>The storefront contact-us form</summary>
    public record ContactUsModel : BaseNopModel
    {
        public string Email { get; set; }
        public string Subject { get; set; }
        public bool SubjectEnabled { get; set; }
        public string Enquiry { get; set; }
        public string FullName { get; set; }
        public bool SuccessfullySent { get; set; }
    }
}

namespace Nop.Web.Areas.Admin.Models.Common
{
    public enum SystemWarningLevel
    {
        Pass,
        Warning,
        Fail,
        CopyrightRemovalKey
    }

    public record SystemWarningModel : BaseNopModel
    {
        public SystemWarningLevel Level { get; set; }
        public string Text { get; set; }
        public bool DontEncode { get; set; }
    }

    /// <summary>Published when the admin's system-warnings list is made; consumers add their warnings</summary>
    public class SystemWarningCreatedEvent(IList<SystemWarningModel> systemWarnings)
    {
        public IList<SystemWarningModel> SystemWarnings { get; } = systemWarnings;
    }
}
