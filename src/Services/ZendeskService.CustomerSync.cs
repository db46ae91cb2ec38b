/*
 * Turns a nopCommerce customer into a Zendesk user payload, sends it for one customer at a time
 * and records the result on the customer's link. BuildUserAsync gathers email, name, locale,
 * phone, address details, tags and optional custom user fields. SyncCustomerSingleAsync checks the
 * skip rules again, sends the payload and, on success, stores the returned user id and clears the
 * error state. SkipCustomerAsync and FailCustomerAsync write the other outcomes; connection
 * problems are postponed without counting an attempt. FindJobResult matches a link to its entry in
 * a bulk job's results.
 */
using System.Globalization;
using MelveVo.Plugin.Misc.Zendesk.Api;
using MelveVo.Plugin.Misc.Zendesk.Domain;
using Nop.Core;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Messages;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Stores;
using Nop.Services.Common;
using Nop.Services.Customers;
using Nop.Services.Localization;

namespace MelveVo.Plugin.Misc.Zendesk.Services;

/// <summary>
/// Represents the Zendesk service
/// </summary>
public partial class ZendeskService : IZendeskService
{
    #region Utils

    /// <summary>
    /// Creates a Zendesk user object from a nopCommerce customer
    /// </summary>
    protected virtual async Task<ZendeskUser> BuildUserAsync(Customer customer, ZendeskSettings settings,
        ZendeskCustomerLink link, Store store, OrderStatistics statistics)
    {
        var email = customer.Email.Trim().ToLowerInvariant();
        var fullName = (await _customerService.GetCustomerFullNameAsync(customer))?.Trim();
        var billingAddress = customer.BillingAddressId.HasValue
            ? await _addressService.GetAddressByIdAsync(customer.BillingAddressId.Value)
            : null;

        // An external id already stored on the link is reused, so the same Zendesk user keeps
        // matching; only a link without one gets an id built from the prefix and customer id. The
        // verified flags stay null rather than false when MarkEmailsVerified is off.
        var user = new ZendeskUser
        {
            Name = string.IsNullOrWhiteSpace(fullName) ? email.Split('@')[0] : fullName,
            Email = email,
            ExternalId = string.IsNullOrWhiteSpace(link.ExternalId)
                ? ZendeskCustomerLinkService.GetExternalId(settings.ExternalIdPrefix, customer.Id)
                : link.ExternalId,
            Verified = settings.MarkEmailsVerified ? true : null,
            SkipVerifyEmail = settings.MarkEmailsVerified ? true : null
        };

        // A null LanguageId is not greater than zero, so no lookup happens; a culture such as
        // "en-US" is sent as "en-us".
        if (customer.LanguageId > 0)
        {
            var language = await _languageService.GetLanguageByIdAsync(customer.LanguageId.Value);
            if (!string.IsNullOrWhiteSpace(language?.LanguageCulture))
                user.Locale = language.LanguageCulture.Trim().ToLowerInvariant();
        }

        // The customer's own phone and company take precedence over those of the billing address.
        var phone = string.IsNullOrWhiteSpace(customer.Phone) ? billingAddress?.PhoneNumber : customer.Phone;
        user.Phone = NormalizePhone(phone);

        var company = string.IsNullOrWhiteSpace(customer.Company) ? billingAddress?.Company : customer.Company;

        // The customer's street address is preferred, else the billing address, and the parts are
        // joined with a comma: street "Main St 1", zip "12345" and city "Springfield" give "Main
        // St 1, 12345 Springfield", and a missing zip leaves only the city.
        var postalAddress = !string.IsNullOrWhiteSpace(customer.StreetAddress)
            ? string.Join(", ", new[] { customer.StreetAddress, $"{customer.ZipPostalCode} {customer.City}".Trim() }
                .Where(part => !string.IsNullOrWhiteSpace(part)))
            : billingAddress == null
                ? null
                : string.Join(", ", new[] { billingAddress.Address1, $"{billingAddress.ZipPostalCode} {billingAddress.City}".Trim() }
                    .Where(part => !string.IsNullOrWhiteSpace(part)));

        // If NormalizePhone returns null for a non-empty phone, the raw number is kept in the
        // details as "Tel.: ..."; empty parts are dropped and the rest go on separate lines.
        var detailParts = new[]
        {
            company,
            postalAddress,
            user.Phone == null && !string.IsNullOrWhiteSpace(phone) ? $"Tel.: {phone.Trim()}" : null
        }.Where(part => !string.IsNullOrWhiteSpace(part)).ToList();

        if (detailParts.Any())
            user.Details = string.Join(Environment.NewLine, detailParts);

        // Configured tags come first, then role_ tags from role system names or names, then a
        // store_ tag with the store id or the link's store id; duplicates are removed.
        var tags = SplitTags(settings.CustomerTags);
        if (settings.TagCustomerRoles)
        {
            foreach (var role in await _customerService.GetCustomerRolesAsync(customer))
            {
                var tag = NormalizeTag(role.SystemName ?? role.Name);
                if (!string.IsNullOrEmpty(tag))
                    tags.Add("role_" + tag);
            }
        }
        tags.Add("store_" + (store?.Id ?? link.StoreId));
        user.Tags = tags.Distinct().ToList();

        // Custom user fields are sent only when FieldsCreatedOnUtc is set; a trailing slash is
        // added to the store URL so the admin edit path joins correctly, and dates use the shared
        // invariant format.
        if (settings.FieldsCreatedOnUtc.HasValue)
        {
            var storeUrl = store?.Url?.Trim() ?? string.Empty;
            if (!string.IsNullOrEmpty(storeUrl) && !storeUrl.EndsWith('/'))
                storeUrl += "/";

            user.UserFields = new Dictionary<string, object>
            {
                ["nopcommerce_id"] = customer.Id,
                ["nopcommerce_url"] = $"{storeUrl}Admin/Customer/Edit/{customer.Id}",
                [ZendeskDefaults.FieldRegisteredOn] =
                    customer.CreatedOnUtc.ToString(ZendeskCustomerLinkService.UserFieldDateFormat, CultureInfo.InvariantCulture),
                ["nopcommerce_store"] = store?.Name
            };

            // Order figures are added only when statistics were loaded and sending them is
            // enabled; the last order date is omitted when there is none.
            if (settings.SendOrderStatistics && statistics != null)
            {
                user.UserFields["nop_order_count"] = statistics.Count;
                user.UserFields["nop_total_orders_value"] = statistics.TotalSpent;
                if (statistics.LastOrderOnUtc.HasValue)
                    user.UserFields["nop_last_order_on"] =
                        statistics.LastOrderOnUtc.Value.ToString(ZendeskCustomerLinkService.UserFieldDateFormat, CultureInfo.InvariantCulture);
            }
        }

        return user;
    }

    /// <summary>
    /// Marks the customer link as skipped
    /// </summary>
    protected virtual async Task<SendOutcome> SkipCustomerAsync(ZendeskCustomerLink link, string reason)
    {
        // Clearing JobId and NextAttemptOnUtc takes the link out of any job and any scheduled
        // retry.
        link.Status = ZendeskSyncStatus.Skipped;
        link.LastError = reason;
        link.JobId = null;
        link.NextAttemptOnUtc = null;
        await _customerLinkService.UpdateAsync(link);

        return SendOutcome.Skip(reason);
    }

    /// <summary>
    /// Marks the customer link as failed or deferred
    /// </summary>
    protected virtual async Task<SendOutcome> FailCustomerAsync(ZendeskCustomerLink link, ZendeskSettings settings,
        string error, string errorCode = null, string details = null, bool isConnectionProblem = false, DateTime? retryAtUtc = null, bool retryable = true)
    {
        // The job reference is dropped on both failure paths.
        link.JobId = null;

        // A connection problem only postpones the link, using GetPostponeUntilUtc with the
        // server's retry time; status and attempt count stay unchanged and nothing is logged.
        if (isConnectionProblem)
        {
            link.NextAttemptOnUtc = GetPostponeUntilUtc(retryAtUtc);
            link.LastError = CommonHelper.EnsureMaximumLength(error, 4000);
            await _customerLinkService.UpdateAsync(link);

            return SendOutcome.Fail(error, true);
        }

        var message = error;

        // A RecordInvalid code, or that code inside the error text, makes the failure retryable
        // even when the caller passed false, and adds a note to the message.
        if (string.Equals(errorCode, ZendeskErrorCodes.RecordInvalid, StringComparison.InvariantCultureIgnoreCase) ||
            (error?.Contains(ZendeskErrorCodes.RecordInvalid, StringComparison.InvariantCultureIgnoreCase) ?? false))
        {
            message += " (this may have been temporary – e.g. a photo still propagating on Zendesk's side)";
            retryable = true;
        }

        // The attempt is counted first; GetNextAttempt then gives the next retry time and whether
        // the link is abandoned under MaxSyncAttempts.
        link.Attempts++;
        var (nextRetryAtUtc, abandoned) = GetNextAttempt(link.Attempts, settings.MaxSyncAttempts, retryable);

        link.Status = abandoned ? ZendeskSyncStatus.Abandoned : ZendeskSyncStatus.Failed;
        link.NextAttemptOnUtc = nextRetryAtUtc;
        link.LastError = CommonHelper.EnsureMaximumLength(message, 4000);
        await _customerLinkService.UpdateAsync(link);

        await _logService.LogAsync(settings, link.StoreId, ZendeskLogType.CustomerSync, ZendeskLogLevel.Error,
            $"Synchronization of customer {link.Email} failed (attempt {link.Attempts})" +
            (abandoned ? ", abandoned" : string.Empty) + $": {message}",
            details, link.CustomerId);

        return SendOutcome.Fail(message, false);
    }

    /// <summary>
    /// Synchronizes a single nopCommerce customer with the Zendesk user
    /// </summary>
    protected virtual async Task<SendOutcome> SyncCustomerSingleAsync(ZendeskCustomerLink link, Customer customer, ZendeskSettings settings,
        ZendeskConnection connection, Store store, int timeoutSeconds = 0)
    {
        // The skip rules are checked again here because settings or the customer may have changed
        // since the link was queued.
        var skipReason = await GetCustomerSkipReasonAsync(customer, settings);
        if (!string.IsNullOrEmpty(skipReason))
            return await SkipCustomerAsync(link, skipReason);

        var statistics = settings.SendOrderStatistics || settings.SyncOnlyCustomersWithOrders
            ? await GetOrderStatisticsAsync(customer.Id)
            : null;

        if (settings.SyncOnlyCustomersWithOrders && statistics?.Count == 0)
            return await SkipCustomerAsync(link, "Customer has no orders");

        var user = await BuildUserAsync(customer, settings, link, store, statistics);
        var previousEmail = link.Email;
        var previousUserId = link.ZendeskUserId;

        var response = await _zendeskHttpClient.CreateOrUpdateUserAsync(connection, user, timeoutSeconds);

        var userId = response.Data?.User?.Id ?? 0;
        // A success without a positive user id is treated as a failure; validation errors are
        // passed as not retryable unless FailCustomerAsync finds RecordInvalid.
        if (!response.IsSuccess || userId <= 0)
        {
            var error = response.IsSuccess ? "Zendesk API did not return the ID of the user" : response.Error;

            return await FailCustomerAsync(link, settings, error, response.ErrorCode,
                response.FormatDetails(), response.IsConnectionProblem, response.RetryAtUtc, !response.IsValidationError);
        }

        // Success resets the link completely: attempts, error, retry time and job are cleared, and
        // the external id and email just sent become the stored identity.
        link.ZendeskUserId = userId;
        link.ExternalId = user.ExternalId;
        link.Email = user.Email;
        link.Status = ZendeskSyncStatus.Synced;
        link.Attempts = 0;
        link.LastError = null;
        link.NextAttemptOnUtc = null;
        link.JobId = null;
        link.SyncedOnUtc = DateTime.UtcNow;
        await _customerLinkService.UpdateAsync(link);

        // When Zendesk returned the same user id but the stored email differs, the identity email
        // is updated by a separate call after the link is saved.
        if (previousUserId > 0 && previousUserId == userId && !string.IsNullOrEmpty(previousEmail) &&
            !string.Equals(previousEmail, user.Email, StringComparison.InvariantCultureIgnoreCase))
        {
            await SyncIdentityEmailAsync(settings, connection, link, user.Email);
        }

        // Status 201 is logged as a new user; any other success is logged as an update.
        await _logService.LogAsync(settings, link.StoreId, ZendeskLogType.CustomerSync, ZendeskLogLevel.Success,
            $"Customer {user.Email} has been synchronized (Zendesk user ID {userId}, " +
            (response.StatusCode == 201 ? "created new user" : "updated existing user") + ")",
            response.FormatDetails(), link.CustomerId);

        return SendOutcome.Success();
    }

    /// <summary>
    /// Finds the result of the specific synchronization job
    /// </summary>
    protected static ZendeskJobResult FindJobResult(IList<ZendeskJobResult> results, ZendeskCustomerLink link)
    {
        // Null or empty results give no match.
        if (results == null || !results.Any())
            return null;

        // If any result carries an Index, only index matching is used; for example, JobIndex 2
        // matches only the result with Index 2, and no other rule is tried.
        if (results.Any(result => result.Index.HasValue))
            return results.FirstOrDefault(result => result.Index == link.JobIndex);

        // Without indexes, the external id is tried first and then the email, both ignoring case
        // and skipping empty values.
        var result = results.FirstOrDefault(item => !string.IsNullOrEmpty(item.ExternalId) &&
            string.Equals(item.ExternalId, link.ExternalId, StringComparison.InvariantCultureIgnoreCase));
        if (result != null)
            return result;

        result = results.FirstOrDefault(item => !string.IsNullOrEmpty(item.Email) &&
            string.Equals(item.Email, link.Email, StringComparison.InvariantCultureIgnoreCase));
        if (result != null)
            return result;

        // Last, the result at the link's position is used: JobIndex 2 with three results returns
        // results[2], and an index out of range returns null.
        return link.JobIndex >= 0 && link.JobIndex < results.Count ? results[link.JobIndex] : null;
    }

    #endregion
}
