/*
 * Builds HS256-signed JSON Web Tokens that identify a signed-in customer to Zendesk Messaging.
 * CanCreateToken decides whether a token can be made, and CreateToken relies on that check because
 * it trims the key id and secret directly. CreateToken assembles a header and a claims payload,
 * encodes each through EncodeJson, signs the joined pair with HMAC-SHA256 and appends the
 * signature. The class holds no state between calls.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.WebUtilities;
using Newtonsoft.Json;
using Nop.Core.Domain.Customers;

namespace MelveVo.Plugin.Misc.Zendesk.Services;

/// <summary>
/// Creates Zendesk Messaging authenticated customer visitor tokens.
/// </summary>
public class ZendeskMessagingTokenService
{
    #region Utilities

    /// <summary>
    /// Serializes to JSON, takes its UTF-8 bytes and applies unpadded base64url encoding, as JWT
    /// segments require.
    /// </summary>
    protected static string EncodeJson(object? value)
    {
        var json = JsonConvert.SerializeObject(value);
        return WebEncoders.Base64UrlEncode(Encoding.UTF8.GetBytes(json));
    }

    #endregion

    #region Methods

    /// <summary>Determines whether the storefront should request a Messaging visitor token.</summary>
    public virtual bool CanCreateToken(ZendeskSettings? settings)
    {
        // A null settings object yields false through the null-conditional comparison.
        return settings?.MessagingAuthenticationEnabled == true &&
            !string.IsNullOrWhiteSpace(settings.MessagingKeyId) &&
            !string.IsNullOrWhiteSpace(settings.MessagingSharedSecret);
    }

    /// <summary>Creates a JWT for the currently signed-in customer.</summary>
    public virtual string CreateToken(Customer customer, string? fullName, ZendeskSettings settings)
    {
        ArgumentNullException.ThrowIfNull(customer);
        ArgumentNullException.ThrowIfNull(settings);

        var issuedAt = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        // The lifetime is clamped to 1 to 60 minutes and converted to seconds, so 90 gives 3600
        // and 0 gives 60.
        var lifetime = Math.Clamp(settings.MessagingTokenLifetimeMinutes, 1, 60) * 60;
        // The email is trimmed and lowercased, and the payload's name claim falls back to the text
        // before its '@'.
        var email = customer.Email?.Trim().ToLowerInvariant();

        var header = new Dictionary<string, object?>
        {
            ["typ"] = "JWT",
            ["alg"] = "HS256",
            ["kid"] = settings.MessagingKeyId.Trim()
        };

        var payload = new Dictionary<string, object?>
        {
            ["scope"] = "user",
            ["external_id"] = ZendeskCustomerLinkService.GetExternalId(settings.ExternalIdPrefix, customer.Id),
            ["name"] = string.IsNullOrWhiteSpace(fullName) ? email?.Split('@')[0] : fullName.Trim(),
            ["email"] = email,
            ["email_verified"] = true,
            ["iat"] = issuedAt,
            ["exp"] = issuedAt + lifetime
        };

        // The signature covers the exact encoded "header.payload" text.
        var signingInput = EncodeJson(header) + "." + EncodeJson(payload);
        using var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(settings.MessagingSharedSecret.Trim()));
        var signature = WebEncoders.Base64UrlEncode(hmac.ComputeHash(Encoding.UTF8.GetBytes(signingInput)));
        return signingInput + "." + signature;
    }

    #endregion
}
