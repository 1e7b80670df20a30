/*
 * Tests Updater against releases published through StandIn.Publish. CheckNow raises
 * UpdateAvailable for 9.1.0 but not for the running version. DownloadAndApply returns null on
 * success, reports progress up to 100 and starts the installer, whose arguments file then appears
 * in the temp folder. For a wrong hash or an http URL it returns a message instead.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Ralverio.Core;
using Xunit;

namespace Ralverio.Tests
{
    public class UpdaterTests : ProfileTest
    {
        readonly Updater _updater = new Updater();
        /// <summary>
        /// Set only by the UpdateAvailable handler, so it stays null when CheckNow offers nothing.
        /// </summary>
        UpdateInfo _offered;

        public UpdaterTests()
        {
            _updater.UpdateAvailable += info => _offered = info;
        }

        UpdateInfo Offer(string version)
        {
            StandIn.Publish(version, true);
            _updater.CheckNow();
            Assert.NotNull(_offered);
            return _offered;
        }

        [Fact]
        public void OffersANewerReleaseAndStartsItsVerifiedInstaller()
        {
            StandIn.Publish(Updater.CurrentVersionText, false);
            _updater.CheckNow();
            Assert.Null(_offered);

            var info = Offer("9.1.0");
            Assert.Equal("9.1.0", info.Version);
            Assert.True(info.Mandatory);
            Assert.Equal("Test release", info.Notes);
            // Deleting this file first means a leftover from an earlier run cannot satisfy the
            // wait below.
            string args = Path.Combine(Path.GetTempPath(), "ralverio-setup-9.1.0.exe.args");
            File.Delete(args);
            var progress = new List<int>();

            // Null means success. The progress callback must end at 100.
            Assert.Null(_updater.DownloadAndApply(info, progress.Add));
            Assert.Equal(100, progress.Last());
            StandIn.WaitFor(() => File.Exists(args));
            Assert.Equal("/VERYSILENT /NORESTART /autorun=1", File.ReadAllText(args));
        }

        [Fact]
        public void RefusesAWrongHashAndAPlainHttpUrl()
        {
            var info = Offer("9.2.0");
            string url = info.Url;
            // The hash is replaced with 64 '0' characters, so it no longer comes from the release.
            // The call must return the integrity message and leave no installer file.
            info.Sha256 = new string('0', 64);
            Assert.Equal("فشل التحقق من سلامة ملف التحديث", _updater.DownloadAndApply(info, null));
            Assert.False(File.Exists(Path.Combine(Path.GetTempPath(), "ralverio-setup-9.2.0.exe")));

            // Only the scheme changes from https to http, so the refusal comes from the scheme
            // alone.
            info.Url = "http" + url.Substring(5);
            Assert.Equal("رابط التحديث يجب أن يكون HTTPS", _updater.DownloadAndApply(info, null));
        }
    }
}
