/*
 * Checks that loading the plugin writes all seven settings to its config file with their defaults
 * and patches WorldLoader.LoadUnload under the "EndlessSave" owner. It then checks that destroying
 * the plugin object removes that patch and that reloading reads the config from disk.
 */
using System.IO;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace EndlessSave.Tests
{
    public class StartTests : GameWorld
    {
        [Fact]
        public void Loading_binds_the_seven_settings_and_patches_the_game_until_the_plugin_is_destroyed()
        {
            string[] lines = File.ReadAllLines(ConfigPath);
            Assert.Equal(new[]
            {
                "AutoSecureBreakRooms = True", "AllowSaveAnywhere = False", "AutoSaveOnEnterBreakRoom = False",
                "RequireDiskToSecureZone = False", "EnableDiskSavesInEndless = True", "AllowInIronKnuckle = False",
                "DeleteSessionOnLoad = False",
            }, lines.Where(l => l.Contains(" = ")));
            var loadUnload = AccessTools.Method(typeof(WorldLoader), "LoadUnload");
            Assert.Contains("EndlessSave", Harmony.GetPatchInfo(loadUnload).Owners);

            // One value is changed on disk before the reload, so the final check proves settings
            // are read from the file.
            File.WriteAllLines(ConfigPath, lines.Select(l => l == "AllowSaveAnywhere = False" ? "AllowSaveAnywhere = True" : l));
            Object.Destroy(PluginObject);
            Assert.Empty(Harmony.GetPatchInfo(loadUnload).Owners);
            LoadPlugin();
            Assert.True(EndlessSaveConfig.AllowSaveAnywhere.Value);
        }
    }
}
