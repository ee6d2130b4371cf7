using System;
using System.Reflection;
using Intuit.Jalrato.Esd.Client.Common.Utilities;
using Intuit.Jalrato.Esd.WinClient.Api.Configuration;
using Intuit.Jalrato.Esd.WinClient.Api.Exceptions;
using Intuit.Jalrato.Esd.WinClient.Api.Internal.DataAccess;
using Intuit.Jalrato.Esd.WinClient.Api.Internal.Logging;

namespace Intuit.Jalrato.Esd.WinClient.Api.Content
{
    /// <summary>
    /// A component of an application, registered with it.
    /// </summary>
    [Serializable()]
    public class ComponentDescriptor : DeliveryTarget
    {
        private static ApiLogger mLog = ApiLogger.GetInstance(MethodBase.GetCurrentMethod().DeclaringType);

        private string mComponentId;
        private bool mEnabled = true;
        private AutomaticUpdateSetting? mAutomaticUpdateSetting;

        public ComponentDescriptor(string componentId, string domain, string name, string displayName, string version)
        {
            ParamValidator.CheckIsNotNullOrEmptyString(componentId, "componentId");

            mComponentId = componentId;
            Domain = domain;
            Name = name;
            DisplayName = displayName;
            Version = version;
        }

        /// <summary>
        /// Tells whether the component of the application is registered.
        /// </summary>
        public static bool IsRegistered(string applicationId, string componentId)
        {
            try
            {
                mLog.Method(MethodBase.GetCurrentMethod(), applicationId, componentId);

                return new DeliveryTargetDataAccessor(ClientDirectoryUtilities.GetDataDirectory())
                    .IsDeliveryTargetRegistered(applicationId, componentId);
            }
            catch (Exception ex)
            {
                mLog.Error(ex);

                if (!(ex is BaseException))
                    throw new GeneralException(ex.Message, ex);

                throw;
            }
        }

        public string GetComponentId()
        {
            return mComponentId;
        }

        public bool GetEnabled()
        {
            return mEnabled;
        }

        public void SetEnabled(bool enabled)
        {
            mEnabled = enabled;
        }

        /// <summary>
        /// The component's own setting; null when it follows the application's.
        /// </summary>
        public AutomaticUpdateSetting? AutomaticUpdateSetting
        {
            get { return mAutomaticUpdateSetting; }
        }

        public void SetAutomaticUpdateSetting(AutomaticUpdateSetting? setting)
        {
            mAutomaticUpdateSetting = setting;
        }
    }
}
