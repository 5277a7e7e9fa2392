/*
 * Tests the on-screen clock and GameClock's helpers. These include template expansion, time
 * rounding and wrapping, the time-of-day and duration words, and the hide settings. Alignment with
 * clamping to the screen, resolution scaling and outlines, and dragging or middle-click resetting
 * of both displays are covered too. World.Labels lists the drawn labels in order, clock first and
 * weather label after it.
 */
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

namespace ClockDaddy.Tests
{
    public class ClockTests
    {
        [Fact]
        public void Clock_draws_its_filled_text_at_its_position_and_the_toggle_key_hides_it()
        {
            var world = new World();
            // Minute Step 15 shows 14:07 as 02:00 PM, but {bedtimein} counts from the unrounded
            // time, since 14:00 would give 3h 00m. {2} is the day.
            world.Run(@"set 1 - Clock/Clock Text={gametime} {tod} day {day} in {biome}, bed in {bedtimein}\n{silencekey}/{snoozekey} {2}",
                "set 1 - Clock/Minute Step=15", "time 14:07", "wait 1");

            var clock = World.Labels[0];
            Assert.Equal("02:00 PM Afternoon day 1 in Meadows, bed in 2h 52m\nEnd/PageDown 1", clock.text);
            // 1920 * 48% = 921.6, centred: half of the 600-pixel-wide text to the left.
            Assert.Equal(new Rect(621.6f, 0f, 600f, 48f).ToString(), clock.rect.ToString());
            // The clock's default colour is opaque white.
            Assert.Equal("FFFFFFFF", clock.color.ToString());
            Assert.Equal((24, true, "AveriaSerifLibre-Bold"), (clock.size, clock.bold, clock.font));

            // Home hides the clock, and pressing it again brings the same text back.
            world.Run("key Home");
            Assert.DoesNotContain(World.Labels, d => d.text == clock.text);
            world.Run("key Home");
            Assert.Contains(World.Labels, d => d.text == clock.text);
        }

        [Fact]
        public void Expand_fills_aliases_keys_and_new_lines()
        {
            var world = new World();
            world.Run("time 17:30");

            // The verbatim \n in the template becomes a real new line, and aliases 0 to 2 match
            // gametime, tod and day.
            Assert.Equal("05:30 PM|Evening|1|End|PageDown\nx", GameClock.Expand(@"{0}|{1}|{2}|{silencekey}|{snoozekey}\nx", world.Host.Plugin.Reminder));
            Assert.Matches(@"^\d\d:\d\d [AP]M 05:00 PM Meadows Clear$", GameClock.Expand("{3} {bedtime} {biome} {weather}", world.Host.Plugin.Reminder));
        }

        [Fact]
        public void Expand_of_a_template_without_braces_reads_nothing_from_the_world()
        {
            var world = new World();
            // With the environment gone, any read of the weather or time would fail, so passing
            // shows that a template without braces reads nothing. A null template gives "".
            EnvMan.instance = null;

            Assert.Equal("plain\ntext", GameClock.Expand(@"plain\ntext", world.Host.Plugin.Reminder));
            Assert.Equal("", GameClock.Expand(null, world.Host.Plugin.Reminder));
        }

        [Theory]
        [InlineData(17.99f, 15, "05:45 PM")]
        [InlineData(24f, 1, "12:00 AM")]
        [InlineData(9.5f, 60, "09:00 AM")]
        public void FormatTime_rounds_down_to_the_step_and_wraps_at_midnight(float hour, int step, string expected)
        {
            // The World is built only for its setup; the helper is static.
            new World();
            Assert.Equal(expected, GameClock.FormatTime(hour, step));
        }

        [Fact]
        public void A_half_typed_time_format_falls_back_and_the_clock_keeps_drawing()
        {
            var world = new World();
            // "%" alone is not a usable format, so the clock falls back to an unpadded "2:07 PM"
            // and keeps drawing.
            world.Run("set 1 - Clock/Clock Text={gametime}", "set 1 - Clock/Time Format=%", "time 14:07");

            Assert.Equal("2:07 PM", World.Labels[0].text);
        }

        [Theory]
        [InlineData(4.99f, "Night")]
        [InlineData(5f, "Morning")]
        [InlineData(12f, "Afternoon")]
        [InlineData(17f, "Evening")]
        [InlineData(21f, "Night")]
        [InlineData(-1f, "Night")]
        public void TimeOfDay_boundaries(float hour, string expected) => Assert.Equal(expected, GameClock.TimeOfDay(hour));

        [Theory]
        [InlineData(0.01f, "now")]
        [InlineData(-2f, "now")]
        [InlineData(0.75f, "45m")]
        [InlineData(1f, "1h 00m")]
        [InlineData(3.5f, "3h 30m")]
        public void Duration_boundaries(float hours, string expected) => Assert.Equal(expected, GameClock.Duration(hours));

        [Theory]
        [InlineData("1 - Clock/Hide When Map Open=true", "ui map on")]
        [InlineData("1 - Clock/Hide In Menus=true", "ui inventory on")]
        [InlineData("1 - Clock/Hide In Menus=true", "ui menu on")]
        [InlineData("1 - Clock/Hide In Menus=true", "ui store on")]
        [InlineData("1 - Clock/Hide In Menus=true", "ui text on")]
        [InlineData("1 - Clock/Hide In Menus=true", "ui console on")]
        [InlineData("1 - Clock/Hide With HUD=true", "ui hud off")]
        public void Hide_settings_hide_both_displays_only_when_on(string hideSetting, string ui)
        {
            var world = new World();
            // With the setting off, the UI state leaves both labels drawn; switching the setting
            // on then clears everything drawn.
            world.Run("set " + hideSetting.Replace("=true", "=false"), ui);
            Assert.Equal(2, World.Labels.Length);

            world.Run("set " + hideSetting);
            Assert.Empty(GUI.Drawn);
        }

        /// <summary>
        /// The 6-character text is 72 by 24 pixels. Left at 100% would start at 1920 and is pulled
        /// back to 1848. Right at 50% ends at 960. Center at 0% would start at -36 and is clamped
        /// to 0.
        /// </summary>
        [Theory]
        [InlineData("Left", "100", 1920f - 72f)]
        [InlineData("Right", "50", 960f - 72f)]
        [InlineData("Center", "0", 0f)]
        public void Alignment_offsets_the_clock_from_its_position_and_it_stays_on_screen(string alignment, string x, float left)
        {
            var world = new World();
            // Y 100% puts the bottom edge at 1080, so the top is at 1056.
            world.Run("set 1 - Clock/Clock Text=123456", "set 2 - Clock Look/Alignment=" + alignment, "set 2 - Clock Look/Position X (%)=" + x,
                "set 2 - Clock Look/Position Y (%)=100");

            Assert.Equal(new Rect(left, 1080f - 24f, 72f, 24f).ToString(), World.Labels[0].rect.ToString());
        }

        [Fact]
        public void Scale_and_outline_resize_the_text_and_draw_four_tagless_copies_around_it()
        {
            var world = new World();
            // A 2160-pixel-high screen is twice 1080, so scaling doubles the 24-point text to 48.
            world.Run("screen 1920 2160", "set 1 - Clock/Clock Text=<color=#FF0000>Hi</color>", "set 2 - Clock Look/Scale With Resolution=true",
                "set 2 - Clock Look/Outline=true");

            // The clock's four copies, then the clock itself; the weather label follows.
            var labels = World.Labels;
            // Each outline copy has its colour tags stripped and is drawn in black at alpha D9.
            Assert.All(labels.Take(4), d => Assert.Equal(("Hi", 48, "000000D9"), (d.text, d.size, d.color.ToString())));
            var main = labels[4];
            Assert.Equal("<color=#FF0000>Hi</color>", main.text);
            // The copies sit 3 pixels (1.5 at scale 2) left, right, above and below the text.
            Assert.Equal(new[] { (-3f, 0f), (3f, 0f), (0f, -3f), (0f, 3f) },
                labels.Take(4).Select(d => (d.rect.x - main.rect.x, d.rect.y - main.rect.y)));
        }

        [Fact]
        public void Dragging_moves_each_display_and_saves_its_position_a_middle_click_resets_it()
        {
            var world = new World();
            // The drag moves the clock 300 right and 200 down. X is (921.6+300)/1920, about
            // 63.62%, and Y is 200/1080, about 18.52%.
            world.Run("cursor on", "drag 921 20 1221 220");

            Assert.Equal((63.62f, 18.52f), Saved("2 - Clock Look"));
            // The centre, not the left edge, lands at 1221.6, checked to one decimal place.
            Assert.Equal(1221.6f, World.Labels[0].rect.x + World.Labels[0].rect.width / 2f, 1);

            // The weather icon starts at 70% (1344 px); moving 390 left gives 954/1920, about
            // 49.69%, and moving 530 down gives 49.07%.
            world.Run("drag 1350 10 960 540");
            Assert.Equal((49.69f, 49.07f), Saved("5 - Weather Icon"));

            // Middle-clicking each display where it now sits restores the defaults of 48%/0% and
            // 70%/0%.
            world.Run("middle 1221 220", "middle 954 535");
            Assert.Equal((48f, 0f), Saved("2 - Clock Look"));
            Assert.Equal((70f, 0f), Saved("5 - Weather Icon"));
        }

        /// <summary>
        /// Reads both saved percentages back from the config file, rounded to two decimals.
        /// </summary>
        private static (float, float) Saved(string section) =>
            ((float)System.Math.Round(float.Parse(World.Saved(section, "Position X (%)")), 2),
             (float)System.Math.Round(float.Parse(World.Saved(section, "Position Y (%)")), 2));

        [Fact]
        public void With_the_cursor_locked_nothing_moves_and_no_frame_is_drawn()
        {
            var world = new World();
            world.Run("cursor on");
            // A free cursor draws eight white-texture quads around the two displays.
            Assert.Equal(8, GUI.Drawn.Count(d => d.image?.name == "white"));

            // A locked cursor ignores the drag and the middle click, so X stays at its saved 48.
            world.Run("cursor off", "drag 921 20 1221 220", "middle 1350 10");
            Assert.DoesNotContain(GUI.Drawn, d => d.image?.name == "white");
            Assert.Equal("48", World.Saved("2 - Clock Look", "Position X (%)"));
        }
    }
}
