using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Xml.Serialization;
using Intuit.Jalrato.Esd.Core;
using Intuit.Jalrato.Esd.Core.Portable;
using Intuit.Jalrato.Esd.Client.Common.Utilities;
using Intuit.Jalrato.Esd.WinClient.Api.Internal.Logging;
using Intuit.Jalrato.Esd.WinClient.Api.Exceptions;
using Intuit.Jalrato.Esd.WinClient.Api.Configuration;
using Intuit.Jalrato.Esd.WinClient.Api.Updates.Advanced;

namespace Intuit.Jalrato.Esd.WinClient.Api.Updates
{
	/// <summary>
	/// Supports updating applications.
	/// </summary>
	public class UpdateManagerUX
	{
		// static
		private static ApiLogger mLog = ApiLogger.GetInstance(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

		/// <summary>
		/// Runs once per process, before the first use of the type, so the trust-list change
		/// happens before any dialog can reach the update service.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		static UpdateManagerUX()
		{
			// Check if  Internet Explorer "Enhanced Security Configuration" is enabled for Admins
			InternetSecurityManager internetSecurityManager = new InternetSecurityManager();
			// Nothing is added to the trusted list unless Enhanced Security Configuration is on.
			if (!internetSecurityManager.IsInternetExplorerEnhancedSecurityEnabled())
				return;

			// Add this executable to the Internet Explorer Trusted Zone
			List<string> executables = new List<String>();
			// The host process name is used rather than a fixed name, so whichever application
			// loads this library is the one added.
			executables.Add(Process.GetCurrentProcess().ProcessName + ".exe");
			executables.Add("IntuitUpdater.exe");
			internetSecurityManager.AddExecutablesToInternetExplorerTrustedList(executables.ToArray());
		}

		// instance
		private UpdateManagerModel mModel = null;
		private ApplicationSettings mSettings = null;
		private string mApplicationId = null;
		private StringCollection mComponentIds = null;
		private bool mExcludeApplication = false;

		/// <summary>
		/// Initializes new instance of the <see cref="UpdateManagerUX"/> class.
		/// </summary>
		/// <param name="applicationId">
		/// The unique identifier of the application.
		/// </param>
		public UpdateManagerUX(string applicationId)
		{
			try
			{
				mLog.Method(System.Reflection.MethodBase.GetCurrentMethod(), applicationId);

				// Validate Parameters
				ParamValidator.CheckIsNotNullOrEmptyString(applicationId, "applicationId");

				// Initialise
				this.mApplicationId = applicationId;
			}
			catch (Exception ex)
			{
				mLog.Error(ex);

				// Library exceptions pass through unchanged; anything else is wrapped in
				// GeneralException with the original as inner exception, so callers only ever see
				// BaseException types. Every public member below repeats this rule.
				if (!(ex is BaseException))
					throw new GeneralException(ex.Message, ex);
				else
					throw;
			}
		}

		/// <summary>
		/// Initializes new instance of the <see cref="UpdateManagerUX"/> class.
		/// </summary>
		/// <param name="applicationId">
		/// The unique identifier of the application.
		/// </param>
		/// <param name="componentIds">
		/// The set of unique identifiers for the components that are associated with the
		/// <paramref name="applicationId"/>.
		/// </param>
		/// <param name="excludeApplication">
		/// Indicates whether the application should be excluded from update processing.
		/// </param>
		public UpdateManagerUX(string applicationId, StringCollection componentIds, bool excludeApplication)
		{
			try
			{
				mLog.Method(System.Reflection.MethodBase.GetCurrentMethod(), applicationId,componentIds, excludeApplication);

				// Validate Parameters
				ParamValidator.CheckIsNotNullOrEmptyString(applicationId, "applicationId");

				// Initialise
				this.mApplicationId = applicationId;
				// A null componentIds stays null rather than becoming an empty collection, and
				// ComponentIds then returns null. Non-null input is copied, so later changes by
				// the caller do not reach this object.
				if (componentIds != null)
				{
					mComponentIds = new StringCollection();
					foreach (string componentId in componentIds)
						mComponentIds.Add(componentId);
				}
				this.mExcludeApplication = excludeApplication;
			}
			catch (Exception ex)
			{
				mLog.Error(ex);

				if (!(ex is BaseException))
					throw new GeneralException(ex.Message, ex);
				else
					throw;
			}
		}

		/// <summary>
		/// Gets the <see cref="UpdateManagerModel"/> instance associated with the <see cref="UpdateManagerUX"/> object.
		/// </summary>
		private UpdateManagerModel Model
		{
			// The model is built on first use and then reused. Because it captures the ids and the
			// exclusion flag at that moment, they must not change afterwards.
			get
			{
				if (mModel == null)
				{
					mModel = new UpdateManagerModel(mApplicationId, mComponentIds, mExcludeApplication);
				}

				return mModel;
			}
		}

		private ApplicationSettings Settings
		{
			get
			{
				// Settings are loaded once per instance, so a later configuration change is not
				// seen by the same UpdateManagerUX.
				if (mSettings == null)
					mSettings = ConfigurationManager.GetSettings(mApplicationId);

				return mSettings;
			}
		}

		/// <summary>
		/// Gets the unique identifier of the application.
		/// </summary>
		public string ApplicationId
		{
			get
			{
				try
				{
					return mApplicationId;
				}
				catch (Exception ex)
				{
					mLog.Error(ex);

					if (!(ex is BaseException))
						throw new GeneralException(ex.Message, ex);
					else
						throw;
				}
			}
		}

		/// <summary>
		/// Returns a fresh read-only copy on every call so callers cannot change the stored ids.
		/// Returns null when no component ids were given.
		/// </summary>
		public ReadOnlyCollection<string> ComponentIds
		{
			get
			{
				try
				{
					mLog.Method(System.Reflection.MethodBase.GetCurrentMethod());

					ReadOnlyCollection<string> readOnlyCollection = null;
					if (this.mComponentIds != null)
					{
						Collection<string> collection = new Collection<string>();
						foreach (string componentId in this.mComponentIds)
							collection.Add(componentId);
						readOnlyCollection = new ReadOnlyCollection<string>(collection);
					}

					return readOnlyCollection;
				}
				catch (Exception ex)
				{
					mLog.Error(ex);

					if (!(ex is BaseException))
						throw new GeneralException(ex.Message, ex);
					else
						throw;
				}
			}
		}

		public bool ExcludeApplication
		{
			get
			{
				mLog.Method(System.Reflection.MethodBase.GetCurrentMethod());

				return this.mExcludeApplication;
			}
		}

		/// <summary>
		/// Creates an instance of the <see cref="AskUserCheckForUpdatesDialog"/> class.
		/// </summary>
		/// <returns>
		///  An instance of the <see cref="AskUserCheckForUpdatesDialog"/> class.
		/// </returns>
		public AskUserCheckForUpdatesDialog CreateAskUserCheckForUpdatesDialog()
		{
			try
			{
				mLog.Method(System.Reflection.MethodBase.GetCurrentMethod());

				return AskUserCheckForUpdatesDialog.CreateInstance(mApplicationId);
			}
			catch (Exception ex)
			{
				mLog.Error(ex);

				if (!(ex is BaseException))
					throw new GeneralException(ex.Message, ex);
				else
					throw;
			}
		}

		/// <summary>
		/// Creates an instance of the <see cref="RemindUserCheckForUpdatesDialog"/> class.
		/// </summary>
		/// <returns>
		///  An instance of the <see cref="RemindUserCheckForUpdatesDialog"/> class.
		/// </returns>
		public RemindUserCheckForUpdatesDialog CreateRemindUserCheckForUpdatesDialog()
		{
			try
			{
				mLog.Method(System.Reflection.MethodBase.GetCurrentMethod());

				return RemindUserCheckForUpdatesDialog.CreateInstance(mApplicationId);
			}
			catch (Exception ex)
			{
				mLog.Error(ex);

				if (!(ex is BaseException))
					throw new GeneralException(ex.Message, ex);
				else
					throw;
			}
		}

		/// <summary>
		/// Creates an instance of the <see cref="ViewUpdateHistoryDialog"/> class.
		/// </summary>
		/// <returns>
		///  An instance of the <see cref="ViewUpdateHistoryDialog"/> class.
		/// </returns>
		public ViewUpdateHistoryDialog CreateViewUpdateHistoryDialog()
		{
			try
			{
				mLog.Method(System.Reflection.MethodBase.GetCurrentMethod());

				return ViewUpdateHistoryDialog.CreateInstance(mApplicationId);
			}
			catch (Exception ex)
			{
				mLog.Error(ex);

				if (!(ex is BaseException))
					throw new GeneralException(ex.Message, ex);
				else
					throw;
			}
		}

		/// <summary>
		/// Indicates whether the update service requires any setup information to be collected from the user.
		/// </summary>
		public bool IsSetupRequired
		{
			get
			{
				try
				{
					mLog.Method(System.Reflection.MethodBase.GetCurrentMethod());

					// The value is logged before it is returned so that setup decisions can be
					// traced in the log.
					bool result = Settings.IsSetupRequired;
					mLog.Debug(String.Format("IsSetupRequired = {0}", result));

					return result;
				}
				catch (Exception ex)
				{
					mLog.Error(ex);

					if (!(ex is BaseException))
						throw new GeneralException(ex.Message, ex);
					else
						throw;
				}
			}
		}

		/// <summary>
		/// Creates an instance of the <see cref="SetupDialog"/> class.
		/// </summary>
		/// <returns>
		///  An instance of the <see cref="SetupDialog"/> class.
		/// </returns>
		public SetupDialog CreateSetupDialog()
		{
			try
			{
				mLog.Method(System.Reflection.MethodBase.GetCurrentMethod());

				return SetupDialog.CreateInstance(mApplicationId);
			}
			catch (Exception ex)
			{
				mLog.Error(ex);

				if (!(ex is BaseException))
					throw new GeneralException(ex.Message, ex);
				else
					throw;
			}
		}

		/// <summary>
		/// Indicates if startup updates are available (<c>true</c> if yes, otherwise <c>false</c>).
		/// </summary>
		public bool AreStartupUpdatesAvailable
		{
			get
			{
				try
				{
					mLog.Method(System.Reflection.MethodBase.GetCurrentMethod());

					return this.Model.AreStartupUpdatesAvailable;
				}
				catch (Exception ex)
				{
					mLog.Error(ex);

					if (!(ex is BaseException))
						throw new GeneralException(ex.Message, ex);
					else
						throw;
				}
			}
		}

		/// <summary>
		/// Creates the update dialog, passing on the component ids and the exclusion flag, unlike
		/// the other dialogs, which take only the application id.
		/// </summary>
		public UpdateDialog CreateUpdateDialog()
		{
			try
			{
				mLog.Method(System.Reflection.MethodBase.GetCurrentMethod());

				return UpdateDialog.CreateInstance(mApplicationId, mComponentIds, mExcludeApplication);
			}
			catch (Exception ex)
			{
				mLog.Error(ex);

				if (!(ex is BaseException))
					throw new GeneralException(ex.Message, ex);
				else
					throw;
			}
		}

		/// <summary>
		/// Indicates if recent updates activities are available (<c>true</c> if yes, otherwise <c>false</c>).
		/// </summary>
		public bool AreRecentUpdateActivitiesAvailable
		{
			get
			{
				try
				{
					mLog.Method(System.Reflection.MethodBase.GetCurrentMethod());

					return this.Model.AreRecentUpdateActivitiesAvailable;
				}
				catch (Exception ex)
				{
					mLog.Error(ex);

					if (!(ex is BaseException))
						throw new GeneralException(ex.Message, ex);
					else
						throw;
				}
			}
		}

		public RecentUpdateActivitiesDialog CreateRecentUpdateActivitiesDialog()
		{
			try
			{
				mLog.Method(System.Reflection.MethodBase.GetCurrentMethod());

				return RecentUpdateActivitiesDialog.CreateInstance(mApplicationId);
			}
			catch (Exception ex)
			{
				mLog.Error(ex);

				if (!(ex is BaseException))
					throw new GeneralException(ex.Message, ex);
				else
					throw;
			}
		}
	}
}
