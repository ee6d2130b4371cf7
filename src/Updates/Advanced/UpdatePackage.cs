/*
 * Abstract installer for an update package whose classification is stored as strings in
 * UpdateInfoData. The UpdateInfo setter rejects null or empty Importance, Type and
 * OptionalUpdateSelectionType values, and the public properties parse those strings into enums
 * when they are read. Every public member logs the call, logs any failure, and rethrows
 * non-library exceptions as a GeneralException.
 */
using System;
using Intuit.Jalrato.Esd.Core;
using Intuit.Jalrato.Esd.Core.Portable.Definitions;
using Intuit.Jalrato.Esd.Client.Common.Utilities;
using Intuit.Jalrato.Esd.WinClient.Api.Exceptions;
using Intuit.Jalrato.Esd.WinClient.Api.Internal.Content;
using Intuit.Jalrato.Esd.WinClient.Api.Internal.Logging;
using System.ComponentModel;

namespace Intuit.Jalrato.Esd.WinClient.Api.Updates.Advanced
{
	/// <summary>
	/// This class represents updates that clients can install.  For example,
	/// applications can install a normal or an optional update.
	/// </summary>
	public abstract class UpdatePackage : Installer, IUpdateInfo, IInstallerInfo
	{
		// static
		private static ApiLogger mLog = ApiLogger.GetInstance(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

		[EditorBrowsable(EditorBrowsableState.Never)]
		protected UpdatePackage()
			: base()
		{
		}

		/// <summary>
		/// The field is internal, so code in the same assembly can assign it directly and skip the
		/// checks done by the setter.
		/// </summary>
		internal UpdateInfoData mUpdateInfo = null;
		internal UpdateInfoData UpdateInfo
		{
			get
			{
				return mUpdateInfo;
			}
			set
			{
				// All three strings are checked before the assignment, so a rejected value leaves
				// the previous UpdateInfo in place.
				ParamValidator.CheckIsNotNull(value, "UpdateInfo");
				ParamValidator.CheckIsNotNullOrEmptyString(value.Importance, "Importance");
				ParamValidator.CheckIsNotNullOrEmptyString(value.Type, "Type");
				ParamValidator.CheckIsNotNullOrEmptyString(value.OptionalUpdateSelectionType, "OptionalUpdateSelectionType");

				mUpdateInfo = value;
			}
		}

		#region IUpdateInfo Members


		public UpdateType UpdateType
		{
			get
			{
				try
				{
					mLog.Method(System.Reflection.MethodBase.GetCurrentMethod());

					// Parsing ignores case. If UpdateInfo was never set, the
					// NullReferenceException is rethrown as a GeneralException.
					return (UpdateType)Enum.Parse(typeof(UpdateType), mUpdateInfo.Type, true);
				}
				catch (Exception ex)
				{
					mLog.Error(ex);

					// A plain throw rethrows library exceptions unchanged and keeps their stack
					// trace.
					if (!(ex is BaseException))
						throw new GeneralException(ex.Message, ex);
					else
						throw;
				}
			}
		}

		public UpdateImportance Importance
		{
			get
			{
				try
				{
					mLog.Method(System.Reflection.MethodBase.GetCurrentMethod());

					return (UpdateImportance)Enum.Parse(typeof(UpdateImportance), mUpdateInfo.Importance, true);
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

		public OptionalUpdateSelectionType OptionalUpdateSelectionType
		{
			get
			{
				try
				{
					mLog.Method(System.Reflection.MethodBase.GetCurrentMethod());

					return (OptionalUpdateSelectionType)Enum.Parse(typeof(OptionalUpdateSelectionType), mUpdateInfo.OptionalUpdateSelectionType, true);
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
		/// Hides the update.
		/// </summary>
		public void Hide()
		{
			try
			{
				mLog.Method(System.Reflection.MethodBase.GetCurrentMethod());

				// Passes this package to DataAccessor, which does the actual hiding.
				DataAccessor.HideUpdate(this);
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

		#endregion
	}
}
