using System;

namespace Intuit.Jalrato.Esd.WinClient.Api.Updates.Advanced
{
    /// <summary>
    /// Something the client did, with when it started and ended.
    /// </summary>
    public class ActivityBase
    {
        public DateTime StartDateTime { get; internal set; }

        public DateTime EndDateTime { get; internal set; }
    }
}
