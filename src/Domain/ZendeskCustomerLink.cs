using System;
using Nop.Core;

namespace MelveVo.Plugin.Misc.Zendesk.Domain
{
    /// <summary>
    /// Association between a nopCommerce customer (one per store) and a Zendesk user.
    /// </summary>
    public class ZendeskCustomerLink : BaseEntity
    {
        public int CustomerId { get; set; }

        public int StoreId { get; set; }

        public long ZendeskUserId { get; set; }

        public string ExternalId { get; set; }

        public string Email { get; set; }

        public int StatusId { get; set; }

        public ZendeskSyncStatus Status
        {
            get { return (ZendeskSyncStatus)StatusId; }
            set { StatusId = (int)value; }
        }

        public int LastSourceId { get; set; }

        public ZendeskSyncSource LastSource
        {
            get { return (ZendeskSyncSource)LastSourceId; }
            set { LastSourceId = (int)value; }
        }

        public int Attempts { get; set; }

        public string LastError { get; set; }

        public DateTime? NextAttemptOnUtc { get; set; }

        /// <summary>
        /// Id of the API job the link is currently in, or null when the link is not in a job.
        /// </summary>
        public string JobId { get; set; }

        /// <summary>
        /// Position of the link inside <see cref="JobId"/>.
        /// </summary>
        public int JobIndex { get; set; }

        public DateTime? SyncedOnUtc { get; set; }

        public DateTime CreatedOnUtc { get; set; }

        public DateTime UpdatedOnUtc { get; set; }
    }
}
