using System;
using System.Collections.ObjectModel;
using System.Reflection;
using Intuit.Jalrato.Esd.Client.Common.Utilities;
using Intuit.Jalrato.Esd.Client.DataAccess.Portable;
using Intuit.Jalrato.Esd.WinClient.Api.Exceptions;
using Intuit.Jalrato.Esd.WinClient.Api.Internal.DataAccess;
using Intuit.Jalrato.Esd.WinClient.Api.Internal.Logging;

namespace Intuit.Jalrato.Esd.WinClient.Api.Content
{
    /// <summary>
    /// An application that receives updates. The host builds one with <see cref="Initialize"/>
    /// and the Set methods and registers it once, at install time, with <see cref="Register"/>.
    /// </summary>
    [Serializable()]
    public class ApplicationDescriptor : DeliveryTarget
    {
        private static ApiLogger mLog = ApiLogger.GetInstance(MethodBase.GetCurrentMethod().DeclaringType);

        private string mApplicationId;
        private UXSettingsDescriptor mUXSettings;
        private ReporterSettingsDescriptor mReporterSettings;
        private bool mSharedDownloadsFeatureEnabled;
        private int mInactiveIfNotUsedDays;
        private InternetConnectionMethod mInternetConnectionMethod;
        private Collection<ComponentDescriptor> mComponents = new Collection<ComponentDescriptor>();

        public ApplicationDescriptor()
        {
            ParentName = "";
        }

        public void Initialize(string applicationId, string domain, string name, string displayName, string version,
            ReporterSettingsDescriptor reporterSettings)
        {
            ParamValidator.CheckIsNotNullOrEmptyString(applicationId, "applicationId");

            mApplicationId = applicationId;
            Domain = domain;
            Name = name;
            DisplayName = displayName;
            Version = version;
            mReporterSettings = reporterSettings;
        }

        #region Registration

        /// <summary>
        /// Registers the application with its components and settings, creating the persistent
        /// store first when it is missing; an application that is already registered is
        /// registered again with what this descriptor holds.
        /// </summary>
        public void Register()
        {
            try
            {
                mLog.Method(MethodBase.GetCurrentMethod(), mApplicationId);

                string directory = ClientDirectoryUtilities.GetDataDirectory();
                ApplicationPersistenceManager.Instance.CreatePersistentStoreIfMissing(directory);

                DeliveryTargetDataAccessor dataAccessor = new DeliveryTargetDataAccessor(directory);
                if (dataAccessor.IsDeliveryTargetRegistered(mApplicationId))
                    dataAccessor.ReregisterDeliveryTarget(this);
                else
                    dataAccessor.RegisterDeliveryTarget(this);
            }
            catch (Exception ex)
            {
                mLog.Error(ex);

                if (!(ex is BaseException))
                    throw new GeneralException(ex.Message, ex);

                throw;
            }
        }

        /// <summary>
        /// Unregisters the application and its components; an unknown application is ignored.
        /// </summary>
        public static void Unregister(string applicationId)
        {
            try
            {
                mLog.Method(MethodBase.GetCurrentMethod(), applicationId);

                string directory = ClientDirectoryUtilities.GetDataDirectory();
                if (ApplicationPersistenceManager.Instance.PersistentStoreExists(directory))
                    new DeliveryTargetDataAccessor(directory).UnregisterDeliveryTarget(applicationId);
            }
            catch (Exception ex)
            {
                mLog.Error(ex);

                if (!(ex is BaseException))
                    throw new GeneralException(ex.Message, ex);

                throw;
            }
        }

        public static bool IsRegistered(string applicationId)
        {
            try
            {
                mLog.Method(MethodBase.GetCurrentMethod(), applicationId);

                return new DeliveryTargetDataAccessor(ClientDirectoryUtilities.GetDataDirectory())
                    .IsDeliveryTargetRegistered(applicationId);
            }
            catch (Exception ex)
            {
                mLog.Error(ex);

                if (!(ex is BaseException))
                    throw new GeneralException(ex.Message, ex);

                throw;
            }
        }

        /// <summary>
        /// Gets the persistent store directory of a registered application.
        /// </summary>
        /// <exception cref="ApplicationNotRegisteredException">The application is not registered.</exception>
        public static string GetExistingPersistentStoreDirectory(string applicationId)
        {
            if (!IsRegistered(applicationId))
                throw new ApplicationNotRegisteredException(applicationId);

            return ClientDirectoryUtilities.GetDataDirectory();
        }

        /// <summary>
        /// Reads a registered application, with its components and settings, from its store.
        /// </summary>
        /// <exception cref="ApplicationNotRegisteredException">The application is not registered.</exception>
        public static ApplicationDescriptor FromDatabase(string applicationId)
        {
            string directory = GetExistingPersistentStoreDirectory(applicationId);
            foreach (ApplicationDescriptor application in new DeliveryTargetDataAccessor(directory).GetRegisteredApplications())
            {
                if (application.ApplicationId == applicationId)
                    return application;
            }

            throw new ApplicationNotRegisteredException(applicationId);
        }

        #endregion

        #region Properties

        public string ApplicationId
        {
            get { return mApplicationId; }
        }

        public UXSettingsDescriptor UXSettings
        {
            get { return mUXSettings; }
        }

        public ReporterSettingsDescriptor ReporterSettings
        {
            get { return mReporterSettings; }
        }

        public bool SharedDownloadsFeatureEnabled
        {
            get { return mSharedDownloadsFeatureEnabled; }
        }

        public int InactiveIfNotUsedDays
        {
            get { return mInactiveIfNotUsedDays; }
        }

        public InternetConnectionMethod InternetConnectionMethod
        {
            get { return mInternetConnectionMethod; }
        }

        public Collection<ComponentDescriptor> Components
        {
            get { return mComponents; }
        }

        public void SetUXSettings(UXSettingsDescriptor settings)
        {
            mUXSettings = settings;
        }

        public void SetSharedDownloadsFeatureEnabled(bool enabled)
        {
            mSharedDownloadsFeatureEnabled = enabled;
        }

        public void SetInactiveIfNotUsedDays(int days)
        {
            mInactiveIfNotUsedDays = days;
        }

        public void SetInternetConnectionMethod(InternetConnectionMethod method)
        {
            mInternetConnectionMethod = method;
        }

        public void SetComponents(Collection<ComponentDescriptor> components)
        {
            ParamValidator.CheckIsNotNull(components, "components");
            mComponents = components;
        }

        #endregion
    }
}
