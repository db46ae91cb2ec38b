/*
 * Defines two plain data holders: a persisted log entry whose type and level are stored as integer
 * ids and exposed as enums through casting properties, and a counter object describing the outcome
 * of one processing pass.
 */
using System;
using System.Collections.Generic;
using Nop.Core;

namespace MelveVo.Plugin.Misc.Zendesk.Domain
{
    /// <summary>
    /// Plugin-owned log entry.
    /// </summary>
    public class ZendeskLog : BaseEntity
    {
        public int StoreId { get; set; }

        public int LogTypeId { get; set; }

        /// <summary>
        /// The casts do no range check, so an id with no matching enum member comes back as an
        /// unnamed enum value instead of failing.
        /// </summary>
        public ZendeskLogType LogType
        {
            get { return (ZendeskLogType)LogTypeId; }
            set { LogTypeId = (int)value; }
        }

        public int LogLevelId { get; set; }

        public ZendeskLogLevel LogLevel
        {
            get { return (ZendeskLogLevel)LogLevelId; }
            set { LogLevelId = (int)value; }
        }

        public int CustomerId { get; set; }

        public int OrderId { get; set; }

        public long ZendeskTicketId { get; set; }

        public string Message { get; set; }

        public string Details { get; set; }

        public DateTime CreatedOnUtc { get; set; }
    }

    /// <summary>
    /// Result of one processing pass.
    /// </summary>
    public class ZendeskRunResult
    {
        public int Processed { get; set; }

        public int Succeeded { get; set; }

        public int Failed { get; set; }

        public int Skipped { get; set; }

        public int TicketsCreated { get; set; }

        public int UsersSynced { get; set; }

        /// <summary>
        /// API jobs created by this run.
        /// </summary>
        public int JobsSubmitted { get; set; }

        public bool IsBusy { get; set; }

        /// <summary>
        /// The list is created with the object and has no setter, so callers add errors to it
        /// instead of replacing it.
        /// </summary>
        public IList<string> Errors { get; } = new List<string>();
    }
}
