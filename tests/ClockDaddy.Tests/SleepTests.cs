/*
 * Drives a scripted World and checks the sleeping count in the clock label and the logged CD_Sleep
 * calls. When the world runs as server the count comes over rpc; a client counts locally, marking
 * unknown players with a plus. A server count that goes 15 seconds without a refresh yields to the
 * local one.
 */
using Xunit;

namespace ClockDaddy.Tests
{
    public class SleepTests
    {
        /// <summary>
        /// Runs first in every test so that Labels[0] shows the sleeping count.
        /// </summary>
        private const string ShowCount = "set 1 - Clock/Clock Text={sleeping}";

        [Fact]
        public void Server_count_reaches_the_clock_with_the_sleeping_line_while_anyone_is_in_bed()
        {
            var world = new World();
            var log = world.Run(ShowCount, "others 4 2", "wait 2");

            Assert.Contains("rpc CD_Sleep 2 5", log);
            // The total is the four others plus the local player, and while anyone sleeps the
            // label repeats the count with " sleeping" on a second line.
            Assert.Equal("2/5\n2/5 sleeping", World.Labels[0].text);
            world.Run("player inbed", "wait 2");
            Assert.Equal("3/5\n3/5 sleeping", World.Labels[0].text);
            world.Run("player awake", "others 4 0", "wait 2");
            // With nobody in bed only the bare count line remains.
            Assert.Equal("0/5", World.Labels[0].text);
        }

        [Theory]
        [InlineData("others 4 1 2", "1+/5")]
        [InlineData("others 4 1", "1/5")]
        public void Without_the_server_the_count_is_local_and_marks_players_out_of_reach(string others, string expected)
        {
            var world = new World("--client");
            var log = world.Run(ShowCount, others, "wait 2");

            Assert.DoesNotContain("rpc", log);
            Assert.Equal(expected + "\n" + expected + " sleeping", World.Labels[0].text);
        }

        [Fact]
        public void A_connected_player_without_a_character_yet_is_unknown_not_awake()
        {
            var world = new World("--client");
            world.Run(ShowCount, "others 2");
            // The added entry has no character, so the total becomes 4 and the count gains a plus
            // rather than treating that player as awake.
            ZNet.instance.m_players.Add(new ZNet.PlayerInfo());

            world.Run("player inbed");
            Assert.Equal("1+/4\n1+/4 sleeping", World.Labels[0].text);
        }

        [Fact]
        public void A_count_not_refreshed_for_15_seconds_gives_way_to_the_local_count()
        {
            var world = new World();
            world.Run(ShowCount, "others 2 1", "wait 2");
            // No more sends arrive after this, so the last server count (1/3) holds through 14
            // seconds and gives way to the local 2/3 once 15 have passed.
            ZNet.instance.m_isServer = false;

            world.Run("others 2 2", "wait 12");
            Assert.StartsWith("1/3\n", World.Labels[0].text);
            world.Run("wait 3");
            Assert.StartsWith("2/3\n", World.Labels[0].text);
        }

        [Fact]
        public void Server_sends_on_a_change_and_every_5_seconds_and_nothing_with_nobody_online()
        {
            var world = new World("--server");
            Assert.DoesNotContain("rpc", world.Run("wait 2"));

            // A change is sent within a second, nothing follows for 3.5 seconds, and the periodic
            // send lands about 5 seconds after the first.
            Assert.Equal(1, World.Count(world.Run("others 3 1", "wait 1"), "rpc CD_Sleep 1 3"));
            Assert.DoesNotContain("rpc", world.Run("wait 3.5"));
            Assert.Equal(1, World.Count(world.Run("wait 1.5"), "rpc CD_Sleep 1 3"));
            Assert.Equal(1, World.Count(world.Run("others 3 2", "wait 1"), "rpc CD_Sleep 2 3"));
        }
    }
}
