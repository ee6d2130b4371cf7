/*
 * Holds the settings and result that UX dialogs exchange: the application and component
 * identifiers, owner window, process id, dialog result and settings descriptors. Because it
 * derives from MarshalByRefObject and returns an infinite lease, the same instance can be shared
 * across remoting boundaries. The copy constructor gives a dialog its own copy, and setting
 * DialogResult notifies subscribers through DialogResultChanged.
 */
using System;
using System.Windows.Forms;
using System.Collections.Specialized;

namespace Intuit.Jalrato.Esd.WinClient.Api.Internal.UX
{
	/// <summary>
	/// Dialog data that is used to pass data back and forth between UX dialogs.
	/// See <see cref="Intuit.Jalrato.Esd.WinClient.Api.Internal.UX.UXDialog"/>.
	/// </summary>
	[Serializable()]
	public class UXDialogData : MarshalByRefObject
	{
		private string mApplicationId;
		private StringCollection mComponentIds;
		private bool mExcludeApplication;
		private string mDisplayName;
		private IntPtr mOwnerHandle = IntPtr.Zero;
		private int mApplicationProcessId;
		private DialogResult mDialogResult;
		private ReporterSettingsDescriptor mReporterSettings;
		private UXSettingsDescriptor mUXSettings;

		#region Constructors

		public UXDialogData()
		{
		}

		/// <summary>
		/// Builds a new instance from an existing one. A null dialogData throws a
		/// NullReferenceException on the first member access.
		/// </summary>
		public UXDialogData(UXDialogData dialogData)
		{
			this.mApplicationId = dialogData.ApplicationId;
			if (dialogData.ComponentIds != null)
			{
				// The component ids are copied into a new collection, so later changes to either
				// list do not affect the other. A null source leaves this field null.
				mComponentIds = new StringCollection();
				foreach (string componentId in dialogData.ComponentIds)
					this.mComponentIds.Add(componentId);
			}
			this.mExcludeApplication = dialogData.ExcludeApplication;
			this.mApplicationProcessId = dialogData.ApplicationProcessId;
			this.mDialogResult = dialogData.DialogResult;
			this.mDisplayName = dialogData.DisplayName;
			this.mReporterSettings = dialogData.ReporterSettings;
			// UXSettings is cloned so that each copy can change its own settings. ReporterSettings
			// is assigned directly, without a clone.
			if (dialogData.UXSettings != null)
				this.mUXSettings = (UXSettingsDescriptor)dialogData.UXSettings.Clone();
			// The handle is rebuilt from its Int64 form. This value is also exposed as
			// OwnerHandleInt64.
			this.mOwnerHandle = new IntPtr(dialogData.OwnerHandleInt64);
		}

		#endregion

		#region Instance Properties

		public string ApplicationId
		{
			get
			{
				return mApplicationId;
			}
			set
			{
				mApplicationId = value;
			}
		}

		public StringCollection ComponentIds
		{
			get
			{
				return mComponentIds;
			}
			set
			{
				mComponentIds = value;
			}
		}

		public bool ExcludeApplication
		{
			get
			{
				return mExcludeApplication;
			}
			set
			{
				mExcludeApplication = value;
			}
		}

		public string DisplayName
		{
			get
			{
				return mDisplayName;
			}
			set
			{
				mDisplayName = value;
			}
		}

		public IntPtr OwnerHandle
		{
			get
			{
				return mOwnerHandle;
			}
			set
			{
				mOwnerHandle = value;
			}
		}

		/// <summary>
		/// Widens the handle to 64 bits, so the value fits on both 32-bit and 64-bit processes.
		/// </summary>
		public Int64 OwnerHandleInt64
		{
			get
			{
				return this.mOwnerHandle.ToInt64();
			}
		}

		public int ApplicationProcessId
		{
			get
			{
				return mApplicationProcessId;
			}
			set
			{
				mApplicationProcessId = value;
			}
		}

		public DialogResult DialogResult
		{
			get
			{
				return mDialogResult;
			}
			set
			{
				mDialogResult = value;
				// The event fires on every assignment, even when the value does not change.
				OnDialogResultChanged(EventArgs.Empty);
			}
		}

		public event EventHandler DialogResultChanged;
		protected virtual void OnDialogResultChanged(EventArgs e)
		{
			// Copying the delegate to a local variable keeps the null check and the call on the
			// same list, even if a handler unsubscribes between them.
			EventHandler handler = DialogResultChanged;
			if (handler != null)
				handler(this, e);
		}

		public ReporterSettingsDescriptor ReporterSettings
		{
			get
			{
				return mReporterSettings;
			}
			set
			{
				mReporterSettings = value;
			}
		}

		public UXSettingsDescriptor UXSettings
		{
			get
			{
				return mUXSettings;
			}
			set
			{
				mUXSettings = value;
			}
		}

		/// <summary>
		/// Ensure that this type can have an infinite lease.
		/// </summary>
		[System.Security.Permissions.SecurityPermission(System.Security.Permissions.SecurityAction.LinkDemand, Flags = System.Security.Permissions.SecurityPermissionFlag.Infrastructure)]
		public override Object InitializeLifetimeService()
		{
			// Indicate that the lease never expires
			return null;
		}

		#endregion
	}
}
