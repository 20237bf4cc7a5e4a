/*
 * Enums and a plain property bag for one logged call; the tests store and read these rows through
 * the call database and turn one into an upload packet.
 */
using System;

namespace FenbeLio.Model.CallDb
{
    public enum CallType
    {
        Incoming,
        Outgoing
    }

    public enum CallResult
    {
        Accepted,
        Missed,
        Rejected
    }

    /// <summary>
    /// One row of the call log.
    /// </summary>
    public sealed class CallInfo
    {
        public string ModemName { get; set; }
        public string ModemIMEI { get; set; }
        public DateTime DateTime { get; set; }
        public TimeSpan Duration { get; set; }
        public CallType CallType { get; set; }
        public CallResult CallResult { get; set; }
        public string LocalPhone { get; set; }
        public string RemotePhone { get; set; }
        /// <summary>
        /// Left unset when a call has no recording; the database tests expect such a row to come
        /// back as an empty string.
        /// </summary>
        public string RecordFilePath { get; set; }
    }
}
