/*
 * Holds state shared by the service, the admin lookup of a customer's tickets and the small nested
 * types used by sync and order code. GetCustomerTicketsForAdminAsync goes from store to live
 * connection to Zendesk user to requested tickets, and stops with an empty list and the latest
 * message at the first step that yields nothing. AccountGroup bundles the settings of stores that
 * share one account, SendOutcome carries the result of one send, and OrderStatistics holds
 * per-customer order figures.
 */
using MelveVo.Plugin.Misc.Zendesk.Api;
using MelveVo.Plugin.Misc.Zendesk.Domain;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Tax;
using Nop.Core.Events;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Customers;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Orders;
using Nop.Services.Stores;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq.Expressions;

namespace MelveVo.Plugin.Misc.Zendesk.Services
{
    /// <summary>
    /// Represents the Zendesk service.
    /// </summary>
    public partial class ZendeskService : IZendeskService
    {
        #region Fields

        /// <summary>
        /// Static, so every instance of the service shares the same semaphores for the life of the
        /// process, one per string key.
        /// </summary>
        private static readonly ConcurrentDictionary<string, SemaphoreSlim> _customerLinkLocks = new();

        /// <summary>
        /// Zendesk user field definitions as (key, type, title).
        /// </summary>
        protected static readonly (string, string, string)[] UserFieldDefinitions =
        [
            ("", "", ""),
            ("", "", ""),
            ("", "", ""),
            ("", "", ""),
            ("", "", ""),
            ("", "", ""),
            ("", "", "")
        ];

        #endregion

        #region Methods

        /// <summary>
        /// Gets recent Zendesk tickets in the admin customer account.
        /// </summary>
        /// <param name="customer">A customer.</param>
        /// <param name="take">The maximum number of tickets to return.</param>
        /// <returns>A task containing the Zendesk user id, tickets, and the last attempt message.</returns>
        public virtual async Task<(long UserId, IList<ZendeskTicket> Tickets, string)> GetCustomerTicketsForAdminAsync(Customer customer, int take)
        {
            // The customer's store decides which settings and credentials are used.
            var storeId = await GetCustomerStoreIdAsync(customer);
            // With no live connection the result is user id 0, an empty list and the connection
            // message.
            var (_, connection, lastAttempt) = await GetLiveConnectionAsync(storeId);

            if (connection == null)
                return (0L, new List<ZendeskTicket>(), lastAttempt);

            var (userId, userLastAttempt) = await GetCustomerUserIdAsync(customer, connection);

            // A customer with no Zendesk user gets the message from the user lookup, not the one
            // from the connection.
            if (userId <= 0)
                return (0L, new List<ZendeskTicket>(), userLastAttempt);

            // At most take tickets are requested for the resolved user.
            var tickets = await GetRequestedTicketsAsync(connection, userId, take);

            // The third element is the ticket request error, which may be null when the request
            // succeeds.
            return (userId, tickets.Tickets, tickets.Error);
        }

        #endregion

        #region Nested classes

        /// <summary>
        /// Represents grouped settings that share one Zendesk account.
        /// </summary>
        protected class AccountGroup
        {
            #region Properties

            public string Key { get; set; }

            public ZendeskConnection? Connection { get; set; }

            /// <summary>
            /// Store names are joined in insertion order, for example "North" and "South" give
            /// "North, South".
            /// </summary>
            public string Name => string.Join(", ", StoreNames);

            public Dictionary<int, ZendeskSettings> SettingsByStore { get; } = [];

            public List<string> StoreNames { get; } = [];

            #endregion

            #region Methods

            /// <summary>
            /// A store not in the group falls back to the first settings added; an empty group
            /// makes First throw InvalidOperationException.
            /// </summary>
            public ZendeskSettings GetSettings(int storeId)
            {
                return SettingsByStore.TryGetValue(storeId, out var settings)
                    ? settings
                    : SettingsByStore.Values.First();
            }

            #endregion
        }

        /// <summary>
        /// Represents a send result.
        /// </summary>
        protected class SendOutcome
        {
            #region Properties

            /// <summary>
            /// Set only by Success; Skip and Fail leave it false.
            /// </summary>
            public bool Succeeded { get; set; }

            public bool Skipped { get; set; }

            /// <summary>
            /// Set only when Fail is called with stopRun true.
            /// </summary>
            public bool StopRun { get; set; }

            /// <summary>
            /// Holds the failure text for Fail and the optional reason for Skip, and stays null for
            /// Success.
            /// </summary>
            public string Error { get; set; }

            #endregion

            #region Methods

            public static SendOutcome Success()
            {
                return new SendOutcome { Succeeded = true };
            }

            public static SendOutcome Skip(string? reason = null)
            {
                return new SendOutcome { Skipped = true, Error = reason };
            }

            public static SendOutcome Fail(string error, bool stopRun = false)
            {
                return new SendOutcome { Error = error, StopRun = stopRun };
            }

            #endregion
        }

        /// <summary>
        /// Represents the order count and spent projection for one customer.
        /// </summary>
        protected class OrderStatistics
        {
            #region Properties

            public int Count { get; set; }

            /// <summary>
            /// Sum of paid and partially refunded orders minus refunds, rounded to two decimals.
            /// </summary>
            public decimal TotalSpent { get; set; }

            /// <summary>
            /// Null when the customer has no counted orders.
            /// </summary>
            public DateTime? LastOrderOnUtc { get; set; }

            #endregion
        }

        #endregion
    }
}
