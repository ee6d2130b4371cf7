using System;

namespace Intuit.Jalrato.Esd.WinClient.Api.Content
{
    /// <summary>
    /// Something that receives updates: an application or one of its components.
    /// </summary>
    [Serializable()]
    public abstract class DeliveryTarget
    {
        public string Domain { get; protected set; }

        public string Name { get; protected set; }

        public string DisplayName { get; set; }

        public string Version { get; protected set; }

        /// <summary>
        /// The platform of the target; not stored, so null for registered targets.
        /// </summary>
        public string Platform { get; protected set; }

        /// <summary>
        /// The application's name for a component; empty for an application.
        /// </summary>
        public string ParentName { get; set; }

        /// <summary>
        /// The target's channel on the message server, made of its identity:
        /// "Domain/[ParentName/]Name/Version".
        /// </summary>
        public string ChannelIdFromServer
        {
            get
            {
                return Domain + "/" + (String.IsNullOrEmpty(ParentName) ? "" : ParentName + "/") + Name + "/" + Version;
            }
        }
    }
}
