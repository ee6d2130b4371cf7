using System;

namespace Intuit.Jalrato.Esd.WinClient.Api.Updates.Advanced
{
    /// <summary>
    /// Something the client did, with when it started and ended and how it ended.
    /// </summary>
    public class ActivityBase
    {
        public DateTime StartDateTime { get; private set; }

        public DateTime EndDateTime { get; private set; }

        /// <summary>
        /// The result: 0 for success, an error code for a failure, null when there is none.
        /// </summary>
        public int? ResultCode { get; internal set; }

        public bool IsSuccessful
        {
            get { return ResultCode == (int)ActivityStatus.Successful; }
        }

        internal void SetStartDateTime(DateTime startDateTime)
        {
            StartDateTime = startDateTime;
        }

        internal void SetEndDateTime(DateTime endDateTime)
        {
            EndDateTime = endDateTime;
        }

        internal void SetResultCode(ActivityStatus status)
        {
            ResultCode = (int)status;
        }
    }

    /// <summary>
    /// The result codes that an activity can be given.
    /// </summary>
    public enum ActivityStatus
    {
        Successful = 0
    }
}
