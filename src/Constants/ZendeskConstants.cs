/*
 * Holds the fixed English texts the plugin needs. Labels ending in a colon and a space are used to
 * build ticket bodies for store messages and return requests. Full sentences serve as error
 * messages when Zendesk or customer data is missing, when the integration is off, or when a
 * waiting ticket link can't be retried.
 */
namespace MelveVo.Plugin.Misc.Zendesk.Constants;

/// <summary>
/// Texts the plugin writes into Zendesk tickets and returns as errors
/// </summary>
public static class ZendeskConstants
{
    /// <summary>
    /// Copies ZendeskDefaults.OrderNumberFieldTitle as a compile-time constant, so changing that
    /// default changes this value too.
    /// </summary>
    public const string DefaultOrderNumberFieldTitle = ZendeskDefaults.OrderNumberFieldTitle;
    public const string NEW_MESSAGE_FROM_STORE = "New message from the store";
    public const string NEW_RETURN_REQUEST_FROM = "New return request from ";
    public const string STORE_c = "Store: ";
    public const string RETURN_NUMBER_c = "Return number: ";
    public const string END_REFERENCE__NOTHING = "";
    public const string ORDER_NUMBER_c = "Order number: ";
    public const string QUANTITY_c = "Quantity: ";
    public const string REASON_FOR_RETURNING_c = "Reason for returning: ";
    public const string REQUESTED_ACTION_c = "Requested action: ";
    public const string CUSTOMER_COMMENTS_c = "Customer comments: ";
    public const string NONE = "None";
    public const string ZENDESK_DID_NOT_RETURN_A_USER_ID_ERR = "Zendesk did not return a user ID.";
    public const string ZENDESK_DID_NOT_RETURN_A_TICKET_ERR = "Zendesk did not return a ticket.";
    public const string CURRENT_CUSTOMER_WAS_NOT_FOUND_ERR = "The current customer was not found.";
    public const string CURRENT_CUSTOMER_HAS_NO_EMAIL_ADDRESS_ERR = "The current customer has no email address.";
    public const string ZENDESK_IS_NOT_ENABLED_OR_ITS_AUTH_INFO_IS_INCOMPLETE_ERR = "Zendesk is not enabled or its authentication information is incomplete.";
    public const string TICKET_WAITING_LINK_WAS_NOT_FOUND_ERR = "The waiting ticket link was not found.";
    /// <summary>
    /// Ends with '#' and no number, so the sentence is incomplete until a ticket number is
    /// appended.
    /// </summary>
    public const string TICKET_WAITING_ALREADY_LINKED_TO = "The waiting ticket is already linked to Zendesk ticket #";
    /// <summary>
    /// Starts with a semicolon and a space, so it reads as a tail appended to another message, not
    /// as text on its own.
    /// </summary>
    public const string NOTHING_TO_RETRY = "; nothing to retry.";
}
