/*
 * Pairs an update package identifier with the exception raised while handling that package. Any
 * exception that is not a BaseException is wrapped in a GeneralException, so Error always holds a
 * library exception type.
 */
using System;
using System.ComponentModel;

namespace Intuit.Jalrato.Esd.WinClient.Api.Exceptions
{
	[Serializable()]
	public class UpdatePackageError
	{
		[EditorBrowsable(EditorBrowsableState.Never)]
		public UpdatePackageError()
		{
		}

		[EditorBrowsable(EditorBrowsableState.Never)]
		internal UpdatePackageError(string updatePackageUniqueId, Exception ex)
		{
			this.mUpdatePackageUniqueId = updatePackageUniqueId;
			// Non-library exceptions are wrapped with the original kept as the inner exception, so
			// callers can handle one exception hierarchy.
			if (!(ex is BaseException))
				this.mError = new GeneralException(ex.Message, ex);
			else
				this.mError = ex;
		}

		private string mUpdatePackageUniqueId = null;
		public string UpdatePackageUniqueId
		{
			get
			{
				return mUpdatePackageUniqueId;
			}
		}

		private Exception mError = null;
		[EditorBrowsable(EditorBrowsableState.Never)]
		public Exception Error
		{
			get
			{
				return mError;
			}
		}
	}
}
