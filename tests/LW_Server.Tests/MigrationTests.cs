/*
 * StartWithOldFile writes an old-style btdConfig.xml beside the settings, deleting the settings
 * file first when asked, starts and at once stops the service, and reads back what it saved. The
 * tests cover a full old file taken over, one lacking longitude that is ignored as a whole, and an
 * old file that meets existing settings.
 */
using System.IO;
using BRATEVEL.BTD.Common;
using BRATEVEL.XMLServerSettings;
using Xunit;

namespace LW_Server.Tests
{
    // The earlier version's btdConfig.xml is migrated into the new settings at the service's start
    public class MigrationTests
    {
        static readonly string OldPath = Path.Combine(ServiceHost.Folder, "btdConfig.xml");
        static readonly string OldHash = PasswordHash.GenerateHash("earlier");

        static ClientSetParams StartWithOldFile(string oldXml, bool keepSettings)
        {
            ServiceHost.Prepare();
            if (!keepSettings)
            {
                File.Delete(ServiceHost.SettingsPath);
            }
            File.WriteAllText(OldPath, oldXml);
            // The empty block starts the service and disposes it straight away; the migration
            // happens during that start.
            using (new ServiceHost())
            {
            }
            return ServiceHost.ReadSettings(out _, out _);
        }

        [Fact]
        public void EarlierSettingsAreMigrated()
        {
            ClientSetParams settings = StartWithOldFile("<xml><latitude>-33.5</latitude><longitude>151.25</longitude><adminHash>" + OldHash + "</adminHash></xml>", false);

            Assert.Equal(new object[] { -33.5, 151.25, OldHash }, new object[] { settings.latitude, settings.longitude, settings.AdminPasswordHash });
            Assert.Contains("Configuration file migrated to new name and format", ServiceHost.ServiceLog);
            Assert.False(File.Exists(OldPath));
            Assert.True(File.Exists(OldPath + ".old"));
        }

        [Fact]
        public void OldFileOfAnotherShapeLeavesTheDefaults()
        {
            ClientSetParams settings = StartWithOldFile("<xml><latitude>-33.5</latitude><adminHash>" + OldHash + "</adminHash></xml>", false);

            // Even the latitude in the old file is not taken, so these are the defaults of a new
            // settings file.
            Assert.Equal(new object[] { 51.485836, -2.756419, ServiceHost.AdminHash }, new object[] { settings.latitude, settings.longitude, settings.AdminPasswordHash });
        }

        [Fact]
        public void ExistingSettingsAreNotOverwrittenByTheOldFile()
        {
            ClientSetParams settings = StartWithOldFile("<xml><latitude>-33.5</latitude><longitude>151.25</longitude><adminHash>" + OldHash + "</adminHash></xml>", true);

            // 50.5, -1.25 and AdminHash come from the settings Prepare wrote, which win over the
            // old file.
            Assert.Equal(new object[] { 50.5, -1.25, ServiceHost.AdminHash }, new object[] { settings.latitude, settings.longitude, settings.AdminPasswordHash });
        }
    }
}
