/*
 * Round-trips Settings through Save and Load. The test expects defaults before any save, then the
 * changed values after a fresh Load.
 */
using System;
using System.IO;
using EdgeManager;
using Xunit;

namespace EdgeManager.Tests
{
    public class SettingsTests
    {
        [Fact]
        public void Settings_are_saved_and_read_back_with_defaults_for_what_is_missing()
        {
            // A new GUID-named folder under the temp path means the first Load should find no
            // earlier settings file, so the asserted values are the defaults.
            var home = Path.Combine(Path.GetTempPath(), "em-settings-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(home);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", home);
            var s = Settings.Load();
            Assert.Equal("Recommended", s.Preset);
            Assert.Equal(ModuleInfo.Recommendeds, s.CustomModules);
            Assert.True(s.Redirect);
            Assert.Equal("bing", s.SearchEngine);
            Assert.Equal("system", s.Theme);

            // Every property is set away from its default, including RestorePoint, which the
            // default checks skip. CustomModules becomes an empty array, so an empty list must
            // also survive the save.
            s.Preset = "Strict"; s.CustomModules = new string[0]; s.Redirect = false; s.RestorePoint = true; s.SearchEngine = "qwant"; s.Theme = "dark";
            s.Save();
            // A new Load rather than reusing s, so each value must come back from storage and not
            // from memory.
            var back = Settings.Load();
            Assert.Equal("Strict", back.Preset);
            Assert.Empty(back.CustomModules);
            Assert.False(back.Redirect);
            Assert.True(back.RestorePoint);
            Assert.Equal("qwant", back.SearchEngine);
            Assert.Equal("dark", back.Theme);
        }
    }
}
