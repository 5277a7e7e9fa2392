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
            Assert.Contains("Bedtime = 5:00 PM", cfg);
            Assert.Contains("[Info:ClockDaddy] ClockDaddy 0.4.0 loaded. Press F1 (Configuration Manager) to set it up.", world.Output);
            Assert.NotNull(world.Host.Plugin.Reminder);
            var dir = Path.GetDirectoryName(typeof(ClockDaddyPlugin).Assembly.Location);
            Assert.Equal(Path.Combine(dir, "icons"), WeatherIcons.OverrideDir);
            Assert.Equal(Path.Combine(dir, "sounds"), Chime.CustomDir);
        }
    }
}
