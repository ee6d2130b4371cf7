/*
 * Wraps one application's update store and servers in a model that a Windows Forms front end can
 * drive. The constructors fix the application and component filter, and every query and operation
 * gets its delivery targets from that choice through GetAssociatedDeliveryTargets. Checking,
 * downloading and installing each run a worker through a delegate's BeginInvoke, guarded by one
 * shared busy flag, and report progress and completion through an AsyncOperation. CancelAsync,
 * PauseInstallAsync and ResumeInstallAsync reach the running package or installer through a shared
 * manual-reset event plus a swappable callback. Help pages are unpacked from an embedded zip and
 * templated from application settings.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Net;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using ICSharpCode.SharpZipLib.Zip;
using Intuit.Jalrato.Esd.Client.BusinessLogic.Specific;
using Intuit.Jalrato.Esd.Client.BusinessLogic.Specific.SharedDownloads;
using Intuit.Jalrato.Esd.Client.Common.Utilities;
using Intuit.Jalrato.Esd.Client.DataAccess.Portable;
using Intuit.Jalrato.Esd.Core.Portable.Definitions;
using Intuit.Jalrato.Esd.Core.Specific.Installation;
using Intuit.Jalrato.Esd.Core.Specific.Net;
using Intuit.Jalrato.Esd.Core.Specific.Utilities;
using Intuit.Jalrato.Esd.WinClient.Api.Configuration;
using Intuit.Jalrato.Esd.WinClient.Api.Content;
using Intuit.Jalrato.Esd.WinClient.Api.Exceptions;
using Intuit.Jalrato.Esd.WinClient.Api.Internal;
using Intuit.Jalrato.Esd.WinClient.Api.Internal.Content;
using Intuit.Jalrato.Esd.WinClient.Api.Internal.DataAccess;
using Intuit.Jalrato.Esd.WinClient.Api.Internal.DataConversion;
using Intuit.Jalrato.Esd.WinClient.Api.Internal.Logging;

namespace Intuit.Jalrato.Esd.WinClient.Api.Updates.Advanced
{



	/// <summary>
	/// Provides advanced functionality for checking for, downloading, and installing updates and
	/// retrieving update information such as update history and currently installed updates.
	/// </summary>
	/// <remarks>
	/// This is the model component of an object class that follows a Model-View-Controller (MVC)
	/// software design pattern.  MVC separates user experience logic (controller and view) from
	/// functional logic (the model).
	/// 
	/// This object class provides the update functionality that a Windows Forms front-end can use
	/// to provide the user with advanced update capabilities.  It does not actually provide a
	/// user interface.
	/// </remarks>
	public sealed class UpdateManagerModel
	{
		#region Construct/Dispose

		/// <summary>
		/// Constructs an instance of this class for discovery and management of
		/// updates for an application and all its associated components.
		/// </summary>
		/// <param name="applicationId">The ID of the application.</param>
		/// <exception cref="ArgumentNullException">appId is <c>null</c>.</exception>
		/// <exception cref="ArgumentException">appId is empty.</exception>
		/// <exception cref="ApplicationNotRegisteredException">The specified application is not registered.</exception>
		public UpdateManagerModel( string applicationId )
		{
			// Builds a model for the application and all of its enabled components: mComponentIds
			// stays null, which GetAssociatedDeliveryTargets reads as every component, and
			// mExcludeApplication stays false, so the application itself is a target too. Any
			// exception that is not already a BaseException, including those raised by validation,
			// is rethrown as a GeneralException carrying the original as its inner exception, the
			// same wrapping every public member below uses.
			try
			{
				mLog.Method( MethodInfo.GetCurrentMethod(), applicationId );

				// The registration lookup needs a usable ID, so validation runs first; an
				// unregistered application stops construction before any field is assigned.
				ParamValidator.CheckIsNotNullOrEmptyString( applicationId, "applicationId" );

				if ( false == ApplicationDescriptor.IsRegistered( applicationId ) )
					throw new ApplicationNotRegisteredException( applicationId );

				mApplicationId = applicationId;
			}
			catch ( Exception ex )
			{
				mLog.Error( ex );

				if ( false == ( ex is BaseException ) )
					throw new GeneralException( ex.Message, ex );

				throw;
			}
		}


		/// <summary>
		/// Constructs an instance of this class for discovery and management of
		/// all updates associated with the specified application and component.
		/// </summary>
		/// <param name="applicationId">The ID of the application.</param>
		/// <param name="componentId">The ID of the component.</param>
		/// <exception cref="ArgumentNullException">appId is <c>null</c> -or- componentId is <c>null</c>.</exception>
		/// <exception cref="ArgumentException">appId is empty -or- componentId is empty.</exception>
		/// <exception cref="ApplicationNotRegisteredException">The specified application is not registered.</exception>
		/// <exception cref="ComponentNotRegisteredException">The specified component is not registered.</exception>
		public UpdateManagerModel( string applicationId, string componentId )
		{
			// Targets a single component and not the application: the one-item list plus
			// mExcludeApplication set to true makes GetAssociatedDeliveryTargets return only that
			// component. If the component is later disabled, the target array is empty and the
			// queries below return empty results instead of failing.
			try
			{
				mLog.Method( MethodInfo.GetCurrentMethod(), applicationId, componentId );

				ParamValidator.CheckIsNotNullOrEmptyString( applicationId, "applicationId" );
				ParamValidator.CheckIsNotNullOrEmptyString( componentId, "componentId" );

				if ( false == ApplicationDescriptor.IsRegistered( applicationId ) )
					throw new ApplicationNotRegisteredException( applicationId );

				// Registration is checked under this application's ID, so a component ID
				// registered only under another application is rejected here.
				if ( false == ComponentDescriptor.IsRegistered( applicationId, componentId ) )
					throw new ComponentNotRegisteredException( applicationId, componentId );

				mApplicationId = applicationId;
				mComponentIds = new StringCollection();
				mComponentIds.Add( componentId );
				mExcludeApplication = true;
			}
			catch ( Exception ex )
			{
				mLog.Error( ex );

				if ( false == ( ex is BaseException ) )
					throw new GeneralException( ex.Message, ex );

				throw;
			}
		}


		/// <summary>
		/// Constructs an instance of this class for discovery and management of
		/// updates for the specified application and its specified components.
		/// </summary>
		/// <param name="applicationId">The ID of the application.</param>
		/// <param name="componentIds">The IDs of the specific components or <c>null</c> if
		/// updates are requested for the entire application and all its components.</param>
		/// <exception cref="ArgumentNullException">appId is <c>null</c>.</exception>
		/// <exception cref="ArgumentException">appId is empty.</exception>
		/// <exception cref="ApplicationNotRegisteredException">The specified application is not registered.</exception>
		/// <exception cref="ComponentNotRegisteredException">A specified component is not registered.</exception>
		public UpdateManagerModel( string applicationId, StringCollection componentIds )
		{
			try
			{
				mLog.Method( MethodInfo.GetCurrentMethod(), applicationId, componentIds );

				ParamValidator.CheckIsNotNullOrEmptyString( applicationId, "applicationId" );

				if ( false == ApplicationDescriptor.IsRegistered( applicationId ) )
					throw new ApplicationNotRegisteredException( applicationId );

				mApplicationId = applicationId;

				// A null componentIds leaves mComponentIds null, meaning every component. A
				// non-null but empty collection produces an empty, non-null list that matches no
				// component, so only the application is targeted. Duplicate IDs are kept; the
				// filter only calls Contains, so they change nothing.
				if ( componentIds != null )
				{
					mComponentIds = new StringCollection();
					// Each ID is validated and registration-checked before it is copied into a new
					// list, so one bad entry aborts construction, and later changes to the
					// caller's collection do not affect this model.
					foreach ( string componentId in componentIds )
					{
						ParamValidator.CheckIsNotNullOrEmptyString( componentId, "componentId" );
						if ( false == ComponentDescriptor.IsRegistered( applicationId, componentId ) )
							throw new ComponentNotRegisteredException( applicationId, componentId );
						mComponentIds.Add( componentId );
					}
				}
			}
			catch ( Exception ex )
			{
				mLog.Error( ex );

				if ( false == ( ex is BaseException ) )
					throw new GeneralException( ex.Message, ex );

				throw;
			}
		}


		/// <summary>
		/// Constructs an instance of this class for discovery and management of
		/// updates for the specified application and its specified components.
		/// </summary>
		/// <param name="applicationId">The ID of the application.</param>
		/// <param name="componentIds">The IDs of the specific components or <c>null</c> if
		/// updates are requested for the entire application and all its components.</param>
		/// <param name="excludeApplication">True to exclude updates for the 
		/// application or false to all include updates for the application.</param>
		/// <exception cref="ArgumentNullException">applicationId is <c>null</c>.</exception>
		/// <exception cref="ArgumentException">applicationId is empty.</exception>
		/// <exception cref="ApplicationNotRegisteredException">The specified application is not registered.</exception>
		/// <exception cref="ComponentNotRegisteredException">A specified component is not registered.</exception>
		public UpdateManagerModel( string applicationId, StringCollection componentIds, bool excludeApplication )
		{
			try
			{
				mLog.Method( MethodInfo.GetCurrentMethod(), applicationId, componentIds, excludeApplication );

				ParamValidator.CheckIsNotNullOrEmptyString( applicationId, "applicationId" );

				if ( false == ApplicationDescriptor.IsRegistered( applicationId ) )
					throw new ApplicationNotRegisteredException( applicationId );

				mApplicationId = applicationId;

				if ( componentIds != null )
				{
					// Excluding the application while listing no components would leave no targets
					// at all, so that pair is rejected with an ArgumentException, which the catch
					// below wraps. A null list with excludeApplication set to true is accepted and
					// targets every enabled component without the application.
					if ( 0 == componentIds.Count )
					{
						if ( excludeApplication )
							throw new ArgumentException( "Cannot exclude the application when no components are specified.", "excludeApplication" );
					}
					mComponentIds = new StringCollection();
					foreach ( string componentId in componentIds )
					{
						ParamValidator.CheckIsNotNullOrEmptyString( componentId, "componentId" );
						if ( false == ComponentDescriptor.IsRegistered( applicationId, componentId ) )
							throw new ComponentNotRegisteredException( applicationId, componentId );
						mComponentIds.Add( componentId );
					}
				}

				mExcludeApplication = excludeApplication;
			}
			catch ( Exception ex )
			{
				mLog.Error( ex );

				if ( false == ( ex is BaseException ) )
					throw new GeneralException( ex.Message, ex );

				throw;
			}
		}

		#endregion


		#region Instance properties

		/// <summary>
		/// Gets or sets the object used to create instances of the HttpClientBase class.
		/// </summary>
		/// <value>
		/// An object that inherits IHttpClientFactory.
		/// </value>
		/// <remarks>
		/// This property uses dependency injection to enable unit tests for classes that create
		/// instances of the HttpClientBase class.  Typically, client code will not use this property.
		/// </remarks>
		internal IHttpClientFactory HttpClientFactory { get; set; }


		/// <summary>
		/// Gets an instance of an HttpClientBase class.
		/// </summary>
		/// <remarks>
		/// This method automatically uses the dependency injection pattern to determine
		/// whether or not unit test code has replaced the default factory. If so, the
		/// replacement factory is used to create the object instance.
		/// </remarks>
		/// <returns>
		/// An instance of the HttpClientBase class.
		/// </returns>
		private HttpClientBase GetHttpClient()
		{
			// The default factory is created lazily only when none was injected, so a factory
			// assigned before the first network call is the one used; every call still asks the
			// factory for a new client.
			if ( HttpClientFactory == null )
				HttpClientFactory = new HttpClientFactory();

			return HttpClientFactory.CreateHttpClient(NetworkUtilities.GetIntuitUpdaterUserAgentText());
		}

		/// <summary>
		/// Gets the ID of the application.
		/// </summary>
		/// <value>
		/// An application ID.
		/// </value>
		public string ApplicationId
		{
			get
			{
				mLog.Method( MethodInfo.GetCurrentMethod() );

				return mApplicationId;
			}
		}


		/// <summary>
		/// Gets the IDs of the components that updates are checked for.
		/// </summary>
		/// <value>
		/// <para>A string collection containing a component ID for each component that
		/// updates are checked for; or</para>
		/// <para><c>null</c> if:</para>
		/// <list type="bullet">
		/// <item>
		/// <description>Updates are checked for all components; or</description>
		/// </item>
		/// <item>
		/// <description>Updates are checked for a single component but not the application;
		/// in which case, use the <see cref="ComponentId"/> property instead.</description>
		/// </item>
		/// </list>
		/// </value>
		public ReadOnlyCollection<string> ComponentIds
		{
			get
			{
				try
				{
					mLog.Method( MethodInfo.GetCurrentMethod() );

					ReadOnlyCollection<string> componentIds;
					// Each call returns a fresh read-only copy, so callers cannot change the
					// filter through it; null means no component filter is in effect. With the
					// single-component constructor this holds that one ID.
					if ( mComponentIds != null )
					{
						Collection<string> list = new Collection<string>();
						foreach ( string id in mComponentIds )
							list.Add( id );
						componentIds = new ReadOnlyCollection<string>( list );
					}
					else
					{
						componentIds = null;
					}

					return componentIds;
				}
				catch ( Exception ex )
				{
					mLog.Error( ex );

					if ( false == ( ex is BaseException ) )
						throw new GeneralException( ex.Message, ex );

					throw;
				}
			}
		}


		/// <summary>
		/// Gets whether or not updates are checked for the application ID.
		/// </summary>
		/// <value>
		/// <para><c>true</c> if updates are not checked for the application ID; or</para>
		/// <para><c>false</c> if the application ID is included when checking for updates.
		/// Note that setting this property to false does not necessarily guarantee that
		/// updates are checked for the application ID.  If no components are specified
		/// for which updates are to be checked and this property is set to false, updates
		/// can only be discovered for the application ID.  However, if one or more
		/// components are specified or the UpdateManager was constructed for all
		/// components, updates for the application ID&#8212;which qualify component
		/// updates&#8212;may <em>not</em> be discovered even if this property is false.</para>
		/// </value>
		public bool ExcludeApplication
		{
			get
			{
				mLog.Method( MethodInfo.GetCurrentMethod() );

				return mExcludeApplication;
			}
		}


		/// <summary>
		/// Gets whether or not updates are available for download or installed.
		/// </summary>
		/// <param name="downloadRequired">Returns true if not all of the updates are downloaded.</param>
		/// <value>
		/// Returns whether or not updates are available.
		/// </value>
		/// <remarks>
		/// The <see cref="GetAvailableUpdates"/> method provides additional information 
		/// about update availability.
		/// </remarks>
		public bool AreUpdatesAvailable( out bool downloadRequired )
		{
			try
			{
				mLog.Method( MethodInfo.GetCurrentMethod() );

				// Works from the packages already in the application's persistent store, after
				// EULA filtering; the out value is true only when at least one available package
				// has not reached DownloadCompleted, and false when nothing is available.
				bool updatesAreAvailable = DetermineIfUpdatesAreAvailable( out downloadRequired );

				mLog.Debug( "AreUpdatesAvailable = " + updatesAreAvailable );
				mLog.Debug( "DownloadRequired = " + downloadRequired );

				return updatesAreAvailable;
			}
			catch ( Exception ex )
			{
				mLog.Error( ex );

				if ( false == ( ex is BaseException ) )
					throw new GeneralException( ex.Message, ex );

				throw;
			}
		}


		/// <summary>
		/// Gets the collection of updates that are available, but not installed due to criticality, 
		/// not EndUserAccepted, minimum package version, and other reasons.
		/// </summary>
		/// <value>
		/// A collection of UpdatePackage objects.  The collection may be empty but never <c>null</c>.
		/// </value>
		/// <remarks>
		/// Changes made to the collection are not reflected in the persistence object, and conversely,
		/// changes made to the persistence object are not reflected in the collection.  If
		/// changes are made to the persistence object, the collection may be refreshed by
		/// calling GetAvailableUpdates() again.
		/// <para>The update availability is proper when the DownloadPhase of the package is DownloadCompleted.</para>
		/// <para>If the update availability is not proper and there is only one update package,
		/// this is due to there being a single package which is not present on the client machine and its download is pending.</para>
		/// <para>If there are multiple update packages, this means one of the following: either a mandatory update package is not present
		/// or there are one or more lower packages that are not present on the client machine.</para> 
		/// </remarks>
		public Collection<UpdatePackage> GetAvailableUpdates()
		{
			try
			{
				mLog.Method( MethodInfo.GetCurrentMethod() );

				// Passing true hides packages that require a EULA whose text is not loaded, so
				// this list can be shorter than the one pre-installation downloads work from.
				Collection<UpdatePackage> list = DoGetAvailableUpdates( true );

				mLog.Debug( "Returning " + list.Count + " available updates" );

				return list;
			}
			catch ( Exception ex )
			{
				mLog.Error( ex );

				if ( false == ( ex is BaseException ) )
					throw new GeneralException( ex.Message, ex );

				throw;
			}
		}


		/// <summary>
		/// Gets whether or not startup updates are available.
		/// </summary>
		/// <value>
		/// <para><c>true</c> if startup updates are available; or</para>
		/// <para><c>false</c> if startup updates are not available or the Use Engage settings
		/// dictate that updates should not be automatically checked for.</para>
		/// </value>
		/// <remarks>
		/// <see cref="GetAvailableStartupUpdates"/> method provides additional
		/// information about startup update availability.
		/// </remarks>
		public bool AreStartupUpdatesAvailable
		{
			get
			{
				try
				{
					mLog.Method( MethodInfo.GetCurrentMethod() );

					// Builds the whole startup list only to count it, so reading this property
					// costs as much as GetAvailableStartupUpdates; an automatic-update setting of
					// Unknown or AskUserToCheck makes it false without reading any package.
					bool updatesAreAvailable = DoGetAvailableStartupUpdates( true ).Count > 0;

					mLog.Debug( "AreStartupUpdatesAvailable = " + updatesAreAvailable );

					return updatesAreAvailable;
				}
				catch ( Exception ex )
				{
					mLog.Error( ex );

					if ( false == ( ex is BaseException ) )
						throw new GeneralException( ex.Message, ex );

					throw;
				}
			}
		}


		/// <summary>
		/// Gets the collection of startup updates that are available.
		/// </summary>
		/// <value>
		/// A collection of <see cref="UpdatePackage"/> objects.  The collection may be empty
		/// but never <c>null</c>.
		/// </value>
		/// <remarks>
		/// Changes made to the collection are not reflected in the persistence object, and conversely,
		/// changes made to the persistence object are not reflected in the collection.  If
		/// changes are made to the persistence object, the collection may be refreshed by
		/// calling GetAvailableStartupUpdates() again.
		/// <para>The update availability is proper when the DownloadPhase of the package is DownloadCompleted.</para>
		/// <para>If the DownloadPhase of the package is not completed and there is only one update package,
		/// this is due to there being a single package which is not present on the client machine and its download is pending.</para>
		/// <para>If there are multiple update packages, this means one of the following: either a mandatory update package is not present
		/// or there are one or more lower packages that are not present on the client machine.</para>
		/// </remarks>
		public Collection<UpdatePackage> GetAvailableStartupUpdates()
		{
			try
			{
				mLog.Method( MethodInfo.GetCurrentMethod() );

				Collection<UpdatePackage> list = DoGetAvailableStartupUpdates( true );

				mLog.Debug( "Returning " + list.Count + " startup updates" );

				return list;
			}
			catch ( Exception ex )
			{
				mLog.Error( ex );

				if ( false == ( ex is BaseException ) )
					throw new GeneralException( ex.Message, ex );

				throw;
			}
		}


        /// <summary>
        /// Resolves a help topic to a local file URI, first refreshing the unpacked help when its
        /// version stamp does not match this assembly. The topic maps to
        /// Help\Files\&lt;topicId&gt;.htm under the application's persistent store directory; for
        /// example topicId Setup becomes ...\Help\Files\Setup.htm. A missing file is logged and
        /// yields null rather than an exception, so callers must handle a null result.
        /// </summary>
        public Uri GetHelpTopic(string topicId)
        {
            try
            {
                mLog.Method(MethodInfo.GetCurrentMethod(), topicId);

                ParamValidator.CheckIsNotNullOrEmptyString(topicId, "topicId");

                string dataDirectory;
                dataDirectory = ApplicationDescriptor.GetExistingPersistentStoreDirectory(mApplicationId);
                string helpDirectory;
                helpDirectory = Path.Combine(dataDirectory, HELP_DIRECTORY_NAME);
                // Regeneration happens on demand, so the first topic request after the assembly
                // version changes pays for re-extracting the whole archive.
                if (false == IsHelpCurrent(helpDirectory))
                    WriteCurrentHelpToDisk(helpDirectory);
                string helpTopicFile;
                helpTopicFile = Path.Combine(helpDirectory, "Files\\" + topicId + ".htm");
                if (File.Exists(helpTopicFile))
                {
                    return new Uri(helpTopicFile);
                }
                else
                {
                    mLog.Debug(string.Format(CultureInfo.InvariantCulture,
                        "Help topic not found: topicId '{0}', helpTopicFile '{1}'",
                        topicId, helpTopicFile));
                    return null;
                }
            }
            catch (Exception ex)
            {
                mLog.Error(ex);

                if (false == (ex is BaseException))
                    throw new GeneralException(ex.Message, ex);

                throw;
            }
        }

        /// <summary>
        /// Treats the unpacked help as current only when the directory and the version file both
        /// exist and the file's text equals this assembly's version string exactly; any extra
        /// whitespace or newline in the file counts as a mismatch and triggers re-extraction.
        /// </summary>
        private bool IsHelpCurrent(string helpDirectory)
        {
            if (false == Directory.Exists(helpDirectory))
                return false;

            string versionFile;
            versionFile = Path.Combine(helpDirectory, HELP_VERSION_FILE_NAME);
            if (false == File.Exists(versionFile))
                return false;

            string helpVersion;
            helpVersion = File.ReadAllText(versionFile);
            if (false == helpVersion.Equals(CurrentHelpVersion))
                return false;

            return true;
        }

        /// <summary>
        /// Version string of the assembly that contains this code, so any build with a new assembly
        /// version invalidates help extracted by an earlier one.
        /// </summary>
        private static string CurrentHelpVersion
        {
            get
            {
                return Assembly.GetExecutingAssembly().GetName().Version.ToString();
            }
        }

        /// <summary>
        /// Deleting the version file before extraction and writing it only after ExtractHelpFiles
        /// returns means an interrupted or failed extraction leaves no stamp, so IsHelpCurrent
        /// reports false and the next request extracts again. Existing files are overwritten in
        /// place; files no longer present in the archive are left on disk.
        /// </summary>
        private void WriteCurrentHelpToDisk(string helpDirectory)
        {
            if (false == Directory.Exists(helpDirectory))
                ClientDirectoryUtilities.InitializeFileDirectory(helpDirectory);

            string versionFile;
            versionFile = Path.Combine(helpDirectory, HELP_VERSION_FILE_NAME);
            if (File.Exists(versionFile))
                File.Delete(versionFile);

            ExtractHelpFiles(HELP_RESOURCE_NAME, helpDirectory);

            File.WriteAllText(versionFile, CurrentHelpVersion);
        }

        /// <summary>
        /// Unpacks the embedded zip resource into the help directory, templating HTML pages and
        /// copying every other entry byte for byte, with parent folders created as needed. HTML is
        /// decoded with code page 1252, run through ReplaceIfBlocks and then ReplaceVariableTokens,
        /// and re-encoded with the same code page; because that code page maps each byte to one
        /// character, decoding each 2048-byte read separately cannot split a character. A page
        /// whose templating throws is logged and not written, and extraction continues with the
        /// next entry.
        /// </summary>
        private void ExtractHelpFiles(string helpResourceName, string helpDirectory)
        {
            int size;
            int bufferSize = 2048;
            byte[] data = new byte[bufferSize];

            Stream zipResourceStream = null;
            ZipInputStream zipStream = null;
            ZipEntry entry = null;
            try
            {
                zipResourceStream = Assembly.GetExecutingAssembly().GetManifestResourceStream(helpResourceName);
                zipStream = new ZipInputStream(zipResourceStream);

                // When the database holds no display name, the installed product's display name is
                // set on this descriptor, which both the DisplayName block test and the
                // DisplayName token read below.
                ApplicationDescriptor appDescriptor = ApplicationDescriptor.FromDatabase(mApplicationId);
                if (appDescriptor.DisplayName == null)
                {
                    appDescriptor.DisplayName = InstalledProductInfoRetriever.GetInstalledProductDisplayName(mApplicationId);
                }

                // Group 1 captures ifdef or ifndef and group 2 the setting name, with optional
                // whitespace inside the comment; for example <!-- ifndef UpdateWebsiteUri -->
                // yields ifndef and UpdateWebsiteUri.
                Regex helpFileIfRegex = new Regex("<!--\\s*(ifdef|ifndef)\\s+(\\w+)\\s*-->",
                    RegexOptions.Compiled | RegexOptions.Singleline);
                Regex helpFileEndIfRegex = new Regex("<!--\\s*endif\\s*-->",
                    RegexOptions.Compiled | RegexOptions.Singleline);
                // A token is a name between two percent signs that may carry a parenthesised
                // argument list with commas, apostrophes and hyphens, such as
                // %CheckForSolutionOnline(-1)%; spaces are not allowed, so text with a space
                // between two percent signs is left alone.
                Regex helpFileVariableTokenRegex = new Regex("%([\\w\\(\\),'-]+)%", RegexOptions.Compiled);

                Encoding helpFileEncoding = Encoding.GetEncoding(1252); // ANSI

                while ((entry = zipStream.GetNextEntry()) != null)
                {
                    if (entry.IsDirectory)
                        continue;

                    string fullname = Path.Combine(helpDirectory, entry.Name);
                    // Create file directory
                    DirectoryUtilities.CreateDirectoryIfMissing(Path.GetDirectoryName(fullname), true);

                    // The extension test is case-sensitive, so an entry ending in .HTM is copied
                    // without templating.
                    if (fullname.EndsWith(".htm") || fullname.EndsWith(".html"))
                    {
                        StringBuilder helpFileBuilder = new StringBuilder();
                        // The whole entry is read before templating because an if block or token
                        // can straddle a buffer boundary.
                        while ((size = zipStream.Read(data, 0, bufferSize)) > 0)
                        {
                            helpFileBuilder.Append(helpFileEncoding.GetString(data, 0, size));
                        }

                        string helpFileText;
                        try
                        {
                            helpFileText = ReplaceIfBlocks(helpFileBuilder.ToString(),
                                helpFileIfRegex, helpFileEndIfRegex, appDescriptor);
                            helpFileText = ReplaceVariableTokens(helpFileText, helpFileVariableTokenRegex, appDescriptor);
                        }
                        catch (Exception ex)
                        {
                            mLog.Error(string.Format(CultureInfo.InvariantCulture,
                                "Failed to replace tokens in help file '{0}'.", fullname), ex);

                            // Skipping leaves any copy of this page from an earlier extraction in
                            // place; the next GetNextEntry call moves the zip stream past the
                            // unread remainder.
                            continue;
                        }

                        File.WriteAllBytes(fullname, helpFileEncoding.GetBytes(helpFileText));
                    }
                    else
                    {
                        // FileMode.Create truncates an existing file, so re-extraction replaces
                        // stale content instead of appending to it.
                        FileStream fileStream = new FileStream(fullname, FileMode.Create, FileAccess.Write);
                        try
                        {
                            while ((size = zipStream.Read(data, 0, bufferSize)) > 0)
                            {
                                fileStream.Write(data, 0, size);
                            }
                        }
                        finally
                        {
                            if (fileStream != null)
                                fileStream.Dispose();
                        }
                    }
                }
            }
            finally
            {
                // Runs on both the normal end and a failure halfway through the entries, closing
                // the zip wrapper before the resource stream it reads from.
                if (zipStream != null)
                    zipStream.Close();
                if (zipResourceStream != null)
                    zipResourceStream.Close();
            }
        }

        /// <summary>
        /// Expands each ifdef or ifndef block by copying the text before the marker, then either
        /// the block body or nothing, and resuming after the first endif that follows the marker.
        /// Blocks must not nest or overlap: a second marker inside a block lies before the resume
        /// position, the Substring length goes negative and the caller skips the page. A marker
        /// with no later endif stops the scan, and everything from the last resume position, that
        /// marker included, is copied unchanged.
        /// </summary>
        private static string ReplaceIfBlocks(string input, Regex ifRegex, Regex endifRegex,
            ApplicationDescriptor applicationDescriptor)
        {
            int index = 0;
            StringBuilder output = new StringBuilder();
            MatchCollection ifMatches = ifRegex.Matches(input);
            foreach (Match ifMatch in ifMatches)
            {
                // Searching from the end of the marker makes the matching endif the nearest one
                // after it, whatever lies between.
                Match endifMatch = endifRegex.Match(input, ifMatch.Index + ifMatch.Length);
                if (false == endifMatch.Success)
                    break;

                // For input A<!--ifdef X-->B<!--endif-->C this appends A, moves index just past
                // the endif and takes B as the block text; the Append after the loop adds C.
                output.Append(input.Substring(index, ifMatch.Index - index));
                index = endifMatch.Index + endifMatch.Length;

                string ifType = ifMatch.Groups[1].Value;
                string variableName = ifMatch.Groups[2].Value;
                string text = input.Substring(ifMatch.Index + ifMatch.Length,
                    endifMatch.Index - ifMatch.Index - ifMatch.Length);

                // Replace ifdef/ifndef section
                switch (variableName)
                {
                    // The EvaluateIfBlock overload, and so what counts as defined, follows the
                    // compile-time type of the value passed: non-empty text, a non-null Uri, or a
                    // true flag.
                    case "CustomerSupportPhoneNumber":
                        EvaluateIfBlock(ifType, applicationDescriptor.UXSettings.CustomerSupportPhoneNumber, text, output);
                        break;
                    case "UpdatesByMailPhoneNumber":
                        EvaluateIfBlock(ifType, applicationDescriptor.UXSettings.UpdatesByMailPhoneNumber, text, output);
                        break;
                    case "DisplayName":
                        EvaluateIfBlock(ifType, applicationDescriptor.DisplayName, text, output);
                        break;
                    case "PrivacyStatementUri":
                        EvaluateIfBlock(ifType, applicationDescriptor.UXSettings.PrivacyStatementUri, text, output);
                        break;
                    case "CustomerSupportWebsiteUri":
                        EvaluateIfBlock(ifType, applicationDescriptor.UXSettings.CustomerSupportWebsiteUri, text, output);
                        break;
                    case "UpdatesByMailSupported":
                        EvaluateIfBlock(ifType, applicationDescriptor.UXSettings.UpdatesByMailSupported, text, output);
                        break;
                    case "UpdateWebsiteUri":
                        EvaluateIfBlock(ifType, applicationDescriptor.UXSettings.UpdateWebsiteUri, text, output);
                        break;
                    case "AskUserToCheckSupported":
                        EvaluateIfBlock(ifType, applicationDescriptor.UXSettings.IsAutomaticUpdateSettingSupported(
                            AutomaticUpdateSetting.AskUserToCheck), text, output);
                        break;
                    case "AskUserToCheckFrequently":
                        // True only when AskUserToCheck is offered and a maximum interval is set
                        // to 7 or less; for example 7 counts as frequent and 8 as infrequent,
                        // while a null interval makes both this flag and the next false, so
                        // neither ifdef block is shown.
                        bool askUserToCheckFrequently;
                        askUserToCheckFrequently = applicationDescriptor.UXSettings.IsAutomaticUpdateSettingSupported(
                            AutomaticUpdateSetting.AskUserToCheck) && null !=
                            applicationDescriptor.UXSettings.MaxDaysBetweenServerChecks
                            && 7 >= applicationDescriptor.UXSettings.MaxDaysBetweenServerChecks;

                        EvaluateIfBlock(ifType, askUserToCheckFrequently, text, output);

                        break;
                    case "AskUserToCheckInfrequently":
                        bool askUserToCheckInfrequently;
                        askUserToCheckInfrequently = applicationDescriptor.UXSettings.IsAutomaticUpdateSettingSupported(
                            AutomaticUpdateSetting.AskUserToCheck) && null !=
                            applicationDescriptor.UXSettings.MaxDaysBetweenServerChecks &&
                            7 < applicationDescriptor.UXSettings.MaxDaysBetweenServerChecks;

                        EvaluateIfBlock(ifType, askUserToCheckInfrequently, text, output);

                        break;
                    case "AutoCheckSupported":
                        EvaluateIfBlock(ifType, applicationDescriptor.UXSettings.IsAutomaticUpdateSettingSupported(
                            AutomaticUpdateSetting.AutoCheck), text, output);
                        break;
                    case "AutoInstallSupported":
                        EvaluateIfBlock(ifType, applicationDescriptor.UXSettings.IsAutomaticUpdateSettingSupported(
                            AutomaticUpdateSetting.AutoInstall), text, output);
                        break;
                    case "SharedDownloadsFeatureEnabled":
                        EvaluateIfBlock(ifType, applicationDescriptor.SharedDownloadsFeatureEnabled, text, output);
                        break;
                    default:
                        // Unknown names count as undefined: an ifdef block naming one is dropped
                        // and an ifndef block kept.
                        EvaluateIfBlock(ifType, false, text, output);
                        break;
                }
            }
            output.Append(input.Substring(index));
            return output.ToString();
        }

        /// <summary>
        /// Replaces each %name% token with a setting value, copying the text between tokens
        /// unchanged. The name is cut at the first parenthesis, so %CheckForSolutionOnline(-1)%
        /// dispatches on CheckForSolutionOnline while its full text is handed on as the script
        /// call. Unknown names are written back verbatim with their percent signs, and a null text
        /// setting appends nothing. Because this runs after ReplaceIfBlocks, tokens inside removed
        /// blocks are never evaluated; a null value that has ToString called on it throws, and the
        /// caller then skips the whole page.
        /// </summary>
        private static string ReplaceVariableTokens(string input, Regex variableRegex,
            ApplicationDescriptor applicationDescriptor)
        {
            int index = 0;
            StringBuilder output = new StringBuilder();
            MatchCollection variableMatches = variableRegex.Matches(input);
            foreach (Match variableMatch in variableMatches)
            {
                output.Append(input.Substring(index, variableMatch.Index - index));
                index = variableMatch.Index + variableMatch.Length;

                string variableName = variableMatch.Groups[1].Value;

                if (variableName.IndexOf('(') != -1)
                    variableName = variableName.Substring(0, variableName.IndexOf('('));

                // Replace individual variables
                switch (variableName)
                {
                    case "CustomerSupportPhoneNumber":
                        output.Append(applicationDescriptor.UXSettings.CustomerSupportPhoneNumber);
                        break;
                    case "UpdatesByMailPhoneNumber":
                        output.Append(applicationDescriptor.UXSettings.UpdatesByMailPhoneNumber);
                        break;
                    case "DisplayName":
                        output.Append(applicationDescriptor.DisplayName);
                        break;
                    case "PrivacyStatementUri":
                        output.Append(applicationDescriptor.UXSettings.PrivacyStatementUri.ToString());
                        break;
                    case "CustomerSupportWebsiteUri":
                        output.Append(applicationDescriptor.UXSettings.CustomerSupportWebsiteUri.ToString());
                        break;
                    case "UpdateWebsiteUri":
                        output.Append(applicationDescriptor.UXSettings.UpdateWebsiteUri.ToString());
                        break;
                    case "CheckForSolutionOnline":
                        output.Append(GetCheckForSolutionOnlineHtml(variableMatch.Groups[1].Value));
                        break;
                    case "AskUserToCheckOptionText":
                        // Chooses the option label with the same 7-or-less threshold as
                        // AskUserToCheckFrequently; a null interval falls to the second label.
                        if (null != applicationDescriptor.UXSettings.MaxDaysBetweenServerChecks &&
                            7 >= applicationDescriptor.UXSettings.MaxDaysBetweenServerChecks)
                            output.Append("Ask me before getting updates");
                        else
                            output.Append("Do not notify me");
                        break;
                    default:
                        output.Append(variableMatch.Value);
                        break;
                }
            }
            output.Append(input.Substring(index));
            return output.ToString();
        }

        /// <summary>
        /// Builds a right-aligned link whose onclick calls window.external with the token's text as
        /// the call, so CheckForSolutionOnline(-1) becomes
        /// window.external.CheckForSolutionOnline(-1);. When that text contains -1, a script is
        /// appended that hides the block unless window.external.IsInContextErrorAvailable() returns
        /// a true value, so the link is shown only where the hosting page object supports it.
        /// </summary>
        private static string GetCheckForSolutionOnlineHtml(string methodCall)
        {
            StringBuilder html = new StringBuilder();
            html.Append("<div id=\"CheckForSolutionOnline\" " +
                "style=\"position: static; width: 100%; margin-bottom: 8px;\">");
            html.Append("<table align=\"right\" border=\"0\" cellpadding=\"0\" cellspacing=\"0\">");
            html.Append("<tr>");
            html.Append("<td><img src=\"../../Images/Web.gif\" width=\"16\" height=\"16\" " +
                "style=\"margin-right: 4px;\"/></td>");
            html.AppendFormat("<td><a href=\"javascript:void(0)\" onclick=\"window.external.{0};\" " +
                "style=\"color: #0066CC; font-weight: bold;\">Check for a solution online</a></td>", methodCall);
            html.Append("</tr>");
            html.Append("</table>");
            html.Append("</div>");
            if (methodCall.Contains(@"-1"))
            {
                html.Append("<script language=\"javascript\">");
                html.Append("if (!window.external.IsInContextErrorAvailable())");
                html.Append("{");
                html.Append("document.getElementById(\"CheckForSolutionOnline\").style.display = \"none\";");
                html.Append("}");
                html.Append("</script>");
            }
            return html.ToString();
        }

        /// <summary>
        /// For text settings, defined means non-null and non-empty, so an empty string behaves like
        /// a missing value. Any ifType other than ifdef is handled as ifndef, and the marker regex
        /// only produces those two.
        /// </summary>
        private static void EvaluateIfBlock(string ifType, string ifVariableValue,
            string ifText, StringBuilder output)
        {
            if (ifType == "ifdef")
            {
                if (ifVariableValue != null && ifVariableValue.Length > 0)
                    output.Append(ifText);
            }
            else
            {
                if (ifVariableValue == null || ifVariableValue.Length == 0)
                    output.Append(ifText);
            }
        }

        /// <summary>
        /// For flag settings, ifdef keeps the block when the flag is true and ifndef keeps it when
        /// false.
        /// </summary>
        private static void EvaluateIfBlock(string ifType, bool ifVariableValue,
            string ifText, StringBuilder output)
        {
            if (ifType == "ifdef")
            {
                if (ifVariableValue)
                    output.Append(ifText);
            }
            else
            {
                if (ifVariableValue == false)
                    output.Append(ifText);
            }
        }

        /// <summary>
        /// For Uri settings, defined means non-null; the address itself is not examined.
        /// </summary>
        private static void EvaluateIfBlock(string ifType, Uri ifVariableValue,
            string ifText, StringBuilder output)
        {
            if (ifType == "ifdef")
            {
                if (ifVariableValue != null)
                    output.Append(ifText);
            }
            else
            {
                if (ifVariableValue == null)
                    output.Append(ifText);
            }
        }
        #endregion // Instance properties


        #region Instance methods

        /// <summary>
		/// Cancels the currently executing asynchronous operation.
		/// </summary>
		/// <seealso cref="CheckForUpdatesAsync()"/>
		public void CancelAsync()
		{
			// The event is set and the forward made under mCancelSyncRoot, the same lock workers
			// hold while they poll the event and install or clear OnCancelAsync. A cancel
			// therefore either is seen by the worker's poll before it starts the next package, or
			// reaches the package already running. The event stays signaled until the next
			// operation start resets it.
			lock( mCancelSyncRoot )
			{
				mCancelCurrentAction.Set();

				if( null != OnCancelAsync )
					OnCancelAsync();
			}
		}


        /// <summary>
        /// Pauses the currently executing asynchronous operation.
        /// </summary>
        /// <seealso cref="InstallUpdatesAsync(Collection{UpdatePackage}, IWin32Window)"/>
        public void PauseInstallAsync()
        {
            // Unlike the cancel event, nothing resets mPauseCurrentAction when an operation
            // starts, so a pause stays in force, and RunInstaller applies it to each later
            // installer, until ResumeInstallAsync clears it.
            lock (mPauseSyncRoot)
            {
                mPauseCurrentAction.Set();

                if (null != OnPauseAsync)
                    OnPauseAsync();
            }
        }

        /// <summary>
        /// Resumes the currently executing asynchronous operation.
        /// </summary>
        /// <seealso cref="InstallUpdatesAsync(Collection{UpdatePackage}, IWin32Window)"/>
        public void ResumeInstallAsync()
        {
            // Clears the pause state and forwards the resume to the installer currently running,
            // if RunInstaller has registered one.
            lock (mPauseSyncRoot)
            {
                mPauseCurrentAction.Reset();

                if (null != OnResumeAsync)
                    OnResumeAsync();
            }
        }


		/// <summary>
		/// Checks for updates for the application and/or its components.
		/// </summary>
		/// <exception cref="InvalidOperationException">Another asynchronous operation is pending.</exception>
		public void CheckForUpdatesAsync()
		{
			try
			{
                // User-started checks use the internal overload with userSolicited set to true,
                // which records network failures as an activity and uploads diagnostics without
                // randomizing.
                CheckForUpdatesAsync( /* userSolicited */ true );
			}
			catch ( Exception ex )
			{
                mLog.Error( ex );

				if ( false == ( ex is BaseException ) )
					throw new GeneralException( ex.Message, ex );

				throw;
			}
		}


        /// <summary>
        /// Background body of a check: takes the named mutex, fetches messages into the store
        /// (progress 5 to 40), posts 50, fetches pre-installation files for the applicable updates
        /// (50 to 100), then recomputes availability and uploads diagnostic data. Every exit,
        /// cancel and failure included, passes through the finally block, which releases the mutex
        /// if held, clears the busy flag and posts one completion whose Error is null or a
        /// BaseException.
        /// </summary>
        [SuppressMessage( "Microsoft.Reliability", "CA2000:DisposeObjectsBeforeLosingScope" )]
		private void CheckForUpdatesWorker( AsyncOperation asyncOp, bool userSolicited )
		{
			Exception errorOccurredDuringOperation = null;
			bool userCanceled = false;
			bool updatesAvailable = false;
			bool downloadRequired = false;
            mLog.Debug( "In CheckForUpdatesWorker. UserSolicited = " + userSolicited );

            // The Global\ prefix puts the name in the Windows global namespace, so checks for the
            // same application in any session build the same name.
            string mutexName = @"Global\" + mApplicationId + "_CheckForUpdatesWorker";

			NamedSystemMutex mutex = null;
			bool mutexAcquired = false;
			try
			{
                int counter = 1;
				mutex = new NamedSystemMutex( mutexName );

                // Waits in rounds: each timed-out round is tolerated until counter reaches
                // CHECK_FOR_UPDATES_WORKER_TIMEOUT, so with the value 300 the 300th timeout
                // escapes to the outer catch and becomes the completion error. Cancellation is
                // polled after every round, including the one that acquires the mutex, and a
                // cancel then returns through finally with userCanceled set and the mutex
                // released.
                while ( false == mutexAcquired )
                {
                    try
                    {
                        mutex.WaitOnMutex( 1000 );
                        mutexAcquired = true;
                    }
                    catch ( TimeoutException )
                    {
                        if ( counter >= CHECK_FOR_UPDATES_WORKER_TIMEOUT )
                            throw;
                    }
                    
                    if ( mCancelCurrentAction.WaitOne( 0, true ) )
                    {
                        mLog.Debug( "User canceled while acquiring CheckForUpdatesWorker mutex" );
                        userCanceled = true;
                        return;
                    }
                    counter++;
                }

                mLog.Debug( "Acquired CheckForUpdatesWorker mutex" );
		        // The start time is taken after the mutex is held, so a recorded failed check does
		        // not include time spent waiting behind another check.
		        DateTime requestStartTime = DateTime.Now;
				try
				{
                    GetLatestMessages( asyncOp, ref userCanceled );
                    if (userCanceled)
                    {
                        mLog.Debug("User cancel handled after GetLatestMessages");
                        return;
                    }
				}
              	catch ( NetworkCommunicationException ncex )
                {
                    // Only user-started checks record the network failure in the store as a
                    // check-for-updates activity with this attempt's start and end times;
                    // background checks only log it. Either way the exception is rethrown and ends
                    // up in the completion event.
                    if ( userSolicited )
                    {
                        mLog.Error("Error Checking for Updates", ncex, false );
                        string dataDirectory = ApplicationDescriptor.GetExistingPersistentStoreDirectory( mApplicationId );
                        DeliveryPackageDataAccessor dataAccessor = new DeliveryPackageDataAccessor( dataDirectory );
                        mLog.Debug("Logging Check for updates error activity");
                        ApplicationSettings appSettings = new ApplicationSettings(mApplicationId);
                        dataAccessor.LogCheckForUpdatesActivity(mApplicationId, requestStartTime, DateTime.Now, null,
                            ncex, ncex.Message, ncex.StackTrace, userSolicited, appSettings.IsMetricsSender);
                    }
                    else
                    {
                        mLog.Error("Error Checking for Updates", ncex );
                    }
                    throw;
                }  
				catch ( Exception ex )
				{
                    mLog.Error("Error Checking for Updates", ex );
                    throw;
                }

				// Update progress
				asyncOp.Post( OnCheckForUpdatesProgressChangedEvent, new CheckForUpdatesProgressChangedEventArgs(50, null) );

                // Pre-installation downloads run even when messages came from shared downloads;
                // GetLatestMessages has set mInternetIsAvailable, which each installer receives.
                mLog.Debug("Calling DownloadPreInstallationFiles");
		        DownloadPreInstallationFiles( asyncOp, userSolicited, out userCanceled );
                mLog.Debug("Called DownloadPreInstallationFiles");

				if ( userCanceled )
                {
                    mLog.Debug("User canceled handled after DownloadPreInstallationFiles");
                    return;
                }

				// Computed only after messages are stored and pre-installation files fetched, so
				// the completion reflects the store as this check left it.
				updatesAvailable = DetermineIfUpdatesAreAvailable( out downloadRequired );

                // Background checks pass randomize as true and user checks as false; neither asks
                // the uploader to check the connection first.
                if ( userSolicited )
                    UploadDiagnosticData( /* checkConnection */ false, /* randomize */ false );
                else
                    UploadDiagnosticData( /* checkConnection */ false, /* randomize */ true );

                mLog.Debug( "Successfully leaving CheckForUpdatesWorker. UpdatesAvailable = " + updatesAvailable + ". DownloadRequired = " + downloadRequired );
            }
			catch ( Exception ex )
			{
				// Any failure, including the mutex timeout and rethrown fetch errors, is handed to
				// the completion event instead of escaping the background thread, wrapped in
				// GeneralException when it is not a BaseException.
				mLog.Error( "Exception handled in CheckForUpdatesWorker", ex );
				// Return any exceptions to the hosting code
				errorOccurredDuringOperation = ex;
				if ( false == ( ex is BaseException ) )
					errorOccurredDuringOperation = new GeneralException( ex.Message, ex );
			}
			finally
			{
                if ( null != mutex )
                {
                    if ( mutexAcquired )
                        mutex.ReleaseMutex();
                    mutex.Dispose();
                }

				// The busy flag is cleared before the completion is posted, so a completion
				// handler can start another operation without getting InvalidOperationException.
				lock ( mIsBusyLock )
					mIsBusy = false;
				// Indicate completion
				CheckForUpdatesCompletedEventArgs args = new CheckForUpdatesCompletedEventArgs
					( errorOccurredDuringOperation, userCanceled, updatesAvailable, downloadRequired );
				asyncOp.PostOperationCompleted(OnCheckForUpdatesCompletedEvent, args);
			}
		}


		/// <summary>
		/// Occurs when the progress of the CheckForUpdatesAsync operation changes.
		/// </summary>
		public event EventHandler<CheckForUpdatesProgressChangedEventArgs> CheckForUpdatesProgressChanged;
		/// <summary>
		/// Raise the CheckForUpdatesProgressChanged event.
		/// </summary>
		/// <param name="args">CheckForUpdatesProgressChangedEventArgs.</param>
		private void OnCheckForUpdatesProgressChangedEvent( object args )
		{
			// Runs on the context captured by AsyncOperationManager.CreateOperation when the
			// operation started, such as the UI thread; copying the delegate first keeps a
			// concurrent unsubscribe from nulling it between the check and the call.
			EventHandler<CheckForUpdatesProgressChangedEventArgs> temp = CheckForUpdatesProgressChanged;
			if ( null != temp )
				temp( this, (CheckForUpdatesProgressChangedEventArgs)args );
		}


		/// <summary>
		/// Occurs when the CheckForUpdatesAsync operation completes, even when it is canceled.
		/// </summary>
		public event EventHandler<CheckForUpdatesCompletedEventArgs> CheckForUpdatesCompleted;
		/// <summary>
		/// Raise the CheckForUpdatesCompleted event.
		/// </summary>
		/// <param name="args">CheckForUpdatesCompletedEventArgs.</param>
		private void OnCheckForUpdatesCompletedEvent( object args )
		{
			// Posted through PostOperationCompleted, so it is the last callback of a check; the
			// AsyncOperation accepts no further posts after that.
			EventHandler<CheckForUpdatesCompletedEventArgs> temp = CheckForUpdatesCompleted;
			if ( null != temp )
				temp( this, (CheckForUpdatesCompletedEventArgs)args );
		}

		#endregion // CheckForUpdates members


		#region DownloadUpdates members

        /// <summary>
        /// Downloads the specified updates in the specified collection to the local persistence store,
        /// in the order they are packaged in the collection.
        /// </summary>
        /// <param name="packages">Collection of updates.  The order they are packaged in the collection
        /// must be the order in which they are to be downloaded.  This can be accomplished by passing in
        /// the collection obtained from the GetAvailableUpdates() method.</param>
        /// <exception cref="InvalidOperationException">Another asynchronous operation is pending.</exception>
        public void DownloadUpdatesAsync(Collection<UpdatePackage> packages)
        {
            try
            {
                mLog.Method(MethodInfo.GetCurrentMethod(), packages);

                // The event stays signaled after a cancel, so it is cleared here or the new
                // download would see the old cancel.
                mCancelCurrentAction.Reset();

                DownloadUpdatesDelegate downloadWorker = DownloadUpdatesWorker;
                // Starting the worker and then setting mIsBusy inside one lock is enough even
                // though BeginInvoke returns first: the worker's finally takes the same lock to
                // clear the flag, so it cannot clear it before it is set. A second start while
                // busy throws InvalidOperationException, which the catch wraps in
                // GeneralException.
                lock (mIsBusyLock)
                {
                    if (mIsBusy)
                        throw new InvalidOperationException();

                    AsyncOperation asyncOp = AsyncOperationManager.CreateOperation(Guid.NewGuid());
                    downloadWorker.BeginInvoke(packages, asyncOp, null, null);
                    mIsBusy = true;
                }
            }
            catch (Exception ex)
            {
                mLog.Error(ex);

                if (false == (ex is BaseException))
                    throw new GeneralException(ex.Message, ex);

                throw;
            }
        }


        /// <summary>
        /// Downloads packages in collection order, giving each a slice of overall progress sized by
        /// its share of the total byte count. A failed package is recorded and the loop moves on,
        /// so later packages still download, and all failures are reported together as one
        /// UpdatePackageErrorSummaryException. A cancel stops at once and reports Cancelled with no
        /// error, even if earlier packages failed.
        /// </summary>
        private void DownloadUpdatesWorker(Collection<UpdatePackage> packages, AsyncOperation asyncOp)
        {
            Exception errorOccurredDuringOperation = null;
            bool userCanceled = false;

            try
            {
                mLog.Debug("Entered DownloadUpdatesWorker with " + packages.Count + " packages to download");

                List<UpdatePackageError> packageErrors = new List<UpdatePackageError>();
                long totalDownloadSize = 0;
                // Summed as long so that large packages do not overflow; an empty collection
                // leaves it at 0, the loop below never runs and the completion reports success.
                for (int i = 0; i < packages.Count; i++)
                    totalDownloadSize += packages[i].ContentSizeInBytes;
                mLog.Debug("totalDownloadSize = " + totalDownloadSize);

                int overallProgress = 0;
                for (int i = 0; i < packages.Count; i++)
                {
                    // CalculatePercentage turns this package's byte count into its share of the
                    // progress range.
                    int progressSegment = ProgressUtilities.CalculatePercentage(
                        packages[i].ContentSizeInBytes, totalDownloadSize);

                    DeliveryPackage dp = packages[i];
                    DeliveryPackageDownloadCompletedEventArgs completedArgs = RunDownloader(dp, asyncOp,
                        progressSegment, overallProgress);

                    if (completedArgs.Cancelled)
                    {
                        userCanceled = completedArgs.Cancelled;
                        mLog.Info("Canceling download during " + dp.GetUniqueId());
                        return;
                    }
                    if (completedArgs.Error != null)
                    {
                        mLog.Error("Error received for  " + dp.GetUniqueId(), completedArgs.Error);
                        packageErrors.Add(new UpdatePackageError(dp.GetUniqueId(), completedArgs.Error));
                    }

                    // The finished package's slice is added whether it succeeded or failed, so
                    // progress keeps moving past failures.
                    overallProgress += progressSegment;
                }

                if (packageErrors.Count > 0)
                {
                    mLog.Error("Got at least one error processing the package");

                    errorOccurredDuringOperation =
                        UpdatePackageErrorSummaryException.CreateException("Failed to download all updates", packageErrors);
                }
                else
                {
                    mLog.Debug("Successfully leaving DownloadUpdatesWorker");
                }
            }
            catch (Exception ex)
            {
                mLog.Error(ex);
                errorOccurredDuringOperation = ex;
                if (false == (ex is BaseException))
                    errorOccurredDuringOperation = new GeneralException(ex.Message, ex);
            }
            finally
            {
                lock (mIsBusyLock)
                    mIsBusy = false;
                // Indicate completion
                DownloadUpdatesCompletedEventArgs args = new DownloadUpdatesCompletedEventArgs
                    (errorOccurredDuringOperation, userCanceled);
                asyncOp.PostOperationCompleted(OnDownloadUpdatesCompletedEvent, args);
            }
        }


        /// <summary>
        /// Calls Download on one package and returns the args captured from its DownloadCompleted
        /// event, or synthetic args for an early cancel or an exception. Progress is rescaled into
        /// the package's slice: with progressSegment 30, overallProgress 40 and the package at 50
        /// percent, (int)(30 * 0.5) = 15 and the reported overall value is 55.
        /// </summary>
        private DeliveryPackageDownloadCompletedEventArgs RunDownloader(DeliveryPackage package,
            AsyncOperation asyncOp, int progressSegment, int overallProgress)
        {
            DeliveryPackageDownloadCompletedEventArgs toReturn = null;
            EventHandler<DeliveryPackageDownloadProgressChangedEventArgs> progress = delegate( object sender, DeliveryPackageDownloadProgressChangedEventArgs args )
            {
                int currentProgress = (int)(progressSegment * (args.ProgressPercentage * 0.01));
                DownloadUpdatesProgressChangedEventArgs progressArgs =  new DownloadUpdatesProgressChangedEventArgs(
                    currentProgress + overallProgress, args.EstimatedTimeRemaining);
                asyncOp.Post(OnDownloadUpdatesProgressChangedEvent, progressArgs);
            };
            package.DownloadProgressChanged += progress;

            EventHandler<DeliveryPackageDownloadCompletedEventArgs> completion = delegate( object sender, DeliveryPackageDownloadCompletedEventArgs args )
            {
                toReturn = args;
            };
            package.DownloadCompleted += completion;

            try
            {
                // Checking the cancel event and registering package.CancelAsync under the lock
                // CancelAsync takes means a cancel arriving now is either seen here, before the
                // download starts, or forwarded to this package.
                lock (mCancelSyncRoot)
                {
                    if (mCancelCurrentAction.WaitOne(0, true))
                    {
                        mLog.Info("Canceling download");
                        return new DeliveryPackageDownloadCompletedEventArgs(null, true);
                    }

                    OnCancelAsync = package.CancelAsync;
                }

                bool completed;

                package.Download(out completed);

                // Unregistered after Download returns, so a later CancelAsync only sets the event
                // and does not call a finished package.
                lock (mCancelSyncRoot)
                    OnCancelAsync = null;
            }
            catch (Exception ex)
            {
                mLog.Error("Failed to download " + package.GetUniqueId(), ex);
                // The exception replaces any args the package raised, so the caller records it as
                // a per-package error and carries on with the next package.
                toReturn = new DeliveryPackageDownloadCompletedEventArgs(ex, false);
            }
            finally
            {
                // The handlers serve this operation only; a later one on the package adds its own.
                package.DownloadProgressChanged -= progress;
                package.DownloadCompleted -= completion;
            }

            return toReturn;
        }


        /// <summary>
        /// Occurs when the progress of the DownloadUpdatesAsync operation changes.
        /// </summary>
        public event EventHandler<DownloadUpdatesProgressChangedEventArgs> DownloadUpdatesProgressChanged;
        /// <summary>
        /// Raise the DownloadUpdatesProgressChanged event.
        /// </summary>
        /// <param name="args">DownloadUpdatesProgressChangedEventArgs.</param>
        private void OnDownloadUpdatesProgressChangedEvent(object args)
        {
            EventHandler<DownloadUpdatesProgressChangedEventArgs> temp = DownloadUpdatesProgressChanged;
            if (null != temp)
                temp(this, (DownloadUpdatesProgressChangedEventArgs)args);
        }


        /// <summary>
        /// Occurs when the DownloadUpdatesAsync operation completes, even when it is canceled.
        /// </summary>
        public event EventHandler<DownloadUpdatesCompletedEventArgs> DownloadUpdatesCompleted;
        /// <summary>
        /// Raise the DownloadUpdatesCompleted event.
        /// </summary>
        /// <param name="args">DownloadUpdatesCompletedEventArgs.</param>
        private void OnDownloadUpdatesCompletedEvent(object args)
        {
            EventHandler<DownloadUpdatesCompletedEventArgs> temp = DownloadUpdatesCompleted;
            if (null != temp)
                temp(this, (DownloadUpdatesCompletedEventArgs)args);
        }

        #endregion // DownloadUpdates members


        #region InstallUpdates members

        /// <summary>
        /// Determines whether or not the IsAdministratorRequiredToInstall property of any of the specified
        /// update packages evaluates to true.
        /// </summary>
        /// <param name="packages">Collection of updates specifying the installers to determine administator
        /// credentials for.</param>
        /// <returns>
        /// <para>True if the IsAdministratorRequiredToInstall property of any of the specified
        /// update packages evaluates to true; or</para>
        /// <para>false if none of the specified updates require administrator credentials to install.</para>
        /// </returns>
        public bool IsElevationRequiredToInstallUpdates(Collection<UpdatePackage> packages)
        {
            try
            {
                mLog.Method(MethodInfo.GetCurrentMethod(), packages);

                // An administrator never needs elevation, so the packages are not examined;
                // otherwise the first package that needs an administrator decides, and an empty
                // collection yields false.
                if (WindowsUtilities.IsCurrentUserRunningAsAnAdmin())
                {
                    mLog.Debug("IsElevationRequiredToInstallUpdates = false (running as administrator)");
                    return false;
                }

                foreach (UpdatePackage package in packages)
                {
                    if (package.IsAdministratorRequiredToInstall)
                    {
                        mLog.Debug("IsElevationRequiredToInstallUpdates = true (package: '" +
                            package.UniqueId + "' requires administrator)");
                        return true;
                    }
                }

                mLog.Debug("IsElevationRequiredToInstallUpdates = false");

                return false;
            }
            catch (Exception ex)
            {
                mLog.Error(ex);

                if (false == (ex is BaseException))
                    throw new GeneralException(ex.Message, ex);

                throw;
            }
        }


        /// <summary>
        /// Installs the specified updates in the collection to the local client machine in the order they are packaged 
        /// in the collection.
        /// </summary>
        /// <param name="packages">Collection of updates.  The order they are packaged in the collection
        /// must be the order in which they are to be installed.  This can be accomplished by passing in
        /// the collection obtained from the GetAvailableUpdates() method.</param>
        /// <exception cref="InvalidOperationException">Another asynchronous operation is pending.</exception>
        /// <seealso cref="IsElevationRequiredToInstallUpdates">IsElevationRequiredToInstallUpdates</seealso>
        public void InstallUpdatesAsync(Collection<UpdatePackage> packages, IWin32Window ownerWindow)
        {
            try
            {
                mLog.Method(MethodInfo.GetCurrentMethod(), packages, ownerWindow);

                // Same start protocol as DownloadUpdatesAsync: the cancel reset, then the shared
                // busy flag under one lock, so checking, downloading and installing never run at
                // the same time within one instance.
                mCancelCurrentAction.Reset();

                InstallUpdatesDelegate installWorker = InstallUpdatesWorker;
                lock (mIsBusyLock)
                {
                    if (mIsBusy)
                        throw new InvalidOperationException();

                    AsyncOperation asyncOp = AsyncOperationManager.CreateOperation(Guid.NewGuid());
                    installWorker.BeginInvoke(packages, ownerWindow, asyncOp, null, null);
                    mIsBusy = true;
                }
            }
            catch (Exception ex)
            {
                mLog.Error(ex);

                if (false == (ex is BaseException))
                    throw new GeneralException(ex.Message, ex);

                throw;
            }
        }


        /// <summary>
        /// Installs in collection order and folds per-package results into one completion: any
        /// retryable result marks the whole run retryable, errors are gathered into a summary
        /// exception while later packages still install, and a cancel stops the loop. The restart
        /// type reported is the strongest seen, with ComputerRestart winning over
        /// ApplicationRestart.
        /// </summary>
        private void InstallUpdatesWorker( Collection<UpdatePackage> packages, IWin32Window ownerWindow, AsyncOperation asyncOp)
        {
            Exception errorOccurredDuringOperation = null;
            bool userCanceled = false;
            bool installerRetryable = false;
            RestartType iDevRequiredRestart = RestartType.None;

            try
            {
                mLog.Debug("Entered InstallUpdatesWorker with " + packages.Count + " to install");

                List<UpdatePackageError> packageErrors = new List<UpdatePackageError>();

                int overallProgress = 0;
                // Every installer gets the same slice regardless of size, unlike downloads, which
                // are weighted by bytes.
                int progressSegment = ProgressUtilities.CalculatePercentage(1, packages.Count);
                for (int i = 0; i < packages.Count; i++)
                {
                    Installer installer = packages[i];
                    InstallCompletedEventArgs completedArgs =
                        RunInstaller(installer, asyncOp, progressSegment, overallProgress, ownerWindow);
                    if ( completedArgs.Retryable )
                        installerRetryable = true;
                    overallProgress += progressSegment;

                    // Restart requirements are recorded before the cancel check, so a package
                    // canceled partway can still demand a restart. An installer is queued for
                    // RestartApplications only while no computer restart has been seen: for A
                    // needing an application restart, B a computer restart and C an application
                    // restart, the result is ComputerRestart and only A is queued.
                    if (completedArgs.RequiredRestartType == RestartType.ComputerRestart)
                    {
                        mLog.Info("Computer restart required for " + installer.GetUniqueId());
                        iDevRequiredRestart = RestartType.ComputerRestart;
                    }
                    else if (completedArgs.RequiredRestartType == RestartType.ApplicationRestart)
                    {
                        if (iDevRequiredRestart != RestartType.ComputerRestart)
                        {
                            mLog.Info("Application restart required for " + installer.GetUniqueId());
                            iDevRequiredRestart = RestartType.ApplicationRestart;
                            // The list is an instance field that outlives this operation; only
                            // RestartApplications empties it, so installers from several installs
                            // accumulate until then.
                            mInstallersRequiringApplicationRestart.Add(installer);
                        }
                        else
                        {
                            mLog.Info("Application restart required for " + installer.GetUniqueId() +
                                " but requiredRestartType = " + iDevRequiredRestart);
                        }
                    }
                    if (completedArgs.Cancelled)
                    {
                        mLog.Info("Canceling install after " + installer.GetUniqueId());
                        userCanceled = true;
                        break;
                    }
                    if (completedArgs.Error != null)
                    {
                        mLog.Error("Error received for  " + installer.GetUniqueId(), completedArgs.Error);
                        packageErrors.Add(new UpdatePackageError(packages[i].GetUniqueId(), completedArgs.Error));
                    }
                }

                // Diagnostic data is uploaded after a finished or partly failed run but not after
                // a cancel, with both connection checking and randomization requested.
                if (false == userCanceled)
                {
                    UploadDiagnosticData( /* checkConnection */ true, /* randomize */ true );
                }

                // A cancel breaks out of the loop with userCanceled set, yet failures collected
                // before it are still summarized here and reported with the canceled completion.
                if (packageErrors.Count > 0)
                {
                    mLog.Debug("Encountered " + packageErrors.Count + " errors");
                    errorOccurredDuringOperation =
                        UpdatePackageErrorSummaryException.CreateException("Failed to install all updates", packageErrors);
                }

                mLog.Debug( "Successfully leaving InstallUpdatesWorker");
            }
            catch (Exception ex)
            {
                mLog.Error(ex);
                errorOccurredDuringOperation = ex;
                if (false == (ex is BaseException))
                    errorOccurredDuringOperation = new GeneralException(ex.Message, ex);
            }
            finally
            {
                lock (mIsBusyLock)
                    mIsBusy = false;
                // Indicate completion
                InstallUpdatesCompletedEventArgs args = new InstallUpdatesCompletedEventArgs
                    (errorOccurredDuringOperation, userCanceled, iDevRequiredRestart, installerRetryable );
                asyncOp.PostOperationCompleted(OnInstallUpdatesCompletedEvent, args);
            }
        }


        /// <summary>
        /// Occurs when the progress of the InstallUpdatesAsync operation changes.
        /// </summary>
        public event EventHandler<InstallUpdatesProgressChangedEventArgs> InstallUpdatesProgressChanged;
        /// <summary>
        /// Raise the InstallUpdatesProgressChanged event.
        /// </summary>
        /// <param name="args">InstallUpdatesProgressChangedEventArgs.</param>
        private void OnInstallUpdatesProgressChangedEvent( object args )
        {
            EventHandler<InstallUpdatesProgressChangedEventArgs> temp = InstallUpdatesProgressChanged;
            if( null != temp )
                temp( this, (InstallUpdatesProgressChangedEventArgs)args );
        }


        /// <summary>
        /// Occurs when the InstallUpdatesAsync operation completes, even when it is canceled.
        /// </summary>
        public event EventHandler<InstallUpdatesCompletedEventArgs> InstallUpdatesCompleted;
        /// <summary>
        /// Raise the InstallUpdatesCompleted event.
        /// </summary>
        /// <param name="args">InstallUpdatesCompletedEventArgs.</param>
        private void OnInstallUpdatesCompletedEvent( object args )
        {
            EventHandler<InstallUpdatesCompletedEventArgs> temp = InstallUpdatesCompleted;
            if( null != temp )
                temp( this, (InstallUpdatesCompletedEventArgs)args );
        }

		#endregion // InstallUpdates


		#region RecentUpdateActivities

		/// <summary>
		/// Resets the acknowledged flag in the install update activity records thus making them recent 
		/// install update activities. This clears all unacknowledged install activities.
		/// </summary>
		public void UnhideAllUpdates()
		{
			try
			{
				mLog.Method( MethodInfo.GetCurrentMethod() );

				// With no targets, for example a disabled single component, nothing is changed and
				// no exception is raised.
				DeliveryTarget[] targets = GetAssociatedDeliveryTargets();
				if ( 0 == targets.Length )
				{
					mLog.Info( "There are no associated targets to unhide updates for." );
				}
				else
				{
					string dataDirectory = ApplicationDescriptor.GetExistingPersistentStoreDirectory( mApplicationId );
					DeliveryPackageDataAccessor dataAccessor = new DeliveryPackageDataAccessor( dataDirectory );
					dataAccessor.UnhideAllUpdates( targets );
				}
			}
			catch ( Exception ex )
			{
				mLog.Error( ex );

				if ( false == ( ex is BaseException ) )
					throw new GeneralException( ex.Message, ex );

				throw;
			}
		}


		/// <summary>
		/// Gets whether or not recent update activities are available.
		/// </summary>
		/// <value>
		/// <para><c>true</c> if recent update activities are available; or</para>
		/// <para><c>false</c> if recent update activities are not available.</para>
		/// </value>
		/// <remarks>
		/// The <see cref="RecentUpdateActivities"/> property provides additional
		/// information about recent update activities.
		/// </remarks>
		public bool AreRecentUpdateActivitiesAvailable
		{
			get
			{
				try
				{
					mLog.Method( MethodInfo.GetCurrentMethod() );

					// Builds the full recent-activity list only to count it, so each read queries
					// the store again.
					bool recentUpdateActivitiesAvailable = ( DoGetRecentUpdateActivities().Count > 0 );

					mLog.Debug( "AreRecentUpdateActivitiesAvailable = " + recentUpdateActivitiesAvailable );

					return recentUpdateActivitiesAvailable;
				}
				catch ( Exception ex )
				{
					mLog.Error( ex );

					if ( false == ( ex is BaseException ) )
						throw new GeneralException( ex.Message, ex );

					throw;
				}
			}
		}


		/// <summary>
		/// Gets the collection of recent update activities.
		/// </summary>
		/// <value>
		/// A collection of <see cref="UpdateActivityBase"/> objects.  The collection may be empty
		/// but never <c>null</c>.
		/// </value>
		/// <remarks>
		/// Changes made to the collection are not reflected in the persistence object, and conversely,
		/// changes made to the persistence object are not reflected in the collection.  If
		/// changes are made to the persistence object, the collection may be refreshed by
		/// calling RecentUpdateActivities again.
		/// </remarks>
		public ReadOnlyCollection<UpdateActivity> RecentUpdateActivities
		{
			get
			{
				try
				{
					mLog.Method( MethodInfo.GetCurrentMethod() );

					ReadOnlyCollection<UpdateActivity> list = DoGetRecentUpdateActivities();

					mLog.Debug( "Returning " + list.Count + " RecentUpdateActivities" );

					return list;
				}
				catch ( Exception ex )
				{
					mLog.Error( ex );

					if ( false == ( ex is BaseException ) )
						throw new GeneralException( ex.Message, ex );

					throw;
				}
			}
		}
		#endregion // RecentUpdateActivities


		#region CurrentlyInstalledUpdates

        /// <summary>
        /// Lists what is currently installed: for each update identity it keeps the latest
        /// successful install whose package no longer counts as applicable, then optionally adds
        /// Windows Installer patches found on the machine that this history does not account for.
        /// Patches are looked up for the application ID and every enabled component ID, regardless
        /// of the component filter this model was built with.
        /// </summary>
        public ReadOnlyCollection<InstallUpdateActivity> GetCurrentlyInstalledUpdates(bool includeExternallyInstalledMicrosoftPatches)
        {
            try
            {
                mLog.Method(MethodInfo.GetCurrentMethod(), includeExternallyInstalledMicrosoftPatches);

                DeliveryTarget[] targets = GetAssociatedDeliveryTargets();
                if (0 == targets.Length)
                {
                    mLog.Debug("There are no associated targets to get currently installed updates for.");

                    return new ReadOnlyCollection<InstallUpdateActivity>(new List<InstallUpdateActivity>());
                }

                string dataDirectory = ApplicationDescriptor.GetExistingPersistentStoreDirectory(mApplicationId);
                DeliveryPackageDataAccessor dataAccessor = new DeliveryPackageDataAccessor(dataDirectory);

                Dictionary<string, InstallUpdateActivity> installUpdateActivityMap = new Dictionary<string, InstallUpdateActivity>();
                List<ActivityBase> updateActivities = dataAccessor.GetAllActivities(targets, null, null, null);
                foreach (ActivityBase updateActivity in updateActivities)
                {
                    InstallUpdateActivity installActivity = updateActivity as InstallUpdateActivity;
                    if (installActivity != null)
                    {
                        if (installActivity.IsSuccessful)
                        {
                            if (false == UpdatePackageApplicabilityManager.IsUpdatePackageApplicable(installActivity.UpdatePackage))
                            {
                                // Keyed by VersionIndependentId so successive versions of one
                                // update collapse into one entry; the later EndDateTime wins and a
                                // tie keeps the one seen first. For example, two successful
                                // installs of the same update ending at different times leave only
                                // the later one.
                                string key = installActivity.UpdatePackage.VersionIndependentId;
                                if (installUpdateActivityMap.ContainsKey(key))
                                {
                                    InstallUpdateActivity existingInstallUpdateActivity = installUpdateActivityMap[key];
                                    if (existingInstallUpdateActivity.EndDateTime < installActivity.EndDateTime)
                                    {
                                        installUpdateActivityMap.Remove(key);
                                        installUpdateActivityMap.Add(key, installActivity);
                                    }
                                }
                                else
                                {
                                    installUpdateActivityMap.Add(key, installActivity);
                                }
                            }
                        }
                    }
                }

                // Copied from the dictionary's values, so the order is the dictionary's
                // enumeration order and not sorted by date.
                List<InstallUpdateActivity> successfulInstallActivities = new List<InstallUpdateActivity>();
                foreach (InstallUpdateActivity installUpdateActivity in installUpdateActivityMap.Values)
                {
                    successfulInstallActivities.Add( installUpdateActivity );
                }

                if ( includeExternallyInstalledMicrosoftPatches )
                {
                    // Patch codes this store installed are collected so the machine's patch list
                    // can be reduced to patches applied some other way. A fallback-mode install
                    // counts only the fallback patch's code, read from its patch XML; otherwise
                    // every patch in the set counts.
                    List<string> patchesInstalledByIDev = new List<string>();
                    foreach ( InstallUpdateActivity installUpdateActivity in successfulInstallActivities )
                    {
                        MicrosoftPatchSetUpdatePackage microsoftPatchSetUpdatePackage = installUpdateActivity.UpdatePackage as MicrosoftPatchSetUpdatePackage;
                        if ( microsoftPatchSetUpdatePackage != null )
                        {
                            if (installUpdateActivity.FallbackMode
                                && microsoftPatchSetUpdatePackage.FallbackPatch.MicrosoftPatchData != null)
                            {
                                MsiPatchMetaInfo metaInfo = new MsiPatchMetaInfo(
                                    microsoftPatchSetUpdatePackage.FallbackPatch.MicrosoftPatchData.PatchXml,
                                    microsoftPatchSetUpdatePackage.FallbackPatch.MicrosoftPatchData.PatchFileName,
                                    /* sizeInBytes */ 0L);
                                patchesInstalledByIDev.Add(metaInfo.PatchCode);
                            }
                            else
                            {
                                foreach (MsiPatchMetaInfo metaInfo in
                                    microsoftPatchSetUpdatePackage.MicrosoftPatchMetaInfoList)
                                {
                                    patchesInstalledByIDev.Add(metaInfo.PatchCode);
                                }
                            }
                        }
                    }
                    successfulInstallActivities.AddRange(
                        GetExternallyInstalledPatches(mApplicationId, patchesInstalledByIDev));
                    ApplicationDescriptor application = ApplicationDescriptor.FromDatabase(mApplicationId);
                    foreach ( ComponentDescriptor component in application.Components )
                    {
                        if (component.GetEnabled())
                        {
                            successfulInstallActivities.AddRange(
                                GetExternallyInstalledPatches(component.GetComponentId(), patchesInstalledByIDev));
                        }
                    }
                }

                ReadOnlyCollection<InstallUpdateActivity> list =
                    new ReadOnlyCollection<InstallUpdateActivity>(successfulInstallActivities);

                mLog.Debug("Returning " + list.Count + " CurrentlyInstalledUpdates");

                return list;
            }
            catch (Exception ex)
            {
                mLog.Error(ex);

                if (false == (ex is BaseException))
                    throw new GeneralException(ex.Message, ex);

                throw;
            }
        }


        /// <summary>
        /// Returns a synthetic successful install activity for each patch Windows Installer reports
        /// for the product whose code is not in patchesInstalledByESD. An ID that is not
        /// GUID-shaped, or a product that is not installed, yields an empty list without querying
        /// patches.
        /// </summary>
        private static List<InstallUpdateActivity> GetExternallyInstalledPatches(string applicationId,
            List<string> patchesInstalledByESD)
        {
            List<InstallUpdateActivity> externallyInstalledPatches = new List<InstallUpdateActivity>();

            if ( false == sIsGuid.IsMatch( applicationId ) )
                return externallyInstalledPatches;

            if ( false == MsiHelper.IsProductInstalled( applicationId ) )
                return externallyInstalledPatches;

            List<string> metaDataPatchCodes = MsiHelper.GetProductPatches( applicationId, /* machine */ false );

            foreach ( string patchCode in metaDataPatchCodes )
            {
                if ( !patchesInstalledByESD.Contains( patchCode ) )
                {
                    InstallUpdateActivity installUpdateActivity = CreateNonEsdMsiInstallUpdateActivity( applicationId, patchCode );
                    externallyInstalledPatches.Add( installUpdateActivity );
                }
            }

            return externallyInstalledPatches;
        }

		#endregion // CurrentlyInstalledUpdates


		#region Other Update History

		/// <summary>
		/// Acknowledges discovery of all recent install activities.
		/// </summary>
		public void AcknowledgeRecentUpdateActivities()
		{
			try
			{
				mLog.Method( MethodInfo.GetCurrentMethod() );

				// With no targets nothing is acknowledged and no exception is raised.
				DeliveryTarget[] targets = GetAssociatedDeliveryTargets();
				if ( 0 == targets.Length )
				{
					mLog.Info( "There are no associated targets to acknowledge recent update activities for." );
				}
				else
				{
					string dataDirectory = ApplicationDescriptor.GetExistingPersistentStoreDirectory( mApplicationId );
					DeliveryPackageDataAccessor dataAccessor = new DeliveryPackageDataAccessor( dataDirectory );
					dataAccessor.AcknowledgeUnacknowledgedInstallActivities( targets );
				}
			}
			catch ( Exception ex )
			{
				mLog.Error( ex );

				if ( false == ( ex is BaseException ) )
					throw new GeneralException( ex.Message, ex );

				throw;
			}
		}


		/// <summary>
		/// Gets the update history.
		/// </summary>
		/// <param name="startDateTime">Date and time range to begin returning activities from or <c>null</c> if
		/// all activities are to be returned.</param>
		/// <param name="endDateTime">Date and time range to end returning activities at or <c>null</c> if DateTime.Now is to be used.</param>
		/// <param name="maxUpdateActivities">Maximum number of update activities to return or <c>null</c> if
		/// all update activities are to be returned.</param>
		/// <returns>
		/// A collection of UpdateActivity objects representing the update history
		/// in descending chronological order.
		/// </returns>
		public ReadOnlyCollection<UpdateActivity> GetUpdateHistory( DateTime? startDateTime,
            DateTime? endDateTime, int? maxUpdateActivities )
		{
			try
			{
				mLog.Method( MethodInfo.GetCurrentMethod(), startDateTime, endDateTime, maxUpdateActivities );

				// Returns an empty history when no targets apply; otherwise keeps only the
				// UpdateActivity entries from the accessor's result, in the accessor's order.
				DeliveryTarget[] targets = GetAssociatedDeliveryTargets();
				if ( 0 == targets.Length )
				{
					mLog.Info( "There are no associated targets to get update history for." );

					return new ReadOnlyCollection<UpdateActivity>(new List<UpdateActivity>());
				}

				string dataDirectory = ApplicationDescriptor.GetExistingPersistentStoreDirectory( mApplicationId );
				DeliveryPackageDataAccessor dataAccessor = new DeliveryPackageDataAccessor( dataDirectory );
				List<ActivityBase> updateActivities = dataAccessor.GetAllActivities( targets, startDateTime, endDateTime, maxUpdateActivities );

                List<UpdateActivity> list = new List<UpdateActivity>();
                foreach (ActivityBase activity in updateActivities)
                {
                    UpdateActivity ua = activity as UpdateActivity;
                    if (ua != null)
                        list.Add(ua);
                }

				ReadOnlyCollection<UpdateActivity> updateActivitiesArray =
					new ReadOnlyCollection<UpdateActivity>(list);

                mLog.Debug("Returning " + updateActivitiesArray.Count + " update activities");

				return updateActivitiesArray;
			}
			catch ( Exception ex )
			{
				mLog.Error( ex );

				if ( false == ( ex is BaseException ) )
					throw new GeneralException( ex.Message, ex );

				throw;
			}
		}


		/// <summary>
		/// Gets or sets the Remind Me Later date.
		/// </summary>
		/// <value>
		/// The remind me later date.
		/// </value>
		public DateTime? RemindMeLaterDate
		{
			// Stored per application, not per component; DoGetAvailableStartupUpdates holds back
			// non-critical startup updates while this date lies in the future.
			get
			{
				try
				{
					mLog.Method( MethodInfo.GetCurrentMethod() );

					string dataDirectory = ApplicationDescriptor.GetExistingPersistentStoreDirectory( mApplicationId );
					DeliveryTargetDataAccessor dataAccessor = new DeliveryTargetDataAccessor( dataDirectory );

					return dataAccessor.GetRemindMeLaterDate( mApplicationId );
				}
				catch ( Exception ex )
				{
					mLog.Error( ex );

					if ( false == ( ex is BaseException ) )
						throw new GeneralException( ex.Message, ex );

					throw;
				}
			}
			set
			{
				try
				{
					mLog.Method( MethodInfo.GetCurrentMethod(), value );

					string dataDirectory = ApplicationDescriptor.GetExistingPersistentStoreDirectory( mApplicationId );
					DeliveryTargetDataAccessor dataAccessor = new DeliveryTargetDataAccessor( dataDirectory );

					dataAccessor.SetRemindMeLaterDate( mApplicationId, value );
				}
				catch ( Exception ex )
				{
					mLog.Error( ex );

					if ( false == ( ex is BaseException ) )
						throw new GeneralException( ex.Message, ex );

					throw;
				}
			}
		}

		#endregion // Other Update History


		#region System methods

		/// <summary>
		/// Restarts the computer.
		/// </summary>
		public static void RestartComputer()
		{
			try
			{
				mLog.Method( MethodInfo.GetCurrentMethod() );

				// Static and tied to no application; failures are wrapped in GeneralException like
				// those of the instance members.
				OSUtilities.RestartWindows( false );
			}
			catch ( Exception ex )
			{
				mLog.Error( ex );

				if ( false == ( ex is BaseException ) )
					throw new GeneralException( ex.Message, ex );

				throw;
			}
		}


		/// <summary>
		/// Restart the application(s) that require an application restart.
		/// </summary>
		/// <returns>Whether or not all applications were restarted successfully.</returns>
		public bool RestartApplications()
		{
			try
			{
				mLog.Method( MethodInfo.GetCurrentMethod() );

				// Every queued installer is asked to restart even after one fails; the queue is
				// then emptied, so a second call finds nothing to restart and returns true.
				bool allRestartsSucceeded = true;
				foreach ( Installer installer in mInstallersRequiringApplicationRestart )
				{
					mLog.Debug( "Restarting " + installer.GetUniqueId() );
					if (false == installer.RestartApplications())
						allRestartsSucceeded = false;
				}
				mInstallersRequiringApplicationRestart.Clear();

				return allRestartsSucceeded;
			}
			catch ( Exception ex )
			{
				mLog.Error( ex );

				if ( false == ( ex is BaseException ) )
					throw new GeneralException( ex.Message, ex );

				throw;
			}
		}

		#endregion // System methods


		#region Private methods

		/// <summary>
		/// Builds the targets every query and operation works on: the application unless excluded,
		/// then each enabled component that passes the filter, where a null filter passes all. The
		/// descriptor is reloaded through FromDatabase on each call, so enabling or disabling a
		/// component takes effect at the next call. For example, with filter {B} and the
		/// application included, an enabled B gives [application, B] and a disabled B gives
		/// [application].
		/// </summary>
		internal DeliveryTarget[] GetAssociatedDeliveryTargets()
		{
            List<DeliveryTarget> list = new List<DeliveryTarget>();
			ApplicationDescriptor application = ApplicationDescriptor.FromDatabase( mApplicationId );
			// If updates are not being checked for all components, then check for app updates if mExcludeApplication is false.
			if ( false == mExcludeApplication )
				list.Add( application );
			foreach ( ComponentDescriptor component in application.Components )
			{
				if ( mComponentIds == null || mComponentIds.Contains( component.GetComponentId() ) )
				{
					if ( component.GetEnabled() )
						list.Add( component );
				}
			}

			return list.ToArray();
		}


		/// <summary>
		/// Fetches new delivery packages for every target and stores them. A persisted
		/// IsCheckingForUpdates flag brackets the fetch: finding it already set means an earlier
		/// check never finished, so this one clears message history before asking the server again.
		/// On a network failure a shared-downloads client falls back to its shared server;
		/// otherwise, or if that also fails, the flag is cleared and the original exception
		/// propagates.
		/// </summary>
		private void GetLatestMessages( AsyncOperation asyncOp, ref bool userCanceled )
		{
			string dataDirectory = ApplicationDescriptor.GetExistingPersistentStoreDirectory( mApplicationId );
			DeliveryTargetDataAccessor deliveryTargetDataAccessor = new DeliveryTargetDataAccessor( dataDirectory );

			// Update progress
			asyncOp.Post( OnCheckForUpdatesProgressChangedEvent, new CheckForUpdatesProgressChangedEventArgs(5, null) );

			// Cancel is polled only before and after the fetch; the fetch itself is not
			// interrupted.
			if ( mCancelCurrentAction.WaitOne( 0, true ) )
			{
				mLog.Info( "Canceling message retrieval" );
				userCanceled = true;
				return;
			}

			DeliveryTarget[] targets = GetAssociatedDeliveryTargets();
			// The persisted flag is not touched until after this point, so returning here leaves
			// the store unchanged.
			if ( 0 == targets.Length )
			{
				mLog.Info( "There are no associated targets to get messages for." );
				return;
			}

			mLog.Debug( "Getting target settings" );
			DeliveryTargetSettings[] settings = GetDeliveryTargetSettings( targets, deliveryTargetDataAccessor );

			bool clearMessageHistory = false;
			if ( true == deliveryTargetDataAccessor.IsCheckingForUpdates )
			{
				mLog.Warning( "Previous check for updates interrupted--clearing message history" );
				clearMessageHistory = true;
			}
			else
			{
				deliveryTargetDataAccessor.IsCheckingForUpdates = true;
			}
			// Defaults to now; the shared-downloads path replaces it with the value that service
			// returns, and a null from it skips SetLastServerCheck below.
			DateTime? lastServerCheck = DateTime.Now;

			DeliveryPackageData[] packages;
			try
			{
				packages = GetDeliveryPackages( dataDirectory, settings, clearMessageHistory );
                mInternetIsAvailable = true;
			}
			catch ( NetworkCommunicationException ncex )
			{
                // Kept for the pre-installation downloads later in the same check, which receive
                // it as their internet-availability argument.
                mInternetIsAvailable = false;
                mLog.Warning("Failed to get packages.. trying shared downloads if it's enabled", ncex );
                if (false == TryAlternateGetDeliveryPackages(dataDirectory, out packages, out lastServerCheck))
                {
                    deliveryTargetDataAccessor.IsCheckingForUpdates = false;
                    // throw; rethrows the original NetworkCommunicationException; any error from
                    // the fallback has already been logged and swallowed by
                    // TryAlternateGetDeliveryPackages.
                    throw;
                }
			}
			catch 
			{
				deliveryTargetDataAccessor.IsCheckingForUpdates = false;
				throw;
			}

			// Update progress
			asyncOp.Post( OnCheckForUpdatesProgressChangedEvent, new CheckForUpdatesProgressChangedEventArgs(40, null) );

			if ( mCancelCurrentAction.WaitOne( 0, true ) )
			{
				mLog.Info( "Canceling package processing" );
				userCanceled = true;
				return;
			}

            if (packages.Length > 0)
            {
                mLog.Debug("Processing packages");
                DeliveryPackageDataAccessor dataAccessor = new DeliveryPackageDataAccessor(dataDirectory);

                // A package that fails to store is logged and skipped; the rest are still added
                // and the check continues as a success.
                foreach (DeliveryPackageData package in packages)
                {
                    // Add packages
                    try
                    {
                        mLog.Debug("Adding package " + package.GetUniqueId());
                        dataAccessor.AddDeliveryPackage(package);
                    }
                    catch (Exception ex)
                    {
                        mLog.Error(string.Format(CultureInfo.InvariantCulture,
                            "Failed to add package '{0}'.", package.GetUniqueId()), ex);
                    }
                }
            }

			if (lastServerCheck.HasValue)
                SetLastServerCheck(targets, lastServerCheck.Value, deliveryTargetDataAccessor);

			deliveryTargetDataAccessor.IsCheckingForUpdates = false;
		}


		/// <summary>
		/// Throws the same exception type the offline path already handles, so no connectivity is
		/// treated like any other network failure.
		/// </summary>
		private void AssertNetworkIsAvailable()
		{
			if ( false == OSUtilities.IsConnectedToInternet )
				throw new NetworkCommunicationException( "The network is not available." );
		}

        /// <summary>
        /// Returns true only when this application is configured as a shared-downloads client and
        /// the shared service answered; any exception, including no connectivity, is logged and
        /// turned into false, with packages and lastServerCheck left null.
        /// </summary>
        private bool TryAlternateGetDeliveryPackages(string persistenceStore, 
            out DeliveryPackageData[] packages, out DateTime? lastServerCheck)
        {
            lastServerCheck = null;
            packages = null;
            try
            {
                ApplicationSettings appSettings = ConfigurationManager.GetSettings(mApplicationId);
                if (appSettings.SharedDownloadsClient)
                {
                    mLog.Info("Server not available - so using shared downloads to get messages");

                    packages = GetSharedDeliveryPackages(persistenceStore, out lastServerCheck);
                    mLog.Info("Got " + packages.Length + " from another server");
                    return true;
                }
                else
                {
                    mLog.Info("Server not available - but not a shared downloads client");
                    return false;
                }
            }
            catch (Exception ex)
            {
                mLog.Error("Error trying alternate method of getting delivery packages", ex);
                return false;
            }
        }

		/// <summary>
		/// Fetches pre-installation files for each applicable update, including packages whose EULA
		/// text is missing, mapping progress onto 50 to 100. With 3 updates the posts are 50 + 33/2
		/// = 66, 50 + 66/2 = 83 and 50 + 100/2 = 100 under integer division; with none it posts 100
		/// at once.
		/// </summary>
		private void DownloadPreInstallationFiles( AsyncOperation asyncOp, bool userSolicited, out bool userCanceled )
		{
            mLog.Debug("Entering DownloadPreInstallationFiles");
            userCanceled = false;
			Collection<UpdatePackage> updates = GetApplicableUpdates();
			if ( 0 == updates.Count )
            {
                mLog.Debug("There are no applicable updates - so there's nothing to download");
                // Update progress
                asyncOp.Post(OnCheckForUpdatesProgressChangedEvent, new CheckForUpdatesProgressChangedEventArgs(100, null));
                return;
            }

			// The cancel flag an installer sets is only checked at the top of the next iteration,
			// so progress for the canceled update is still posted before the loop stops.
			for ( int i = 1; i <= updates.Count; i++ )
			{
				if ( userCanceled )
                {
                    mLog.Debug("Canceling during prereq download");
                    break;
                }

				// A null entry is skipped but still advances progress.
				Installer installer = updates[i-1];
                if (installer != null)
				{
					DownloadInstallerPreInstallationFiles( installer, userSolicited, out userCanceled );
				}

				int progress = i * 100 / updates.Count;
				// Update progress
				// Halve the result of the calculations for use with downloading
				int finalProgress = 50 + (progress / 2);
				asyncOp.Post( OnCheckForUpdatesProgressChangedEvent, new CheckForUpdatesProgressChangedEventArgs(finalProgress, null) );
			}
		}


		/// <summary>
		/// Runs one installer's pre-installation download with the same cancel hand-off as
		/// RunDownloader: poll the event and register installer.CancelAsync under mCancelSyncRoot,
		/// then unregister afterwards. A failure is logged and swallowed, so one update's failure
		/// neither stops the others nor fails the check.
		/// </summary>
		private void DownloadInstallerPreInstallationFiles( Installer installer,
			bool userSolicited, out bool userCanceled )
		{
            mLog.Debug("DownloadInstallerPreInstallationFiles for " + installer.GetUniqueId());
            lock (mCancelSyncRoot)
            {
                if (mCancelCurrentAction.WaitOne(0, true))
                {
                    mLog.Info("Canceling download");
                    userCanceled = true;
                    return;
                }
                else
                {
                    userCanceled = false;
                }

				OnCancelAsync = installer.CancelAsync;
			}

			try
            {
                mLog.Debug("Downloading prerequisites for " + installer.GetUniqueId());

				installer.DownloadPreInstallationFiles( userSolicited, mInternetIsAvailable, out userCanceled );

                if (userCanceled)
                    mLog.Debug("User Canceled during installer.DownloadPreInstallationFiles");
                else
                    mLog.Debug("Downloaded prerequisites for " + installer.GetUniqueId());
            }
			catch( Exception ex )
			{
				mLog.Error( "Failed to download prereqs for " + installer.GetUniqueId(), ex );
			}

		    lock (mCancelSyncRoot)
				OnCancelAsync = null;
		}


		private Collection<UpdatePackage> GetApplicableUpdates()
		{
            mLog.Debug("Getting applicable updates");
            // Unlike the public list, packages missing their EULA text are kept, so their files
            // are fetched ahead of time.
            Collection<UpdatePackage> availableUpdates = DoGetAvailableUpdates( /* hidePackagesWithMissingEulas */ false );
            mLog.Debug("Returning " + availableUpdates.Count + " updates");

            return availableUpdates;
		}


		/// <summary>
		/// Builds one settings object per target, keyed by the target's server channel ID and
		/// stamped with this application's ID, and for application and component targets fills the
		/// four publishing-phase flags from the store. Both branches query the flags by application
		/// ID, so every target of one application carries the same phase support.
		/// </summary>
		private DeliveryTargetSettings[] GetDeliveryTargetSettings
			( DeliveryTarget[] deliveryTargets, DeliveryTargetDataAccessor dataAccessor )
		{
			List<DeliveryTargetSettings> deliveryTargetSettingsList =
				new List<DeliveryTargetSettings>();
			foreach ( DeliveryTarget deliveryTarget in deliveryTargets )
			{
				mLog.Debug( "Found target: " + deliveryTarget.Name );

				DeliveryTargetSettings settings =
					new DeliveryTargetSettings( deliveryTarget.ChannelIdFromServer );
				settings.ApplicationId = mApplicationId;

				ApplicationDescriptor application = deliveryTarget as ApplicationDescriptor;
				if ( null != application )
				{
					settings.AuthorPhaseSupported = dataAccessor.IsPhaseSupported(mApplicationId, DeliveryPackagePublishingPhase.Author);
					settings.LivePhaseSupported = dataAccessor.IsPhaseSupported(mApplicationId, DeliveryPackagePublishingPhase.Live);
					settings.TestPhaseSupported = dataAccessor.IsPhaseSupported(mApplicationId, DeliveryPackagePublishingPhase.Test);
					settings.VerifiedPhaseSupported = dataAccessor.IsPhaseSupported(mApplicationId, DeliveryPackagePublishingPhase.Verified);
				}

				ComponentDescriptor component = deliveryTarget as ComponentDescriptor;
				if ( null != component )
				{
					settings.AuthorPhaseSupported = dataAccessor.IsPhaseSupported(mApplicationId, DeliveryPackagePublishingPhase.Author);
					settings.LivePhaseSupported = dataAccessor.IsPhaseSupported(mApplicationId, DeliveryPackagePublishingPhase.Live);
					settings.TestPhaseSupported = dataAccessor.IsPhaseSupported(mApplicationId, DeliveryPackagePublishingPhase.Test);
					settings.VerifiedPhaseSupported = dataAccessor.IsPhaseSupported(mApplicationId, DeliveryPackagePublishingPhase.Verified);
				}

				deliveryTargetSettingsList.Add(settings);
			}

            mLog.Debug("Got " + deliveryTargetSettingsList.Count + " target settings");  

			return deliveryTargetSettingsList.ToArray();
		}

		/// <summary>
		/// Stamps the check time on each target: the application by application ID and each
		/// component by application and component ID; targets of neither type are skipped.
		/// </summary>
		private void SetLastServerCheck( DeliveryTarget[] deliveryTargets, DateTime lastServerCheck,
            DeliveryTargetDataAccessor dataAccessor)
		{
            mLog.Debug("Setting last server check to " + lastServerCheck);

			foreach( DeliveryTarget deliveryTarget in deliveryTargets )
			{
				ApplicationDescriptor application = deliveryTarget as ApplicationDescriptor;
				if ( null != application )
				{
					dataAccessor.SetLastServerCheck(mApplicationId, lastServerCheck);
				}

				ComponentDescriptor component = deliveryTarget as ComponentDescriptor;
				if( null != component )
				{
					dataAccessor.SetLastServerCheck(mApplicationId, component.GetComponentId(), lastServerCheck);
				}
			}
		}

        /// <summary>
        /// Asserts connectivity first, then sends the application ID and the unique IDs of every
        /// package already in the store to the shared-downloads service and returns the packages it
        /// sends back, along with its last-server-check value.
        /// </summary>
        private DeliveryPackageData[] GetSharedDeliveryPackages(string dataDirectory,
            out DateTime? lastServerCheck)
        {
            mLog.Debug("Asserting network availability");
            AssertNetworkIsAvailable();

            DeliveryPackageBaseDataAccessor dataAccessor = new DeliveryPackageBaseDataAccessor(dataDirectory);
            DeliveryPackageData[] currentPackages = dataAccessor.GetDeliveryPackages(null);
            List<string> currentPackageIds = new List<string>();
            foreach (DeliveryPackageData package in currentPackages)
            {
                currentPackageIds.Add(Utilities.GetUniqueId(package));
            }

            CachedFileClientServiceProxy cachedFileClient = new CachedFileClientServiceProxy();
            DeliveryPackageData[] sharedPackages = cachedFileClient.GetDeliveryPackages(
                mApplicationId, currentPackageIds.ToArray(), out lastServerCheck);

            mLog.Debug("Got " + sharedPackages.Length.ToString(NumberFormatInfo.InvariantInfo) + " packages from Shared Downloads server(s)");
            return sharedPackages;
        }


        /// <summary>
        /// Asks the configured message server for packages matching the target settings. A
        /// shared-downloads client first probes the server with a timeout argument of 5000 and, if
        /// it cannot connect, throws NetworkCommunicationException so GetLatestMessages falls back
        /// to shared downloads. When clearMessageHistory is set, messages are cleared for the
        /// application channel and every component channel, enabled or not, before the request.
        /// </summary>
        private DeliveryPackageData[] GetDeliveryPackages(string dataDirectory,
			DeliveryTargetSettings[] settings, bool clearMessageHistory)
		{
            ApplicationSettings appSettings = ConfigurationManager.GetSettings(mApplicationId);

			string messageServer = appSettings.MessageServer;

			MessageManager messageManager = new MessageManager();

            if (appSettings.SharedDownloadsClient
                && false == GetHttpClient().CanConnect(new Uri(messageServer), 5000))
            {
                throw new NetworkCommunicationException( "Timed out connecting to server.");
            }

			try
			{
				if( clearMessageHistory )
				{
					ApplicationDescriptor application = ApplicationDescriptor.FromDatabase( mApplicationId );
					messageManager.ClearMessages( dataDirectory, application.ChannelIdFromServer );
					foreach( ComponentDescriptor component in application.Components )
					{
						messageManager.ClearMessages( dataDirectory, component.ChannelIdFromServer );
					}
				}

				DeliveryPackageData[] deliveryPackages
					= messageManager.GetDeliveryPackagesFromServer( dataDirectory, messageServer, settings );
                mLog.Debug("Got " + deliveryPackages.Length.ToString(NumberFormatInfo.InvariantInfo) + " packages from " + messageServer);

				return deliveryPackages;
			}
			catch ( HttpException httpException )
			{
			    if (httpException is ContentLengthMismatchException || httpException is UnexpectedContentException)
			    {
			        // This is a malformed http response, convert this into
			        // a NetworkCommunicationException so the upstream offline
			        // mode code can handle switching to a shared downloads 
			        // client appropriately.
			        throw new NetworkCommunicationException(WebExceptionStatus.UnknownError, httpException.Message);
			    }
			    // Other HTTP failures also become NetworkCommunicationException, with the original
			    // kept as the inner exception.
			    throw new NetworkCommunicationException(httpException.Message, httpException);
			}
		}


		/// <summary>
		/// Uses the EULA-filtered list; downloadRequired turns true at the first package not in
		/// DownloadCompleted and stays false whenever nothing is available.
		/// </summary>
		private bool DetermineIfUpdatesAreAvailable( out bool downloadRequired )
		{
			Collection<UpdatePackage> availablePackages = DoGetAvailableUpdates( /* hidePackagesWithMissingEulas */ true );
			bool updatesAreAvailable = (availablePackages.Count > 0);
			if ( updatesAreAvailable )
			{
				downloadRequired = false;
				foreach (UpdatePackage package in availablePackages)
				{
					if (package.DownloadPhase != DeliveryPackageDownloadPhase.DownloadCompleted)
					{
						downloadRequired = true;
						break;
					}
				}
			}
			else
			{
				downloadRequired = false;
			}
			return updatesAreAvailable;
		}


		/// <summary>
		/// Reads the stored updates for the current targets, converts each one to an UpdatePackage
		/// and orders the result with UpdatePackageApplicabilityManager. A package that fails
		/// conversion is logged and left out instead of failing the whole call. With
		/// hidePackagesWithMissingEulas set, a package that requires a EULA whose text is not
		/// loaded is also left out.
		/// </summary>
		private Collection<UpdatePackage> DoGetAvailableUpdates( bool hidePackagesWithMissingEulas )
		{
			DeliveryTarget[] targets = GetAssociatedDeliveryTargets();
			if ( 0 == targets.Length )
			{
				mLog.Info( "There are no associated targets to get available updates for." );

				return new Collection<UpdatePackage>();
			}

			string dataDirectory = ApplicationDescriptor.GetExistingPersistentStoreDirectory( mApplicationId );
			DeliveryPackageDataAccessor dataAccessor = new DeliveryPackageDataAccessor( dataDirectory );
			DeliveryPackageData[] packageArray = dataAccessor.GetUpdates( targets );

			Collection<UpdatePackage> list = new Collection<UpdatePackage>();
			foreach (DeliveryPackageData package in packageArray)
			{
				try
				{
					UpdatePackage updatePackage = (UpdatePackage)DataConverter.Convert(package, mApplicationId);

					if (hidePackagesWithMissingEulas && updatePackage.HasEndUserLicenseAgreement
						&& null == updatePackage.EndUserLicenseAgreement )
					{ 
						mLog.Error( "Skipping " + updatePackage.GetUniqueId() + " because the EULA is not present." );
						continue;
					}

					list.Add(updatePackage);
				}
				catch ( Exception ex )
				{
					mLog.Error( "Failed to process DeliveryPackageData.", ex );
				}
			}

			return UpdatePackageApplicabilityManager.DetermineUpdatePackageSequence( new ReadOnlyCollection<UpdatePackage>( list ) );
		}


		/// <summary>
		/// Runs one installer and returns the args it raised through InstallCompleted, or synthetic
		/// args for an early cancel or an exception. Pause and resume callbacks are registered
		/// under mPauseSyncRoot and cancel under mCancelSyncRoot, so those calls made during the
		/// install reach this installer. Progress is rescaled like downloads: with segment 25,
		/// offset 50 and the installer at 40 percent, the report is 50 + (int)(25 * 0.4) = 60.
		/// </summary>
		private InstallCompletedEventArgs RunInstaller( Installer installer, AsyncOperation asyncOp, int progressSegment, int overallProgress,
            IWin32Window ownerWindow )
		{
			InstallCompletedEventArgs toReturn = null;
			EventHandler<InstallProgressChangedEventArgs> progress = delegate( object sender, InstallProgressChangedEventArgs args )
			{
				int currentProgress = (int)(progressSegment * (args.ProgressPercentage * 0.01));
				InstallUpdatesProgressChangedEventArgs progressArgs = new InstallUpdatesProgressChangedEventArgs( 
					currentProgress + overallProgress, null, args.WaitingForInstallerService );
				asyncOp.Post( OnInstallUpdatesProgressChangedEvent, progressArgs );
			};
			installer.ProgressChanged += progress;

			EventHandler<InstallCompletedEventArgs> completion = delegate( object sender, InstallCompletedEventArgs args )
			{
				toReturn = args;
			};
			installer.InstallCompleted += completion;

			try
			{
                lock (mPauseSyncRoot)
                {
                    OnPauseAsync = installer.PauseAsync;
                    OnResumeAsync = installer.ResumeAsync;

                    // A pause requested through PauseInstallAsync and not yet resumed is applied
                    // before Install starts.
                    if (mPauseCurrentAction.WaitOne(0, true))
                    {
                        installer.PauseAsync();
                    }
                    else
                    {
                        // A pause that the package kept from a canceled install is lifted too.
                        installer.ResumeAsync();
                    }
                }

				lock ( mCancelSyncRoot )
				{
					// Polled right before Install, so a cancel sent while the previous package was
					// finishing stops here without starting this one.
					if ( mCancelCurrentAction.WaitOne( 0, true ) )
					{
						mLog.Info("Canceling install");
						return new InstallCompletedEventArgs(null, true, RestartType.None, /* retryable */ false);
					}
					
					OnCancelAsync = installer.CancelAsync;
				}
				bool completed;
				installer.Install( /* showUI */ true, ownerWindow, out completed );

				lock ( mCancelSyncRoot )
					OnCancelAsync = null;

                lock (mPauseSyncRoot)
                {
                    OnPauseAsync = null;
                    OnResumeAsync = null;
                }
			}
			catch (Exception ex)
			{
			    mLog.Error("Failed to install " + installer.GetUniqueId(), ex);
                // Args the installer already raised take priority over the exception, so a failure
                // after InstallCompleted keeps the installer's own result.
                if ( null == toReturn )
				    toReturn = new InstallCompletedEventArgs(ex, /* cancelled */ false, RestartType.None, /* retryable */ false);
			}
			finally
			{
				// The handlers serve this operation only; a later one on the package adds its own.
				installer.ProgressChanged -= progress;
				installer.InstallCompleted -= completion;
			}

			return toReturn;
		}


		/// <summary>
		/// Chooses what to offer at startup from the automatic-update setting: Unknown and
		/// AskUserToCheck offer nothing. Packages with a declined EULA are skipped, and critical
		/// updates are always offered, even during a remind-me-later period. Other updates are held
		/// back while the remind date lies in the future; otherwise AutoCheck offers them all and
		/// any other setting offers only those already downloaded. For example, under AutoInstall a
		/// non-critical update that is still downloading is left out.
		/// </summary>
		private Collection<UpdatePackage> DoGetAvailableStartupUpdates( bool hidePackagesWithMissingEulas )
		{
			Collection<UpdatePackage> toReturn = new Collection<UpdatePackage>();

			DeliveryTargetDataAccessor dataAccessor = new DeliveryTargetDataAccessor(
				ApplicationDescriptor.GetExistingPersistentStoreDirectory( mApplicationId ) );
			AutomaticUpdateSetting automaticUpdateSetting = dataAccessor.GetAutomaticUpdateSetting( mApplicationId );
			if ( ( automaticUpdateSetting == AutomaticUpdateSetting.Unknown ) ||
				( automaticUpdateSetting == AutomaticUpdateSetting.AskUserToCheck ) )
				return toReturn;

			DeliveryTarget[] targets = GetAssociatedDeliveryTargets();
			if ( 0 == targets.Length )
			{
				mLog.Info( "There are no associated targets to get available startup updates for." );

				return toReturn;
			}

			DateTime? remindDate = dataAccessor.GetRemindMeLaterDate( mApplicationId );
			// CompareTo greater than zero means strictly later than now, so a null date or one
			// that has arrived no longer holds updates back.
			bool remindLater = ( null != remindDate && remindDate.Value.CompareTo( DateTime.Now ) > 0 );

			foreach ( UpdatePackage package in DoGetAvailableUpdates( hidePackagesWithMissingEulas ) )
			{
				try
				{
					if ( package.HasEndUserLicenseAgreement && package.IsEndUserLicenseAgreementDeclined )
					{
						continue;
					}

					if ( package.Importance == UpdateImportance.Critical )
						toReturn.Add( package );
					else
					{
						if ( remindLater )
							continue;
						if ( automaticUpdateSetting == AutomaticUpdateSetting.AutoCheck )
							toReturn.Add( package );
						else
						{
							if ( package.DownloadPhase == DeliveryPackageDownloadPhase.DownloadCompleted )
								toReturn.Add( package );
						}
					}
				}
				catch ( Exception ex )
				{
					mLog.Error( "Failed to process available update '" + package.UniqueId + "'.", ex );
				}
			}

			return toReturn;
		}


		/// <summary>
		/// Recent activities are the unacknowledged install activities for the current targets,
		/// copied into a new list before being wrapped read-only.
		/// </summary>
		private ReadOnlyCollection<UpdateActivity> DoGetRecentUpdateActivities()
		{
			DeliveryTarget[] targets = GetAssociatedDeliveryTargets();
			if ( 0 == targets.Length )
			{
                mLog.Info("There are no associated targets to get recent update activities for.");

				return new ReadOnlyCollection<UpdateActivity>(new List<UpdateActivity>());
			}

			string dataDirectory = ApplicationDescriptor.GetExistingPersistentStoreDirectory( mApplicationId );
			DeliveryPackageDataAccessor dataAccessor = new DeliveryPackageDataAccessor( dataDirectory );

			List<UpdateActivity> list = new List<UpdateActivity>();
			foreach (UpdateActivity installActivity in dataAccessor.GetUnacknowledgedInstallActivities(targets))
			{
                list.Add( installActivity );
			}
			return new ReadOnlyCollection<UpdateActivity>(list);
		}

		#endregion // Private methods


		#region Internal methods

        /// <summary>
        /// Starts a check on a background delegate call; userSolicited controls network-failure
        /// recording and diagnostic upload randomization in the worker. Unlike the public overload,
        /// exceptions here reach the caller unwrapped.
        /// </summary>
        internal void CheckForUpdatesAsync( bool userSolicited )
        {
            mLog.Method(MethodInfo.GetCurrentMethod(), userSolicited);

            mCancelCurrentAction.Reset();

            CheckForUpdatesDelegate updateChecker = CheckForUpdatesWorker;
            lock (mIsBusyLock)
            {
                if (mIsBusy)
                    throw new InvalidOperationException();

                AsyncOperation asyncOp = AsyncOperationManager.CreateOperation(Guid.NewGuid());
                updateChecker.BeginInvoke(asyncOp, userSolicited, null, null);
                mIsBusy = true;
            }
        }

        /// <summary>
        /// Skips the upload when there are no targets; otherwise hands the current targets to a new
        /// UploadDiagnosticDataWorker configured with the two flags.
        /// </summary>
        internal void UploadDiagnosticData(bool checkConnection, bool randomize)
        {
            mLog.Method(MethodInfo.GetCurrentMethod(), checkConnection, randomize);

            DeliveryTarget[] targets = GetAssociatedDeliveryTargets();
            if (0 == targets.Length)
            {
                mLog.Info("There are no associated targets to upload diagnostic data for.");

                return;
            }

            UploadDiagnosticDataWorker worker = new UploadDiagnosticDataWorker(mApplicationId);
            worker.CheckConnection = checkConnection;
            worker.Randomize = randomize;
            worker.UploadDiagnosticData(targets);
        }


        /// <summary>
        /// Builds a history entry for a patch this store did not install: start and end both equal
        /// the install date the patch info reports, and the result is Successful.
        /// </summary>
        internal static InstallUpdateActivity CreateNonEsdMsiInstallUpdateActivity(string applicationId,
            string patchCode)
        {
            InstallUpdateActivity iDevInstallUpdateActivity = new InstallUpdateActivity();
            iDevInstallUpdateActivity.SetMicrosoftPatchInfo(new MicrosoftPatchInfo(applicationId, patchCode));
            iDevInstallUpdateActivity.ApplicationId = applicationId;
            iDevInstallUpdateActivity.SetEndDateTime(iDevInstallUpdateActivity.MicrosoftPatchInfo.InstallDate);
            iDevInstallUpdateActivity.SetStartDateTime(iDevInstallUpdateActivity.EndDateTime);
            iDevInstallUpdateActivity.SetResultCode(ActivityStatus.Successful);

            return iDevInstallUpdateActivity;
        }

		/// <summary>
		/// Finds the component of this application whose domain, name, platform, parent name and
		/// version all match the package's delivery target, ignoring case, where two null values
		/// compare as equal. Returns the first match's ID, or null when nothing matches or an error
		/// is logged.
		/// </summary>
		internal string GetComponentIdForPackage( UpdatePackage package  )
		{
			try
			{
                ApplicationDescriptor application = ApplicationDescriptor.FromDatabase(mApplicationId);
                foreach (ComponentDescriptor component in application.Components)
                {
                    if (0 == string.Compare(component.Domain, package.DeliveryTarget.Domain, StringComparison.InvariantCultureIgnoreCase) &&
                        0 == string.Compare(component.Name, package.DeliveryTarget.Name, StringComparison.InvariantCultureIgnoreCase) &&
                        0 == string.Compare(component.Platform, package.DeliveryTarget.Platform, StringComparison.InvariantCultureIgnoreCase) &&
                        0 == string.Compare(component.ParentName, package.DeliveryTarget.ParentName, StringComparison.InvariantCultureIgnoreCase) &&
                        0 == string.Compare(component.Version, package.DeliveryTarget.Version, StringComparison.InvariantCultureIgnoreCase))
                    {

                        return component.GetComponentId();
                    }
                }
			}
			catch ( Exception ex )
			{
				mLog.Error( "Failed to get componentId for package '" + package.DisplayTitle + "'.", ex );
			}
	
			return null;
		}

		#endregion // Internal methods



		#region Private Members

		/// <summary>
		/// Static, so it is shared by all instances and by the static RestartComputer.
		/// </summary>
		private static ApiLogger mLog = ApiLogger.GetInstance( MethodInfo.GetCurrentMethod().DeclaringType );

        /// <summary>
        /// Number of timed-out mutex waits CheckForUpdatesWorker tolerates before failing; a static
        /// field rather than a constant, so changing it affects every instance.
        /// </summary>
        internal static int CHECK_FOR_UPDATES_WORKER_TIMEOUT = 300;
	    /// <summary>
	    /// Matches an 8-4-4-4-12 hexadecimal GUID with optional braces; each brace is optional on
	    /// its own, so a string with only an opening brace also matches.
	    /// </summary>
	    private static Regex sIsGuid = 
	        new Regex( @"^(\{){0,1}[0-9a-fA-F]{8}\-[0-9a-fA-F]{4}\-[0-9a-fA-F]{4}\-[0-9a-fA-F]{4}\-[0-9a-fA-F]{12}(\}){0,1}$",
                RegexOptions.Compiled);

        /// <summary>
        /// The help tree lives in this folder under the persistent store; the version file records
        /// which assembly version produced it, and the resource name must match the zip embedded in
        /// this assembly.
        /// </summary>
        private const string HELP_DIRECTORY_NAME = "Help";
        private const string HELP_VERSION_FILE_NAME = "HelpVersion.txt";
        private const string HELP_RESOURCE_NAME = "Intuit.Jalrato.Esd.WinClient.Api.HtmlHelp.zip";

		/// <summary>
		/// Fixed by the constructors and not changed afterwards: the application, the component
		/// filter (null for all) and whether the application itself is a target.
		/// </summary>
		private string mApplicationId;
		private StringCollection mComponentIds;
		private bool mExcludeApplication;

		/// <summary>
		/// Filled by InstallUpdatesWorker across install runs and emptied only by
		/// RestartApplications.
		/// </summary>
		private List<Installer> mInstallersRequiringApplicationRestart = new List<Installer>();
		/// <summary>
		/// True from the moment an operation is started until its worker's finally block; read and
		/// written only under mIsBusyLock.
		/// </summary>
		private bool mIsBusy;
		private object mIsBusyLock = new object();
		/// <summary>
		/// Signaled by CancelAsync and polled with zero-timeout waits; it stays signaled until the
		/// next operation start resets it.
		/// </summary>
		private ManualResetEvent mCancelCurrentAction = new ManualResetEvent(false);
		private object mCancelSyncRoot = new object();
        private ManualResetEvent mPauseCurrentAction = new ManualResetEvent(false);
        private object mPauseSyncRoot = new object();
		/// <summary>
		/// Cancel, pause and resume forwards to the package or installer currently running, null
		/// when none is; each is assigned only under its sync root.
		/// </summary>
		private GenericEventHandler OnCancelAsync;
		private GenericEventHandler OnPauseAsync;
		private GenericEventHandler OnResumeAsync;

		/// <summary>
		/// True until a message fetch fails with a network error; passed to installers when
		/// fetching pre-installation files.
		/// </summary>
		private bool mInternetIsAvailable = true;

		#endregion  // Private Members


		#region private delegates

		/// <summary>
		/// Signatures for the workers started with BeginInvoke; their results and errors reach
		/// callers only through the completion events.
		/// </summary>
		private delegate void GenericEventHandler();
		private delegate void CheckForUpdatesDelegate(AsyncOperation asyncOp, bool userSolicited);
		private delegate void DownloadUpdatesDelegate(Collection<UpdatePackage> packages, AsyncOperation asyncOp);
		private delegate void InstallUpdatesDelegate(Collection<UpdatePackage> packages, IWin32Window ownerWindow, AsyncOperation asyncOp);
		#endregion // private delegates
	}
}
