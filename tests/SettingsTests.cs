/*
 * Checks how Settings persists inside the empty per-test profile: the first-load defaults, a round
 * trip of every field through Save and Load, and the token kept out of settings.json but still
 * restored on Load. It also covers SignOut clearing the session while keeping RealtimeUrl,
 * defaults after an unparsable file, and Log writing a dated file under the profile.
 */
using System;
using System.IO;
using Ralverio.Core;
using Xunit;

namespace Ralverio.Tests
{
    public class SettingsTests : ProfileTest
    {
        [Fact]
        public void SaveThenLoadKeepsFieldsAndTheTokenOutOfTheJson()
        {
            var s = Settings.Load();
            // A profile with no file yet gives StartWithWindows true, Volume 100 and a DeviceId
            // prefixed "win-".
            Assert.True(s.StartWithWindows);
            Assert.Equal(100, s.Volume);
            Assert.StartsWith("win-", s.DeviceId);
            s.CompanyId = "17"; s.CompanyName = "Cafe"; s.RealtimeUrl = "wss://rt.ralverio.com";
            s.LastSeq = 42; s.Muted = true; s.Volume = 35; s.StartWithWindows = false;
            s.Token = "secret-token-value";
            s.Save();

            // The token must be stored somewhere other than settings.json, yet the Load below
            // still recovers it.
            Assert.DoesNotContain("secret-token-value", File.ReadAllText(Path.Combine(Settings.Dir, "settings.json")));
            var back = Settings.Load();
            Assert.Equal("secret-token-value", back.Token);
            Assert.True(back.IsLoggedIn);
            Assert.Equal(s.DeviceId, back.DeviceId);
            Assert.Equal("Cafe", back.CompanyName);
            Assert.Equal("wss://rt.ralverio.com", back.RealtimeUrl);
            Assert.Equal(42, back.LastSeq);
            Assert.True(back.Muted);
            Assert.Equal(35, back.Volume);
            Assert.False(back.StartWithWindows);

            // SignOut must persist its changes, since a fresh Load shows Token and CompanyId null
            // and LastSeq 0, while RealtimeUrl survives.
            back.SignOut();
            var after = Settings.Load();
            Assert.Null(after.Token);
            Assert.False(after.IsLoggedIn);
            Assert.Null(after.CompanyId);
            Assert.Equal(0, after.LastSeq);
            Assert.Equal("wss://rt.ralverio.com", after.RealtimeUrl);
        }

        [Fact]
        public void ACorruptFileGivesDefaults()
        {
            Directory.CreateDirectory(Settings.Dir);
            // Truncated JSON. Load must fall back to defaults rather than throw.
            File.WriteAllText(Path.Combine(Settings.Dir, "settings.json"), "{\"Volume\": [");
            var s = Settings.Load();
            Assert.Equal(100, s.Volume);
            // Unlike the no-file case above, a corrupt file yields StartWithWindows false.
            Assert.False(s.StartWithWindows);
            Assert.False(s.IsLoggedIn);
            Assert.NotEmpty(s.DeviceId);
        }

        [Fact]
        public void LogWritesTheDatedFileUnderTheSettingsDir()
        {
            Log.Warn("disk check");
            // The log file sits in a logs folder under the application folder inside
            // XDG_CONFIG_HOME and is named by today's local date.
            string file = Path.Combine(ProfileDir, "Ralverio", "logs", "ralverio-" + DateTime.Now.ToString("yyyy-MM-dd") + ".log");
            Assert.Contains("[WARN] disk check", File.ReadAllText(file));
        }
    }
}
