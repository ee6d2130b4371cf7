using System;
using Intuit.Jalrato.Esd.Client.Common.Utilities;
using Intuit.Jalrato.Esd.Core.Specific.Installation;
using Intuit.Jalrato.Esd.WinClient.Api.Content;
using Intuit.Jalrato.Esd.WinClient.Api.Internal.DataAccess;

namespace Intuit.Jalrato.Esd.WinClient.Api.Configuration
{
    /// <summary>
    /// A snapshot of a registered application's settings, read from its store when created.
    /// </summary>
    internal class ApplicationSettings
    {
        /// <summary>
        /// Gives the message server where the store holds none.
        /// </summary>
        internal const string MESSAGE_SERVER_VARIABLE = "ESD_MESSAGE_SERVER";

        internal ApplicationSettings(string applicationId)
        {
            ParamValidator.CheckIsNotNullOrEmptyString(applicationId, "applicationId");

            DeliveryTargetDataAccessor dataAccessor = new DeliveryTargetDataAccessor(
                ApplicationDescriptor.GetExistingPersistentStoreDirectory(applicationId));

            IsSetupRequired = !dataAccessor.IsAutomaticUpdateSettingSet(applicationId);
            InstallLoggingMode = dataAccessor.GetInstallLoggingMode(applicationId);
            SharedDownloadsClient = dataAccessor.GetSharedDownloadsClient(applicationId);
            MessageServer = dataAccessor.GetMessageServer(applicationId) ?? Environment.GetEnvironmentVariable(MESSAGE_SERVER_VARIABLE);
            IsMetricsSender = dataAccessor.GetMetricsServer(applicationId) != null && dataAccessor.GetPermitDiagnosticDataUpload(applicationId);
        }

        /// <summary>
        /// True while no automatic update setting is stored.
        /// </summary>
        internal bool IsSetupRequired { get; private set; }

        internal bool IsMetricsSender { get; private set; }

        internal InstallLoggingMode InstallLoggingMode { get; private set; }

        internal bool SharedDownloadsClient { get; private set; }

        /// <summary>
        /// The absolute URI of the message server.
        /// </summary>
        internal string MessageServer { get; private set; }
    }
}
