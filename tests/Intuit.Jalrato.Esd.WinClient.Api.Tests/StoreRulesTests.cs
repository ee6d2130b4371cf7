/*
 * Tests how values come back out of the store: text with quotes and backslashes, the
 * comma-separated list of supported update settings, and image locations that fail the
 * descriptor's checks. Each test uses its own TestStore, and Scalar writes values straight to the
 * tables where the API itself would refuse them.
 */
using System;
using Intuit.Jalrato.Esd.WinClient.Api.Configuration;
using Intuit.Jalrato.Esd.WinClient.Api.Content;
using Intuit.Jalrato.Esd.WinClient.Api.Internal.DataAccess;
using Xunit;

namespace Intuit.Jalrato.Esd.WinClient.Api.Tests
{
    public class StoreRulesTests : IDisposable
    {
        private readonly TestStore mStore = new TestStore();

        public void Dispose()
        {
            mStore.Dispose();
        }

        [Fact]
        public void QuotesAndBackslashesRoundTrip()
        {
            ApplicationDescriptor application = TestStore.Register();
            // Single quotes and backslashes, both of which SQL string literals treat specially,
            // must read back unchanged.
            application.DisplayName = @"O'Brien's \App\ \'";
            application.Register();

            Assert.Equal(@"O'Brien's \App\ \'", ApplicationDescriptor.FromDatabase(TestStore.ApplicationId).DisplayName);
        }

        [Fact]
        public void SupportedSettingsListIgnoresCaseAndDuplicates()
        {
            TestStore.Register();
            // Scalar runs here only for the UPDATE it performs; the list mixes letter case and
            // repeats an entry.
            mStore.Scalar("UPDATE UXSettings SET SupportedAutomaticUpdateSettings = 'autocheck,Disabled,AUTOCHECK'");

            UXSettingsDescriptor settings = ApplicationDescriptor.FromDatabase(TestStore.ApplicationId).UXSettings;
            // "autocheck,Disabled,AUTOCHECK" reads as AutoCheck, Disabled: names match regardless
            // of case, and the repeat is dropped while first-seen order is kept.
            Assert.Equal(new[] { AutomaticUpdateSetting.AutoCheck, AutomaticUpdateSetting.Disabled }, settings.SupportedAutomaticUpdateSettings);
            Assert.False(settings.IsAutomaticUpdateSettingSupported(AutomaticUpdateSetting.AutoInstall));
        }

        [Fact]
        public void InvalidLocationsAreRefusedAndSkippedWhenStored()
        {
            UXSettingsDescriptor settings = new UXSettingsDescriptor();
            // A relative location is refused when set, while the absolute one on the next line is
            // accepted.
            Assert.Throws<ArgumentException>(() => settings.SetAppIconLocation("icons/app.ico"));
            settings.SetBannerImageLocation("/usr/share/banner.png");

            TestStore.Register();
            new DeliveryTargetDataAccessor(mStore.Directory).SetUXSettings(TestStore.ApplicationId, settings);
            // Written around the setter's check; on reading, the bad location becomes null, while
            // the other columns read back as stored.
            mStore.Scalar("UPDATE UXSettings SET AppIconLocation = 'not a location', BackgroundColor = 'Red'");

            UXSettingsDescriptor stored = ApplicationDescriptor.FromDatabase(TestStore.ApplicationId).UXSettings;
            Assert.Null(stored.AppIconLocation);
            Assert.Equal("Red", stored.BackgroundColor);
            Assert.Equal("/usr/share/banner.png", stored.BannerImageLocation);
        }
    }
}
