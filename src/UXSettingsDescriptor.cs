/*
 * Holds how an application's update dialogs look and what they offer, in fields that mostly stay
 * null until set. Apart from MaxDaysBetweenServerChecks, which has a public setter, each setting
 * pairs a private field and a read-only property with a public Set method, so values change only
 * through those methods. Only the three image-location setters validate, through CheckLocation,
 * before they store anything. IsAutomaticUpdateSettingSupported answers from the
 * supported-settings array, and Clone gives a copy whose array can change without touching the
 * original.
 */
using System;
using System.Windows.Forms;
using Intuit.Jalrato.Esd.WinClient.Api.Configuration;

namespace Intuit.Jalrato.Esd.WinClient.Api
{
    /// <summary>
    /// How the update dialogs of an application look and what they offer. The default supports
    /// every automatic update setting and recommends none.
    /// </summary>
    [Serializable()]
    public class UXSettingsDescriptor : ICloneable
    {
        public UXSettingsDescriptor()
        {
            // Each instance gets a new array, so editing one descriptor's array through its getter
            // does not affect another descriptor.
            mSupportedAutomaticUpdateSettings = new AutomaticUpdateSetting[]
            {
                AutomaticUpdateSetting.Disabled, AutomaticUpdateSetting.AskUserToCheck,
                AutomaticUpdateSetting.AutoCheck, AutomaticUpdateSetting.AutoInstall
            };
        }

        private string mAppIconLocation;
        public string AppIconLocation
        {
            get { return mAppIconLocation; }
        }

        public void SetAppIconLocation(string value)
        {
            // CheckLocation throws before the assignment, so a rejected value leaves the previous
            // location in place.
            CheckLocation(value);
            mAppIconLocation = value;
        }

        private string mBackgroundColor;
        public string BackgroundColor
        {
            get { return mBackgroundColor; }
        }

        public void SetBackgroundColor(string value)
        {
            // Colors are stored as given, with no check, so null or an empty string is kept as is.
            mBackgroundColor = value;
        }

        private string mBackgroundImageLocation;
        public string BackgroundImageLocation
        {
            get { return mBackgroundImageLocation; }
        }

        public void SetBackgroundImageLocation(string value)
        {
            // Same rule and failure behavior as the icon location: an invalid value throws and the
            // old value stays.
            CheckLocation(value);
            mBackgroundImageLocation = value;
        }

        private ImageLayout? mBackgroundImageLayout;
        public ImageLayout? BackgroundImageLayout
        {
            get { return mBackgroundImageLayout; }
        }

        public void SetBackgroundImageLayout(ImageLayout? value)
        {
            mBackgroundImageLayout = value;
        }

        private string mBannerImageLocation;
        public string BannerImageLocation
        {
            get { return mBannerImageLocation; }
        }

        public void SetBannerImageLocation(string value)
        {
            CheckLocation(value);
            mBannerImageLocation = value;
        }

        private FlatStyle? mBaseFlatStyle;
        public FlatStyle? BaseFlatStyle
        {
            get { return mBaseFlatStyle; }
        }

        public void SetBaseFlatStyle(FlatStyle? value)
        {
            mBaseFlatStyle = value;
        }

        private string mBaseFontFamilyName;
        public string BaseFontFamilyName
        {
            get { return mBaseFontFamilyName; }
        }

        public void SetBaseFontFamilyName(string value)
        {
            mBaseFontFamilyName = value;
        }

        private float? mBaseFontSizeInPoints;
        public float? BaseFontSizeInPoints
        {
            get { return mBaseFontSizeInPoints; }
        }

        public void SetBaseFontSizeInPoints(float? value)
        {
            // There is no range check here, so zero or negative sizes are stored as given, and
            // null means no base size was set.
            mBaseFontSizeInPoints = value;
        }

        private string mForegroundColor;
        public string ForegroundColor
        {
            get { return mForegroundColor; }
        }

        public void SetForegroundColor(string value)
        {
            mForegroundColor = value;
        }

        private AutomaticUpdateSetting? mRecommendedAutomaticUpdateSetting;
        public AutomaticUpdateSetting? RecommendedAutomaticUpdateSetting
        {
            get { return mRecommendedAutomaticUpdateSetting; }
        }

        public void SetRecommendedAutomaticUpdateSetting(AutomaticUpdateSetting? value)
        {
            // This value is not checked against the supported settings, so a recommendation can
            // name a setting that IsAutomaticUpdateSettingSupported rejects.
            mRecommendedAutomaticUpdateSetting = value;
        }

        private Uri mUpdateWebsiteUri;
        public Uri UpdateWebsiteUri
        {
            get { return mUpdateWebsiteUri; }
        }

        public void SetUpdateWebsiteUri(Uri value)
        {
            mUpdateWebsiteUri = value;
        }

        private bool mUpdatesByMailSupported;
        public bool UpdatesByMailSupported
        {
            get { return mUpdatesByMailSupported; }
        }

        public void SetUpdatesByMailSupported(bool value)
        {
            mUpdatesByMailSupported = value;
        }

        private Uri mPrivacyStatementUri;
        public Uri PrivacyStatementUri
        {
            get { return mPrivacyStatementUri; }
        }

        public void SetPrivacyStatementUri(Uri value)
        {
            mPrivacyStatementUri = value;
        }

        private Uri mCustomerSupportWebsiteUri;
        public Uri CustomerSupportWebsiteUri
        {
            get { return mCustomerSupportWebsiteUri; }
        }

        public void SetCustomerSupportWebsiteUri(Uri value)
        {
            mCustomerSupportWebsiteUri = value;
        }

        private string mCustomerSupportPhoneNumber;
        public string CustomerSupportPhoneNumber
        {
            get { return mCustomerSupportPhoneNumber; }
        }

        public void SetCustomerSupportPhoneNumber(string value)
        {
            mCustomerSupportPhoneNumber = value;
        }

        private string mUpdatesByMailPhoneNumber;
        public string UpdatesByMailPhoneNumber
        {
            get { return mUpdatesByMailPhoneNumber; }
        }

        public void SetUpdatesByMailPhoneNumber(string value)
        {
            mUpdatesByMailPhoneNumber = value;
        }

        private AutomaticUpdateSetting[] mSupportedAutomaticUpdateSettings;
        public AutomaticUpdateSetting[] SupportedAutomaticUpdateSettings
        {
            // Returns the stored array itself, so a caller that edits its elements changes what
            // IsAutomaticUpdateSettingSupported reports.
            get { return mSupportedAutomaticUpdateSettings; }
        }

        public void SetSupportedAutomaticUpdateSettings(AutomaticUpdateSetting[] value)
        {
            // Keeps the caller's array reference without copying it. Null or an empty array makes
            // every IsAutomaticUpdateSettingSupported call return false.
            mSupportedAutomaticUpdateSettings = value;
        }

        private string mHighlightColor;
        public string HighlightColor
        {
            get { return mHighlightColor; }
        }

        public void SetHighlightColor(string value)
        {
            mHighlightColor = value;
        }

        /// <summary>
        /// There is no range check, so zero or negative values are stored as given. Clone copies
        /// this value along with the other fields.
        /// </summary>
        public int? MaxDaysBetweenServerChecks { get; set; }

        /// <summary>
        /// Tells whether the setting is one of the supported automatic update settings.
        /// </summary>
        public bool IsAutomaticUpdateSettingSupported(AutomaticUpdateSetting setting)
        {
            // The null check comes first so that a null array yields false instead of
            // Array.IndexOf throwing. For example, with { Disabled, AutoCheck } stored,
            // AutoInstall gives index -1 and so false.
            return mSupportedAutomaticUpdateSettings != null
                && Array.IndexOf(mSupportedAutomaticUpdateSettings, setting) >= 0;
        }

        /// <summary>
        /// An independent copy: the supported settings array is copied too.
        /// </summary>
        public object Clone()
        {
            // MemberwiseClone copies every field and shares the array reference. Strings and Uri
            // objects also stay shared, and both types are immutable.
            UXSettingsDescriptor clone = (UXSettingsDescriptor)MemberwiseClone();
            // A null array stays null in the clone, because calling Clone on it would throw.
            if (mSupportedAutomaticUpdateSettings != null)
            {
                clone.mSupportedAutomaticUpdateSettings = (AutomaticUpdateSetting[])mSupportedAutomaticUpdateSettings.Clone();
            }

            return clone;
        }

        /// <summary>
        /// A location is null, empty, or an absolute path or URI.
        /// </summary>
        /// <exception cref="ArgumentException">The location is neither.</exception>
        private static void CheckLocation(string location)
        {
            Uri uri;
            // Null or empty passes and clears the location. Otherwise the string must parse as an
            // absolute URI: a rooted Windows path such as C:\Images\logo.png does, as a file URI,
            // while a relative name such as logo.png does not.
            if (!String.IsNullOrEmpty(location) && !Uri.TryCreate(location, UriKind.Absolute, out uri))
            {
                throw new ArgumentException("'" + location + "' is not an absolute path or URI.", "location");
            }
        }
    }
}
