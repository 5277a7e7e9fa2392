/*
 * Tests plugin start-up. A normal load binds all six config sections into a file, logs the loaded
 * line and points the icon and sound override folders beside the plugin. An old-named settings
 * file is moved only when no current one exists. A dedicated server writes no config, draws
 * nothing and only sends the sleeping count.
 */
using System.IO;
using Xunit;

namespace ClockDaddy.Tests
{
    public class LoadTests
    {
        [Fact]
        public void Load_binds_every_section_into_the_file_and_logs_the_loaded_line()
        {
            var world = new World();

            var cfg = File.ReadAllText(World.ConfigPath);
            foreach (var section in new[] { "1 - Clock", "2 - Clock Look", "3 - Bedtime Reminder", "4 - Blink", "5 - Weather Icon", "6 - Hotkeys" })
                Assert.Contains("[" + section + "]", cfg);
            // The default bedtime is written into the new file.
            Assert.Contains("Bedtime = 5:00 PM", cfg);
            Assert.Contains("[Info:ClockDaddy] ClockDaddy 0.4.0 loaded. Press F1 (Configuration Manager) to set it up.", world.Output);
            Assert.NotNull(world.Host.Plugin.Reminder);
            Assert.Equal(Path.Combine(World.PluginDir, "icons"), WeatherIcons.OverrideDir);
            Assert.Equal(Path.Combine(World.PluginDir, "sounds"), Chime.CustomDir);
        }

        /// <summary>
        /// Holds two non-default values, so the test can tell whether the old file's settings took
        /// effect.
        /// </summary>
        private const string OldSettings = "[2 - Clock Look]\nFont Size = 40\n\n[3 - Bedtime Reminder]\nBedtime = 9:00 PM\n";

        [Fact]
        public void Old_settings_file_is_moved_and_its_values_are_used()
        {
            // With no current file, the old one is renamed, and its 9:00 PM bedtime and font size
            // 40 apply.
            var world = new World(oldConfig: OldSettings);

            Assert.Contains("Moved settings from com.zallevel.clockdaddy.cfg to com.braderix.clockdaddy.cfg.", world.Output);
            Assert.False(File.Exists(Path.Combine(BepInEx.Paths.ConfigPath, "com.zallevel.clockdaddy.cfg")));
            world.Run("set 1 - Clock/Clock Text=bed at {bedtime}");
            Assert.Equal("bed at 09:00 PM", World.Labels[0].text);
            Assert.Equal(40, World.Labels[0].size);
        }

        [Fact]
        public void Old_settings_file_stays_put_beside_a_current_one()
        {
            // When both files exist, the current one wins unchanged: its own font size stays, and
            // the old bedtime is not merged in, so the default 5:00 PM remains.
            var world = new World(oldConfig: OldSettings, config: "[2 - Clock Look]\nFont Size = 30\n");

            Assert.DoesNotContain("Moved settings", world.Output);
            Assert.True(File.Exists(Path.Combine(BepInEx.Paths.ConfigPath, "com.zallevel.clockdaddy.cfg")));
            Assert.Equal("30", World.Saved("2 - Clock Look", "Font Size"));
            Assert.Equal("5:00 PM", World.Saved("3 - Bedtime Reminder", "Bedtime"));
        }

        [Fact]
        public void Dedicated_server_binds_nothing_and_only_sends_the_sleeping_count()
        {
            var world = new World("--server");
            // The two counts given to the others command come out in the opposite order in the RPC
            // line.
            var log = world.Run("others 3 1", "wait 1");

            Assert.Contains("ClockDaddy 0.4.0 loaded on a dedicated server: sleeping count only.", world.Output);
            // No config file is created on the server.
            Assert.False(File.Exists(World.ConfigPath));
            Assert.Contains("rpc CD_Sleep 1 3", log);
            Assert.Empty(UnityEngine.GUI.Drawn);
        }
    }
}
