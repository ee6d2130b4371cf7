/*
 * Progress event data for update downloads that adds an optional estimate of the remaining time.
 * The user state is always null, both in the base constructor call and in the hiding property.
 */
using System.ComponentModel;

namespace Intuit.Jalrato.Esd.WinClient.Api.Updates.Advanced
{
	public class DownloadUpdatesProgressChangedEventArgs : ProgressChangedEventArgs
	{
		internal DownloadUpdatesProgressChangedEventArgs(int progressPercentage, System.TimeSpan? estimatedTimeRemaining)
			: base(progressPercentage, null)
		{
			this.mEstimatedTimeRemaining = estimatedTimeRemaining;
		}

		System.TimeSpan? mEstimatedTimeRemaining;
		public System.TimeSpan? EstimatedTimeRemaining
		{
			get
			{
				return mEstimatedTimeRemaining;
			}
		}

		/// <summary>
		/// Hides the base property and always returns null, which matches the null passed to the
		/// base constructor.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		public new object UserState
		{
			get
			{
				return null;
			}
		}
	}
}
