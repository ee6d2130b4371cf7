namespace Intuit.Jalrato.Esd.Core.Portable.Definitions
{
    /// <summary>
    /// What the client asks the message server for one delivery target: its channel and the
    /// publishing phases it accepts.
    /// </summary>
    public class DeliveryTargetSettings
    {
        /// <summary>
        /// Creates the settings of the target whose channel on the message server is given.
        /// </summary>
        /// <param name="channelIdFromServer">The target's channel, e.g. "CTG/SampleApp/1.0".</param>
        public DeliveryTargetSettings(string channelIdFromServer)
        {
            ChannelIdFromServer = channelIdFromServer;
        }

        /// <summary>
        /// The target's channel on the message server.
        /// </summary>
        public string ChannelIdFromServer { get; set; }

        /// <summary>
        /// The id of the application the target belongs to.
        /// </summary>
        public string ApplicationId { get; set; }

        /// <summary>
        /// Whether packages in the Author phase are wanted.
        /// </summary>
        public bool AuthorPhaseSupported { get; set; }

        /// <summary>
        /// Whether packages in the Live phase are wanted.
        /// </summary>
        public bool LivePhaseSupported { get; set; }

        /// <summary>
        /// Whether packages in the Test phase are wanted.
        /// </summary>
        public bool TestPhaseSupported { get; set; }

        /// <summary>
        /// Whether packages in the Verified phase are wanted.
        /// </summary>
        public bool VerifiedPhaseSupported { get; set; }
    }
}
