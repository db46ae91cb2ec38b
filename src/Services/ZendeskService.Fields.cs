/*
 * Makes sure the Zendesk account has the user fields in UserFieldDefinitions and an order number
 * ticket field, then stores that ticket field's id in the plugin settings. The work runs in a
 * fixed order: credentials check, license check, list and create user fields, page through ticket
 * fields looking for a match, create one if none was found, save settings and log. Each failing
 * step logs and returns (0, error) at once. Details of every create call are collected in one
 * buffer so that each failure log carries the full history of the run.
 */
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using MelveVo.Plugin.Misc.Zendesk.Api;
using MelveVo.Plugin.Misc.Zendesk.Constants;
using MelveVo.Plugin.Misc.Zendesk.Domain;
using Newtonsoft.Json;
using Nop.Core;
using Nop.Core.Domain.Orders;
using Nop.Services.Configuration;
using Nop.Services.Orders;
using Nop.Services.Plugins;

namespace MelveVo.Plugin.Misc.Zendesk.Services;

public partial class ZendeskService : IZendeskService
{
    /// <summary>
    /// Ensures the Zendesk user fields and the order number ticket field exist.
    /// </summary>
    /// <returns>The order number ticket field id and null on success; otherwise 0 and an error message.</returns>
    public async Task<(long, string?)> EnsureFieldsAsync(int storeScope)
    {
        // Get current settings for the selected store scope.
        var settings = await _settingService.LoadSettingAsync<ZendeskSettings>(storeScope);
        // Runs before the license check and any connection, so missing credentials never cause an
        // API call.
        if (!await _connectionService.HasCredentialsAsync(settings, storeScope))
            return (0, await _localizationService.GetResourceAsync("Plugins.MelveVo.Zendesk.Fields.Error.CredentialsMissing"));

        // Verify plugin license before making fields API calls.
        var licenseError = await CheckLicenseAsync();
        if (!string.IsNullOrEmpty(licenseError))
            return (0, licenseError);

        // The connection object is reused for every request below.
        var connection = await _connectionService.CreateConnectionAsync(settings, storeScope);
        // Only create responses are appended here; list responses are logged on their own when
        // they fail.
        var fieldLog = new StringBuilder();

        // Create the user fields used for customer context in tickets.
        var userFieldsResponse = await _zendeskHttpClient.GetUserFieldsAsync(connection);
        if (!userFieldsResponse.IsSuccess)
        {
            await _logService.LogAsync(settings, storeScope, ZendeskLogType.Fields, ZendeskLogLevel.Error, $"{await _localizationService.GetResourceAsync("Plugins.MelveVo.Zendesk.Log.Fields.UserFieldsListFailed")} {userFieldsResponse.Error}", userFieldsResponse.FormatDetails());
            return (0, userFieldsResponse.Error);
        }

        // Field keys are compared without regard to case, and fields with a blank key are ignored.
        var existingKeys = (userFieldsResponse.Data?.UserFields ?? [])
            .Where(field => !string.IsNullOrWhiteSpace(field.Key))
            .Select(field => field.Key!)
            .ToHashSet(StringComparer.InvariantCultureIgnoreCase);

        // Only definitions whose key is not already present are created. The first failure stops
        // the loop, and fields created before it stay in Zendesk.
        foreach (var (key, type, title) in UserFieldDefinitions.Where(definition => !existingKeys.Contains(definition.Item1)))
        {
            var createUserFieldResponse = await _zendeskHttpClient.CreateUserFieldAsync(connection, new ZendeskUserField
            {
                Key = key,
                Type = type,
                Title = title,
                Description = await _localizationService.GetResourceAsync("Plugins.MelveVo.Zendesk.Fields.UserFieldDescription")
            });
            // Details are appended before the success check, so the failure log includes the
            // failing response.
            fieldLog.AppendLine(createUserFieldResponse.FormatDetails());

            if (!createUserFieldResponse.IsSuccess)
            {
                await _logService.LogAsync(settings, storeScope, ZendeskLogType.Fields, ZendeskLogLevel.Error, $"{await _localizationService.GetResourceAsync("Plugins.MelveVo.Zendesk.Log.Fields.UserFieldCreateFailed")} '{key}': {createUserFieldResponse.Error}", fieldLog.ToString());
                return (0, createUserFieldResponse.Error);
            }
        }

        // Find existing order number field (custom text, title "Order number") or create it.
        ZendeskTicketField? orderNumberField = null;
        // Only used from the second page on; the first page comes from GetTicketFieldsAsync.
        var path = "ticket_fields.json?page[size]=100";
        // Stops after MaxListPages pages, when no next page is left, or as soon as a matching
        // field is found.
        for (var i = 0; i < MaxListPages && !string.IsNullOrEmpty(path) && orderNumberField == null; i++)
        {
            var listResponse = i == 0
                ? await _zendeskHttpClient.GetTicketFieldsAsync(connection)
                : await _zendeskHttpClient.SendAsync<ZendeskTicketFieldsWrapper>(connection, HttpMethod.Get, path);
            if (!listResponse.IsSuccess)
            {
                await _logService.LogAsync(settings, storeScope, ZendeskLogType.Fields, ZendeskLogLevel.Error, $"{await _localizationService.GetResourceAsync("Plugins.MelveVo.Zendesk.Log.Fields.TicketFieldsListFailed")} {listResponse.Error}", listResponse.FormatDetails());
                return (0, listResponse.Error);
            }

            // A field counts when its Active flag is not false (null is accepted), its type is
            // text and its trimmed title equals the default title, ignoring case.
            orderNumberField = listResponse.Data?.TicketFields?.FirstOrDefault(field =>
                field.Active != false &&
                string.Equals(field.Type, "text", StringComparison.InvariantCultureIgnoreCase) &&
                string.Equals(field.Title?.Trim(), ZendeskConstants.DefaultOrderNumberFieldTitle, StringComparison.InvariantCultureIgnoreCase));

            // An empty path returned here ends the loop.
            path = GetNextPagePath(connection, listResponse.Data?.NextPage);
        }

        if (orderNumberField == null)
        {
            // The new field is shown in the customer portal but customers cannot edit it.
            var createFieldResponse = await _zendeskHttpClient.CreateTicketFieldAsync(connection, new ZendeskTicketField
            {
                Type = "text",
                Title = ZendeskConstants.DefaultOrderNumberFieldTitle,
                Description = await _localizationService.GetResourceAsync("Plugins.MelveVo.Zendesk.Fields.TicketFieldDescription"),
                VisibleInPortal = true,
                EditableInPortal = false
            });
            fieldLog.AppendLine(createFieldResponse.FormatDetails());

            // A success response without a positive field id is also treated as a failure, with a
            // localized message in place of the HTTP error.
            if (!createFieldResponse.IsSuccess || createFieldResponse.Data?.TicketField?.Id is not > 0)
            {
                var message = createFieldResponse.IsSuccess
                    ? await _localizationService.GetResourceAsync("Plugins.MelveVo.Zendesk.Fields.Error.InvalidCreateResponse")
                    : createFieldResponse.Error;
                await _logService.LogAsync(settings, storeScope, ZendeskLogType.Fields, ZendeskLogLevel.Error, $"{await _localizationService.GetResourceAsync("Plugins.MelveVo.Zendesk.Log.Fields.OrderNumberFieldCreateFailed")} {message}", fieldLog.ToString());
                return (0, message);
            }

            orderNumberField = createFieldResponse.Data.TicketField;
        }

        // A found field with no id gives 0 here.
        settings.OrderNumberTicketFieldId = orderNumberField.Id.GetValueOrDefault();
        settings.FieldsCreatedOnUtc = DateTime.UtcNow;
        // Both values are saved under the store that owns the connection's credentials, not
        // necessarily storeScope, with the cache cleared only once after both saves.
        await _settingService.SaveSettingAsync(settings, settings => settings.OrderNumberTicketFieldId, connection.CredentialsStoreId, clearCache: false);
        await _settingService.SaveSettingAsync(settings, settings => settings.FieldsCreatedOnUtc, connection.CredentialsStoreId, clearCache: false);
        await _settingService.ClearCacheAsync();

        await _logService.LogAsync(settings, storeScope, ZendeskLogType.Fields, ZendeskLogLevel.Success, $"Zendesk fields handled. Created user fields {string.Join(", ", UserFieldDefinitions.Select(definition => definition.Item1))}, order number ticket field '{ZendeskConstants.DefaultOrderNumberFieldTitle}' id {settings.OrderNumberTicketFieldId}.", fieldLog.Length > 0 ? fieldLog.ToString() : null);
        // On success the caller gets the id just saved.
        return (settings.OrderNumberTicketFieldId, null);
    }
}
