using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using Intuit.Jalrato.Esd.Client.Common.Utilities;
using Intuit.Jalrato.Esd.WinClient.Api.Content;
using Intuit.Jalrato.Esd.WinClient.Api.Internal.Logging;
using Intuit.Jalrato.Esd.WinClient.Api.Updates.Advanced;

namespace Intuit.Jalrato.Esd.WinClient.Api.Internal.UX
{
    /// <summary>
    /// The base form of the update dialogs. It holds their <see cref="UXDialogData"/>, built from
    /// the registered application, applies the application's colours, font and icon, lays its
    /// controls out top to bottom above a row of buttons, and puts its result into
    /// <see cref="UXDialogData.DialogResult"/> when it closes.
    /// </summary>
    public class UXDialog : Form
    {
        private static ApiLogger mLog = ApiLogger.GetInstance(MethodBase.GetCurrentMethod().DeclaringType);

        private UXDialogData mDialogData = new UXDialogData();
        private FlowLayoutPanel mContent = new FlowLayoutPanel();
        private FlowLayoutPanel mButtons = new FlowLayoutPanel();

        #region Constructors

        /// <summary>
        /// Builds the dialog data of a registered application and a form of the given client size.
        /// </summary>
        /// <exception cref="Exceptions.ApplicationNotRegisteredException">The application is not registered.</exception>
        protected UXDialog(string applicationId, int width, int height)
        {
            ParamValidator.CheckIsNotNullOrEmptyString(applicationId, "applicationId");

            ApplicationDescriptor application = ApplicationDescriptor.FromDatabase(applicationId);
            mDialogData.ApplicationId = applicationId;
            mDialogData.DisplayName = application.DisplayName;
            mDialogData.UXSettings = application.UXSettings;
            mDialogData.ReporterSettings = application.ReporterSettings;
            mDialogData.ApplicationProcessId = Process.GetCurrentProcess().Id;

            Text = application.DisplayName;
            ClientSize = new Size(width, height);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            ApplyUXSettings(application.UXSettings);

            mContent.Dock = DockStyle.Fill;
            mContent.FlowDirection = FlowDirection.TopDown;
            mContent.WrapContents = false;
            mContent.Padding = new Padding(8);
            mButtons.Dock = DockStyle.Bottom;
            mButtons.FlowDirection = FlowDirection.RightToLeft;
            mButtons.AutoSize = true;
            mButtons.Padding = new Padding(8);
            Controls.Add(mContent);
            Controls.Add(mButtons);
        }

        #endregion

        #region Properties

        /// <summary>
        /// Gets the data of the dialog: the application, its settings, the owner and the result.
        /// </summary>
        public UXDialogData DialogData
        {
            get { return mDialogData; }
        }

        #endregion

        #region Form overrides

        protected override void OnLoad(EventArgs e)
        {
            mDialogData.OwnerHandle = Owner != null ? Owner.Handle : IntPtr.Zero;
            base.OnLoad(e);
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            mDialogData.DialogResult = DialogResult;
            base.OnFormClosed(e);
        }

        #endregion

        #region Helpers for the dialogs

        /// <summary>
        /// Adds a control below the ones added before.
        /// </summary>
        protected T AddControl<T>(string name, T control) where T : Control
        {
            control.Name = name;
            control.Width = ClientSize.Width - 24;
            mContent.Controls.Add(control);
            return control;
        }

        /// <summary>
        /// Adds a label whose text wraps at the width of the dialog.
        /// </summary>
        protected Label AddLabel(string name, string text)
        {
            Label label = AddControl(name, new Label());
            label.AutoSize = true;
            label.MaximumSize = new Size(label.Width, 0);
            label.Text = text;
            return label;
        }

        /// <summary>
        /// Adds a list with the given column headers, the columns sharing its width.
        /// </summary>
        protected ListView AddList(string name, int height, params string[] columns)
        {
            ListView list = AddControl(name, new ListView());
            list.View = View.Details;
            list.FullRowSelect = true;
            list.Height = height;
            foreach (string column in columns)
                list.Columns.Add(column, (list.Width - 24) / columns.Length);
            return list;
        }

        /// <summary>
        /// Adds a button to the row at the bottom; the first one added is on the right.
        /// </summary>
        protected Button AddButton(string name, string text, EventHandler click)
        {
            Button button = new Button();
            button.Name = name;
            button.Text = text;
            button.AutoSize = true;
            button.Click += click;
            mButtons.Controls.Add(button);
            return button;
        }

        /// <summary>
        /// Adds update activities (newest first) to a list of date, update and result columns.
        /// </summary>
        protected static void AddActivities(ListView list, IEnumerable<UpdateActivity> activities)
        {
            foreach (UpdateActivity activity in activities)
            {
                string title = activity.UpdatePackage != null ? activity.UpdatePackage.DisplayTitle : "Windows Installer patch";
                string result = activity.IsSuccessful ? "Succeeded" : "Failed";
                string kind = activity is InstallUpdateActivity ? "Install" : "Download";
                list.Items.Add(new ListViewItem(new string[] { activity.EndDateTime.ToString("g"), title, kind, result }));
            }
            list.AutoResizeColumns(ColumnHeaderAutoResizeStyle.HeaderSize);
        }

        /// <summary>
        /// Runs an action on the thread of the dialog: events of the model may come on another.
        /// </summary>
        protected void OnDialogThread(MethodInvoker action)
        {
            if (InvokeRequired)
                BeginInvoke(action);
            else
                action();
        }

        /// <summary>
        /// Closes the dialog with a result, whether it is shown modal or not.
        /// </summary>
        protected void Finish(DialogResult result)
        {
            DialogResult = result;
            if (!Modal)
                Close();
        }

        #endregion

        #region Private methods

        private void ApplyUXSettings(UXSettingsDescriptor settings)
        {
            try
            {
                if (!String.IsNullOrEmpty(settings.BackgroundColor))
                    BackColor = ColorTranslator.FromHtml(settings.BackgroundColor);
                if (!String.IsNullOrEmpty(settings.ForegroundColor))
                    ForeColor = ColorTranslator.FromHtml(settings.ForegroundColor);
                if (!String.IsNullOrEmpty(settings.BaseFontFamilyName) || settings.BaseFontSizeInPoints.HasValue)
                    Font = new Font(settings.BaseFontFamilyName ?? Font.FontFamily.Name, settings.BaseFontSizeInPoints ?? Font.SizeInPoints);
                if (!String.IsNullOrEmpty(settings.AppIconLocation) && System.IO.File.Exists(settings.AppIconLocation))
                    Icon = new Icon(settings.AppIconLocation);
            }
            catch (Exception ex)
            {
                // A setting that cannot be applied leaves the plain look; the dialog still works.
                mLog.Warning("Failed to apply the UX settings", ex);
            }
        }

        #endregion
    }
}
