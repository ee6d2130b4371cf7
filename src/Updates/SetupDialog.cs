/*
 * Builds a dialog with one radio button for each automatic update setting the application
 * supports, checks the recommended one, and on OK writes the checked setting to the application's
 * persistent store before closing with OK. Each button's Tag carries its setting, and mSettings
 * keeps the buttons so OnOk can read the choice back. Cancel closes without storing anything.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Intuit.Jalrato.Esd.WinClient.Api.Configuration;
using Intuit.Jalrato.Esd.WinClient.Api.Content;
using Intuit.Jalrato.Esd.WinClient.Api.Internal.DataAccess;
using Intuit.Jalrato.Esd.WinClient.Api.Internal.UX;

namespace Intuit.Jalrato.Esd.WinClient.Api.Updates
{
    /// <summary>
    /// Lets the user choose how the application gets its updates: one radio button for each
    /// supported automatic update setting, the recommended one chosen. OK stores the choice, so
    /// setup is no longer required.
    /// </summary>
    public class SetupDialog : UXDialog
    {
        /// <summary>
        /// The radio buttons in creation order; OnOk searches them for the checked one and casts
        /// its Tag back to AutomaticUpdateSetting.
        /// </summary>
        private List<RadioButton> mSettings = new List<RadioButton>();

        #region Constructors

        private SetupDialog(string applicationId)
            : base(applicationId, 420, 165)
        {
            AddLabel("questionLabel", "How should " + DialogData.DisplayName + " get its updates?");
            // When the application's UX settings give no supported list, the defaults of a fresh
            // UXSettingsDescriptor are used.
            AutomaticUpdateSetting[] supported = DialogData.UXSettings.SupportedAutomaticUpdateSettings
                ?? new UXSettingsDescriptor().SupportedAutomaticUpdateSettings;
            foreach (AutomaticUpdateSetting setting in supported)
            {
                // The control name is "setting" plus the enum name, e.g. "settingAutoCheck".
                RadioButton radioButton = AddControl("setting" + setting, new RadioButton());
                mSettings.Add(radioButton);
                radioButton.AutoSize = true;
                radioButton.Tag = setting;
                radioButton.Text = GetText(setting);
                // If the recommended setting is not in the supported list, no button starts
                // checked and OK does nothing until the user picks one.
                if (setting == DialogData.UXSettings.RecommendedAutomaticUpdateSetting)
                {
                    radioButton.Text += " (recommended)";
                    radioButton.Checked = true;
                }
            }
            AddButton("cancelButton", "Cancel", delegate { Finish(DialogResult.Cancel); });
            AcceptButton = AddButton("okButton", "OK", OnOk);
        }

        /// <summary>
        /// Creates the setup dialog of a registered application.
        /// </summary>
        /// <param name="applicationId">The unique identifier of the application.</param>
        public static SetupDialog CreateInstance(string applicationId)
        {
            return new SetupDialog(applicationId);
        }

        #endregion

        #region Private methods

        /// <summary>
        /// Only three values get their own text; every other value falls to the default "Never
        /// check for updates" text.
        /// </summary>
        private static string GetText(AutomaticUpdateSetting setting)
        {
            switch (setting)
            {
                case AutomaticUpdateSetting.AutoInstall:
                    return "Install updates automatically";
                case AutomaticUpdateSetting.AutoCheck:
                    return "Check for updates automatically";
                case AutomaticUpdateSetting.AskUserToCheck:
                    return "Ask me to check for updates";
                default:
                    return "Never check for updates";
            }
        }

        private void OnOk(object sender, EventArgs e)
        {
            RadioButton chosen = mSettings.Find(radioButton => radioButton.Checked);
            // With no button checked, OK leaves the dialog open and stores nothing.
            if (chosen == null)
                return;

            // If locating the store or writing the setting throws, Finish is never reached and the
            // dialog stays open.
            string directory = ApplicationDescriptor.GetExistingPersistentStoreDirectory(DialogData.ApplicationId);
            new DeliveryTargetDataAccessor(directory).SetAutomaticUpdateSetting(DialogData.ApplicationId, (AutomaticUpdateSetting)chosen.Tag);
            Finish(DialogResult.OK);
        }

        #endregion
    }
}
