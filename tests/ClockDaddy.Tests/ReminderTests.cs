/*
 * Tests the bedtime reminder's night window and its pings. The heads-up warning, repeats, blinking
 * and snooze or silence are covered, as are what stops the reminder: bed, a nap, death, unusable
 * beds and having no bed. The hotkeys, the settings-window buttons and text-input focus, which
 * blocks every hotkey, are tested too. Each test builds a fresh World, and log lines carry the
 * game time.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace ClockDaddy.Tests
{
    public class ReminderTests
    {
        private const string Bed = "3 - Bedtime Reminder/";
        private const string Ping = "message Center: Time for bed.";
        private const string HeadsUp = "message Center: Head for bed soon.";

        [Fact]
        public void Reminder_warns_once_pings_at_bedtime_blinks_repeats_and_stops_in_bed()
        {
            var world = new World();
            // Starting at 16:30 and waiting crosses both the heads-up time and the default 5:00 PM
            // bedtime.
            var log = world.Run("time 16:30", "wait 40");

            Assert.Equal(1, World.Count(log, HeadsUp));
            Assert.Contains("17:00  sound ClockDaddy_Chime 1ch 44100Hz 1.60s volume 0.70", log);
            Assert.Contains("17:00  " + Ping, log);
            Assert.EndsWith("\nBEDTIME  (PageDown snooze, End silence)", World.Labels[0].text);
            // Sampling the colour 20 times, 0.05 apart, catches both phases of the blink.
            var colors = Enumerable.Range(0, 20).Select(_ => { world.Run("wait 0.05"); return World.Labels[0].color.ToString(); }).Distinct();
            Assert.Equal(new[] { "FF5933FF", "FFFFFFFF" }, colors.OrderBy(c => c));

            Assert.Equal(1, World.Count(world.Run("wait 120"), Ping));
            // Once the player has been in bed, no further pings come that night, even after
            // getting up.
            Assert.DoesNotContain("Time for bed", world.Run("player inbed", "wait 130", "player awake", "wait 130"));
            Assert.DoesNotContain("BEDTIME", World.Labels[0].text);
        }

        /// <summary>
        /// The window includes bedtime and excludes give-up time, wrapping past midnight. When both
        /// are equal, it is active late in the evening but not after midnight.
        /// </summary>
        [Theory]
        [InlineData("5:00 PM", "10:00 PM", "21:59", true)]
        [InlineData("5:00 PM", "10:00 PM", "22:00", false)]
        [InlineData("10:00 PM", "2:00 AM", "1:59", true)]
        [InlineData("10:00 PM", "2:00 AM", "2:00", false)]
        [InlineData("10:00 PM", "2:00 AM", "21:59", false)]
        [InlineData("5:00 PM", "5:00 PM", "23:59", true)]
        [InlineData("5:00 PM", "5:00 PM", "0:30", false)]
        public void The_window_runs_from_bedtime_to_give_up(string bedtime, string giveUp, string time, bool active)
        {
            var world = new World();
            world.Run("set " + Bed + "Bedtime=" + bedtime, "set " + Bed + "Give Up At=" + giveUp, "time " + time);

            Assert.Equal(active, world.Host.Plugin.Reminder.Active);
        }

        [Fact]
        public void A_window_across_midnight_belongs_to_the_night_it_started()
        {
            var world = new World();
            // Repeat 0 means a single ping per night.
            world.Run("set " + Bed + "Bedtime=10:00 PM", "set " + Bed + "Give Up At=2:00 AM", "set " + Bed + "Repeat Every (seconds)=0");

            // Crossing 22:00 gives one ping, and the window keeps holding past midnight into day
            // 2. Setting 21:59 again then starts that day's night and pings once.
            Assert.Equal(1, World.Count(world.Run("time 21:59", "wait 2", "wait 150"), Ping));
            Assert.Equal(2, world.Host.Env.GetDay());
            Assert.Equal(1, World.Count(world.Run("time 21:59", "wait 2"), Ping));
        }

        /// <summary>
        /// With 120s and 3, pings come at 0s plus three repeats, 4 in all. Max 0 means no cap: 0,
        /// 120, 240, 360 and 480 give 5. Interval 0 gives 1.
        /// </summary>
        [Theory]
        [InlineData("120", "3", 4)]
        [InlineData("120", "0", 5)]
        [InlineData("0", "3", 1)]
        public void Repeats_follow_the_interval_up_to_max_repeats(string every, string max, int pings)
        {
            var world = new World();
            world.Run("set " + Bed + "Repeat Every (seconds)=" + every, "set " + Bed + "Max Repeats=" + max);

            Assert.Equal(pings, World.Count(world.Run("time 17:00", "wait 590"), Ping));
        }

        [Fact]
        public void Silence_holds_past_midnight_and_ends_with_the_night()
        {
            var world = new World();
            // Silencing at 15:00, before the window, still covers the heads-up, the ping and the
            // time after midnight. The next evening's 17:00 pings again.
            var log = world.Run("time 15:00", "key End", "time 16:50", "wait 30", "time 23:00", "wait 150");

            Assert.Contains("silenced for tonight", log);
            Assert.DoesNotContain(Ping, log);
            Assert.DoesNotContain(HeadsUp, log);
            Assert.Contains(Ping, world.Run("time 17:00"));
        }

        [Fact]
        public void A_nap_in_the_afternoon_counts_for_tonight_only()
        {
            var world = new World();
            // Being in bed at 14:00 counts as having slept for the coming evening, but day 2 pings
            // as usual.
            world.Run("time 14:00", "player inbed", "player awake");

            Assert.DoesNotContain("for bed", world.Run("time 16:30", "time 17:00", "wait 130"));
            Assert.Contains(Ping, world.Run("day 2", "time 17:00"));
        }

        /// <summary>
        /// The rows are: heads-up off, heads-up time equal to bedtime, in bed, dead, and silenced.
        /// </summary>
        [Theory]
        [InlineData("set " + Bed + "Heads-Up Ping=false")]
        [InlineData("set " + Bed + "Heads-Up Time=5:00 PM")]
        [InlineData("player inbed")]
        [InlineData("player dead")]
        [InlineData("key End")]
        public void No_heads_up_when_off_not_before_bedtime_in_bed_dead_or_silenced(string setup)
        {
            var world = new World();
            world.Run("time 15:59", setup);

            Assert.DoesNotContain("Head for bed", world.Run("wait 60"));
        }

        [Fact]
        public void The_reminder_holds_while_dead_or_while_beds_cannot_be_used()
        {
            var world = new World();
            // Being dead holds the ping, and so do beds being off after respawning; turning beds
            // on releases it at once.
            Assert.DoesNotContain("for bed", world.Run("player dead", "beds off", "time 17:00", "player awake", "wait 1"));
            Assert.Contains(Ping, world.Run("beds on"));

            world = new World();
            // With the bed check off, unusable beds no longer hold the ping.
            Assert.Contains(Ping, world.Run("set " + Bed + "Only When Bed Is Usable=false", "beds off", "time 17:00"));
        }

        [Fact]
        public void Without_a_bed_of_ones_own_there_is_one_joke_and_no_reminder()
        {
            var world = new World();
            // Without a bed of the player's own, the joke appears once, on day 1, and never again
            // on day 2; no sound plays.
            var log = world.Run("home off", "time 16:30", "wait 40", "day 2", "time 16:30", "wait 40");

            Assert.Equal(1, World.Count(log, "message Center: A real Viking would have a bed by now."));
            Assert.Contains("day 1 16:30  message Center: A real Viking", log);
            Assert.DoesNotContain("sound", log);
        }

        [Theory]
        [InlineData("None", null)]
        [InlineData("TopLeft", "message TopLeft: Time for bed.")]
        public void Message_style_places_or_drops_the_message(string style, string expected)
        {
            var world = new World();
            // The style only moves or drops the message; the chime plays either way.
            var log = world.Run("set " + Bed + "Message Style=" + style, "time 17:00");

            Assert.Contains("sound ClockDaddy_Chime", log);
            Assert.Equal(expected, log.Split('\n').Select(l => l.Trim()).Where(l => l.Contains("message")).Select(l => l.Substring(l.IndexOf("message"))).SingleOrDefault());
        }

        [Fact]
        public void Hotkeys_snooze_silence_and_toggle_the_alarm()
        {
            var world = new World();
            // Snoozing with no active ping only reports that there is nothing to snooze.
            Assert.Contains("message TopLeft: ClockDaddy: nothing to snooze.", world.Run("key PageDown"));

            world.Run("set " + Bed + "Repeat Every (seconds)=0", "time 17:00");
            // Snooze lasts 180 seconds: nothing at 179, a ping by 181.
            Assert.Contains("message TopLeft: ClockDaddy: snoozed for 3m 00s.", world.Run("key PageDown"));
            Assert.DoesNotContain(Ping, world.Run("wait 179"));
            Assert.Contains(Ping, world.Run("wait 2"));

            Assert.Contains("silenced for tonight", world.Run("key End"));
            Assert.Contains("bedtime reminder back on", world.Run("key End"));
            // Control+End turns the alarm off, saves that to the config and clears tonight's
            // silence.
            var log = world.Run("key LeftControl+End");
            Assert.Equal("message TopLeft: ClockDaddy: alarm off", log.Trim().Substring(log.Trim().IndexOf("message")));
            Assert.Equal("false", World.Saved("3 - Bedtime Reminder", "Reminder Enabled"));
            Assert.False(world.Host.Plugin.Reminder.SilencedTonight);
            Assert.DoesNotContain("Time for bed", world.Run("wait 300"));
        }

        [Theory]
        [InlineData("ui chat on")]
        [InlineData("ui console on")]
        [InlineData("ui text on")]
        public void Hotkeys_do_nothing_while_typing(string focus)
        {
            var world = new World();
            // Every hotkey, Home included, is ignored while a chat, console or text field has
            // focus, so the clock stays enabled.
            var log = world.Run("time 17:00", focus, "key PageDown", "key End", "key LeftControl+End", "key Home");

            Assert.DoesNotContain("ClockDaddy:", log);
            Assert.True(Settings.ClockEnabled.Value);
        }

        [Fact]
        public void Test_row_buttons_ping_snooze_silence_and_toggle_the_alarm()
        {
            var world = new World();
            world.Run("settings open");
            // The settings window adds these four buttons to its test row, and their labels follow
            // state.
            Assert.Equal(new[] { "Test Ping", "Snooze", "Silence Tonight", "Alarm: ON" }, GUI.Drawn.Where(d => d.button).Select(d => d.text));

            var log = world.Run("button Test Ping");
            Assert.Contains("sound ClockDaddy_Chime", log);
            Assert.Contains(Ping, log);
            Assert.Contains("nothing to snooze", world.Run("button Snooze"));
            Assert.Contains("silenced for tonight", world.Run("button Silence Tonight"));
            Assert.Contains("bedtime reminder back on", world.Run("button Un-silence Tonight"));
            Assert.Contains("alarm off", world.Run("button Alarm: ON"));
            Assert.Contains("alarm on", world.Run("button Alarm: OFF"));

            // With no local player, Test Ping still plays the sound but shows no message.
            Player.m_localPlayer = null;
            log = world.Run("button Test Ping");
            Assert.Contains("sound ClockDaddy_Chime", log);
            Assert.DoesNotContain("message", log);
        }

        [Fact]
        public void Typing_in_the_settings_window_makes_the_game_see_a_text_input()
        {
            // InputGuard finds Configuration Manager once a process, so this is the one test that gives focus.
            var world = new World();
            // Typing only counts as text input while the settings window is open.
            world.Run("time 17:00", "set 1 - Clock/Hide In Menus=true", "settings typing");
            Assert.False(TextInput.IsVisible());

            // Open and typing, the game sees a text input, all hotkeys are blocked and Hide In
            // Menus hides both displays.
            var log = world.Run("settings open", "key End", "key PageDown", "key LeftControl+End", "key Home");
            Assert.True(TextInput.IsVisible());
            Assert.DoesNotContain("ClockDaddy:", log);
            Assert.Empty(World.Labels);

            // Closing the window restores both the hotkeys and the displays.
            Assert.Contains("silenced for tonight", world.Run("settings close", "key End"));
            Assert.NotEmpty(World.Labels);
        }
    }
}
