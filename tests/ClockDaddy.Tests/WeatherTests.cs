/*
 * Checks the next-weather forecast: the icon and label drawn for the coming environment, the day
 * or night variant of clear, overrides by where the player stands, and the cases that draw
 * nothing. It also checks that forecasting restores Unity's shared random state and that icon
 * files beside the plugin replace the bundled ones. The pure helpers Classify, DisplayName and
 * Countdown are tested on their own.
 */
using System;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

namespace ClockDaddy.Tests
{
    public class WeatherTests
    {
        [Fact]
        public void Icon_and_label_forecast_the_weather_that_comes()
        {
            var world = new World();
            // Three environments of equal weight, so the forecast can change from one round to the
            // next.
            world.Run("set 3 - Bedtime Reminder/Reminder Enabled=false", "set 1 - Clock/Clock Text={weather}", "envs Clear*1 Rain*1 ThunderStorm*1", "wait 1");
            // Keys are display names, and clear maps to a prefix only because its icon name goes
            // on to a day or night variant.
            var icons = new System.Collections.Generic.Dictionary<string, string> { { "Clear", "ClockDaddy_clear_" }, { "Rain", "ClockDaddy_rain" }, { "Thunderstorm", "ClockDaddy_storm" } };

            // Each round waits until one second past the countdown, so the forecast made at the
            // start of the round must be the weather that follows.
            for (int i = 0; i < 4; i++)
            {
                string next = Weather.DisplayName(Weather.NextEnv);
                var icon = GUI.Drawn.Single(d => d.image != null);
                Assert.StartsWith(icons[next], icon.image.name);
                Assert.Equal(next + " in " + Weather.Countdown(Weather.SecondsUntilChange), World.Labels[1].text);
                // The icon is drawn at x 1344 and is 36 by 36.
                Assert.Equal(new Rect(1344f, 0f, 36f, 36f).ToString(), icon.rect.ToString());

                world.Run("wait " + (Weather.SecondsUntilChange + 1));
                Assert.Equal(next, World.Labels[0].text);
            }
        }

        [Fact]
        public void Forecasting_leaves_the_shared_random_state_as_it_was()
        {
            var world = new World();
            // A fixed seed makes the before-and-after comparison exact, so any draw the forecast
            // leaves unrestored fails the test.
            UnityEngine.Random.InitState(12345);
            var before = UnityEngine.Random.state;

            world.Run("wait 1");
            Assert.NotNull(Weather.NextEnv);
            Assert.Equal(before, UnityEngine.Random.state);
        }

        [Theory]
        [InlineData("8:00", "clear_day")]
        [InlineData("20:00", "clear_night")]
        public void Clear_is_day_or_night_as_the_next_period_starts(string time, string icon)
        {
            var world = new World();
            // With only Clear possible, the icon depends only on the hour: 8:00 gives the day
            // variant and 20:00 the night one.
            world.Run("envs Clear", "time " + time, "wait 1");

            Assert.Equal("ClockDaddy_" + icon, GUI.Drawn.Single(d => d.image != null).image.name);
        }

        [Theory]
        [InlineData("0", "Clear")]
        [InlineData("-7000", "Ashlands_ashrain")]
        [InlineData("7000", "Twilight_Snow")]
        public void Ashlands_and_deep_north_overrides_replace_the_pick_where_the_player_stands(string z, string expected)
        {
            var world = new World();
            // The weight-zero entries are never picked at random, so they come up only as the
            // override for the player's position: z -7000 gives ash rain, 7000 gives snow, and 0
            // keeps Clear.
            world.Run("envs Clear Ashlands_ashrain*0@ash Twilight_Snow*0@north", "pos 0 " + z, "wait 1");

            Assert.Equal(expected, Weather.NextEnv);
        }

        [Theory]
        [InlineData("forced Crypt")]
        [InlineData("set 5 - Weather Icon/Show Next Weather Icon=false")]
        public void Nothing_is_drawn_where_the_weather_is_forced_or_the_icon_is_off(string setup)
        {
            var world = new World();
            world.Run("set 1 - Clock/Clock Text={nextweather}", setup, "wait 1");

            Assert.DoesNotContain(GUI.Drawn, d => d.image != null);
            Assert.Single(World.Labels);
            // A single label means the weather label was not drawn, and a forced environment shows
            // as "?" in the clock text.
            if (setup.StartsWith("forced")) Assert.Equal("?", World.Labels[0].text);
        }

        [Fact]
        public void An_icon_file_beside_the_plugin_replaces_the_bundled_one_and_a_broken_one_leaves_none()
        {
            // snowstorm and dark are drawn by no other test, so neither is cached yet.
            var dir = Directory.CreateDirectory(Path.Combine(World.PluginDir, "icons")).FullName;
            // These bytes become snowstorm.png, and the drawn width of 32 below proves this file
            // was used rather than the bundled icon.
            var png = new byte[] { 137, 80, 78, 71, 13, 10, 26, 10, 0, 0, 0, 13, 73, 72, 68, 82, 0, 0, 0, 32, 0, 0, 0, 32, 8, 6, 0, 0, 0 };
            File.WriteAllBytes(Path.Combine(dir, "snowstorm.png"), png);
            // Text that is not an image, so loading it fails and no dark icon is drawn.
            File.WriteAllText(Path.Combine(dir, "dark.png"), "no png");
            try
            {
                var world = new World();
                world.Run("envs SnowStorm", "wait 1");
                Assert.Equal((32, "Snowstorm in"), (GUI.Drawn.Single(d => d.image != null).image.width, World.Labels[1].text.Substring(0, 12)));

                world.Run("envs Darklands_dark", "wait 1", "set 5 - Weather Icon/Label=");
                Assert.DoesNotContain(GUI.Drawn, d => d.image != null);
                world.Run("set 5 - Weather Icon/Label={nextweather}");
                Assert.Equal("Dark", World.Labels[1].text);
                // With no icon, the label takes the icon's place at x 1344 and is sized 40 by 20.
                Assert.Equal(new Rect(1344f, 0f, 40f, 20f).ToString(), World.Labels[1].rect.ToString());
            }
            finally
            {
                // Removing the folder keeps later tests on the bundled icons.
                Directory.Delete(dir, true);
            }
        }

        /// <summary>
        /// The cases pin the order of checks: Twilight_SnowStorm must be Snowstorm rather than
        /// Storm or Snow, GDKing and Fog fall under Mist, and both Crypt and an empty name give
        /// Unknown.
        /// </summary>
        [Theory]
        [InlineData("ThunderStorm", WeatherKind.Storm)]
        [InlineData("Ashlands_SeaStorm", WeatherKind.Storm)]
        [InlineData("Twilight_SnowStorm", WeatherKind.Snowstorm)]
        [InlineData("Twilight_Snow", WeatherKind.Snow)]
        [InlineData("Ashlands_ashrain", WeatherKind.AshRain)]
        [InlineData("LightRain", WeatherKind.LightRain)]
        [InlineData("Mistlands_rain", WeatherKind.Rain)]
        [InlineData("DeepForest_Mist", WeatherKind.Mist)]
        [InlineData("GDKing", WeatherKind.Mist)]
        [InlineData("Fog", WeatherKind.Mist)]
        [InlineData("Darklands_dark", WeatherKind.Dark)]
        [InlineData("Heath_clear", WeatherKind.Clear)]
        [InlineData("Crypt", WeatherKind.Unknown)]
        [InlineData("", WeatherKind.Unknown)]
        public void Classify_checks_names_in_order(string env, WeatherKind kind) => Assert.Equal(kind, Weather.Classify(env));

        /// <summary>
        /// Known names come from a table, such as GDKing becoming "Elder's Fog". Other names are
        /// split at an underscore or a lower-to-upper change, as in "Plains Heat Wave". A run of
        /// capitals such as ABCStorm stays whole, and null gives "?".
        /// </summary>
        [Theory]
        [InlineData("GDKing", "Elder's Fog")]
        [InlineData("LightRain", "Light Rain")]
        [InlineData("SunkenCrypt", "Crypt")]
        [InlineData("Plains_heatWave", "Plains Heat Wave")]
        [InlineData("ABCStorm", "ABCStorm")]
        [InlineData(null, "?")]
        public void DisplayName_uses_the_table_else_splits_words(string env, string expected) => Assert.Equal(expected, Weather.DisplayName(env));

        /// <summary>
        /// Seconds round up before formatting, so 847.2 becomes 848 (14m 08s) and 59.1 becomes 60
        /// (1m 00s). Under a minute only seconds show, and negative input gives 0s.
        /// </summary>
        [Theory]
        [InlineData(847.2f, "14m 08s")]
        [InlineData(59.1f, "1m 00s")]
        [InlineData(47f, "47s")]
        [InlineData(-3f, "0s")]
        public void Countdown_rounds_up_to_whole_seconds(float seconds, string expected) => Assert.Equal(expected, Weather.Countdown(seconds));
    }
}
