/*
 * One test per job of the plug-in, played through the example on the stand-ins.
 */
using System.Linq;
using BoplFixedMath;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace RiftRush.Tests
{
    public class JobTests : Round
    {
        /// <summary>
        /// Six lines alternating 8 and 9; in Program.Run each digit is one key press in its own
        /// frame.
        /// </summary>
        private static readonly string[] OpenPanel = { "8", "9", "8", "9", "8", "9" };
        /// <summary>
        /// A vector of whole units, for comparing with slime velocities and positions.
        /// </summary>
        private static Vec2 V(long x, long y) => new Vec2((Fix)x, (Fix)y);
        /// <summary>
        /// A point on the panel's card i (1330×850 puts the panel at 864, 183).
        /// </summary>
        private static string Card(int i) => "click " + (889 + i % 2 * 207) + "," + (297 + i / 2 * 81);

        [Fact]
        public void LoadPatchesTheGameAndLogs()
        {
            // Names are sorted before comparing, so the assertion fixes the exact set of eight
            // patched methods, not their order.
            string[] patched = new Harmony(Plugin.Id).GetPatchedMethods().Select(m => m.DeclaringType.Name + "." + m.Name).ToArray();
            Assert.Equal(new[] { "GameSessionHandler.SpawnPlayers", "GameSessionHandler.UpdateSim", "Host.CurrentInputAsPacket",
                "InputUpdater.OnAbility0", "InputUpdater.OnAbility1", "InputUpdater.OnAbility2",
                "Player.OverrideInputWithNetworkInput", "SlimeController.UpdateSim" }, patched.OrderBy(n => n));
            Assert.Contains("[Info] Rift Rush 1.0.0 loaded.", Log.ToString());
            Assert.True(Plugin.enabled);
        }

        [Fact]
        public void RoundSortsTheRosterAndDrivesThisMachinesPlayer()
        {
            // Player 3 is listed first, so Program.Round makes it the keyboard player: q moves
            // slime 3 while slime 1, first in the sorted Arena, stays still.
            Play("round 3 1 2", "q");
            Assert.Equal(new[] { 1, 2, 3 }, Arena.All.Select(p => p.Id));
            Assert.Equal(V(0, 20), Slime(3).body.Velocity);
            Assert.Equal(V(0, 0), Slime(1).body.Velocity);
        }

        [Theory]
        [InlineData("round 1 1")]
        [InlineData("round 1 2 3 4 5")]
        public void BadRosterLeavesTheRoundWithoutPowers(string round)
        {
            // A repeated id and a roster of five both leave no Arena, and q then moves nothing.
            Play(round, "q");
            Assert.Null(Arena);
            Assert.Equal(V(0, 0), Slime(1).body.Velocity);
        }

        [Fact]
        public void PowersActOnTheSlimes()
        {
            // With aim (1, 0) q gives (20, 0); the roster test, with no aim set, got (0, 20).
            Play("round 1 2", "aim 1 0", "q");
            Assert.Equal(V(20, 0), Slime(1).body.Velocity);
            Play("e");
            // The first e stores this spot; the second e, after r and f have moved things, must
            // bring slime 1 back to it exactly.
            Vec2 mark = Slime(1).body.position;
            Play("r");
            Assert.True(Slime(2).body.Velocity.x > Fix.Zero);
            Play("f");
            Assert.True(Slime(1).body.position.x > Slime(2).body.position.x);
            Play("e");
            Assert.Equal(mark, Slime(1).body.position);
        }

        [Fact]
        public void RefusalsShowAsTips()
        {
            // Opening the panel needs no round; picking a trick without one shows a tip.
            Play(OpenPanel);
            Play("1");
            Assert.True(Shows("Start a round to use powers"));
            Play("esc", "round 1", "f");
            Assert.True(Shows("No available target"));
            Play("round 1 2", "q", "q");
            Assert.True(Shows("Recharging"));
            Slime(1).state = SlimeController.State.Frozen;
            Play("e");
            Assert.True(Shows("Wait for your slime to be free"));
        }

        [Fact]
        public void PanelTogglesAndPicksTricksByKeyAndClick()
        {
            Play("round 1 2");
            Play(OpenPanel);
            Assert.True(Shows("ROUND CONTROLS"));
            // Key 1 and a click on card 1 pick two tricks; the blank line adds one idle frame
            // after the click.
            Play("1", Card(1), "");
            Assert.True(Arena.Find(1).Overcharge && Arena.Find(1).Jetpack);
            Play("0");
            Assert.False(Arena.Find(1).Overcharge || Arena.Find(1).Jetpack);
            Play("esc");
            Assert.False(Shows("ROUND CONTROLS"));
            Play(OpenPanel);
            // A click at this point, away from the cards, closes the panel too.
            Play("click 1250,210");
            Assert.False(Shows("ROUND CONTROLS"));
        }

        [Fact]
        public void OverchargeKeepsTheGamesAbilitiesReady()
        {
            Play("round 1 2");
            // Called directly, as the game's binding would; ability 1's cooldown of 2 is not over
            // one frame later.
            InputUpdater.OnAbility1();
            Play("");
            Assert.False(Slime(1).AbilityReady(1));
            Play(OpenPanel);
            // Key 1 turns on the trick read as Overcharge, and with it the ability is ready again
            // the next frame.
            Play("1", "esc");
            InputUpdater.OnAbility1();
            Play("");
            Assert.True(Slime(1).AbilityReady(1));
        }

        [Fact]
        public void JetpackLiftsWhileJumpIsHeld()
        {
            Play("round 1 2");
            Play(OpenPanel);
            Play("2", "esc");
            Assert.Equal(V(0, 0), Slime(1).body.Velocity);
            // Space is held for this one line only, and lifts the slime to (0, 8).
            Play("space");
            Assert.Equal(V(0, 8), Slime(1).body.Velocity);
        }

        [Fact]
        public void ScreenShowsHudCooldownsBannerTipsAndRings()
        {
            Play("round 1 2");
            Assert.True(Shows("Q") && Shows("Comet") && Shows("Switch"));
            Play("q");
            Assert.True(Shows("3.0s"));
            Play("e");
            Assert.True(Shows("Return") && Shows("Echo set   /   E to return"));
            // Thirty frames after the echo was set, two rings are drawn.
            Play("wait 30");
            Assert.Equal(2, Engine.Rings);
            Play(OpenPanel);
            Play("2", "esc");
            Assert.True(Shows("JETPACK"));
            // F2 hides the HUD and the trick banner alike.
            Play("f2");
            Assert.False(Shows("Comet") || Shows("JETPACK"));
        }

        [Fact]
        public void RoomCheckTagsThisCopyAndCountsMatchingCopies()
        {
            Play("online", "round 1 2");
            Steamworks.Data.Lobby lobby = SteamManager.instance.currentLobby;
            // Member 0 is this client (Steam id 1), so this is the build its own copy wrote.
            Assert.Equal(Plugin.Version, lobby.GetMemberData(lobby.Members[0], "RiftRushBuild"));
            // Member 2's copy reports another build; 25 frames later the banner counts only this
            // copy as matching.
            Play("data 2 RiftRushBuild 0.9.0", "wait 25");
            Assert.True(Shows("RIFT RUSH    /    1/2 matching copies"));
            Play("data 2 RiftRushBuild 1.0.0", "wait 25");
            Assert.True(Shows("RIFT RUSH    /    Syncing powers"));
        }

        [Fact]
        public void OnlineMovesTravelInPacketsToEveryPawn()
        {
            Play("online", "round 1 2", "data 2 RiftRushBuild 1.0.0", "wait 25");
            // Program.Frame logs a sent packet only when its select flag is set, so angle 217 here
            // shows this copy filled its outgoing packets.
            Assert.Contains("angle 217", Log.ToString());
            // Player 2's first packet, sequence 1, arrives with every flag set.
            Play("net 2 1 217 s123", "q");
            Assert.Contains("angle 205", Log.ToString());
            Assert.Equal(V(0, 20), Slime(1).body.Velocity);
            Play("net 2 2 205 s123");
            Assert.Equal(V(0, 20), Slime(2).body.Velocity);
            // The stored input has select off, though the packet carried it.
            Assert.False(PlayerHandler.Get().GetPlayer(2).input.select);
            Play("net 2 2 206 s123");
            Assert.Equal(Fix.Zero, Arena.Find(2).Window);
        }

        [Fact]
        public void ReplayAppliesRecordedMovesAndRefusesLocalOnes()
        {
            // In a replay every move, player 1's included, comes in as a recorded packet.
            Play("replay", "round 1 2", "net 1 1 217 s123", "net 2 1 217 s123", "net 2 2 205 s123");
            Assert.Equal(V(0, 20), Slime(2).body.Velocity);
            Play("q");
            Assert.Equal(V(0, 0), Slime(1).body.Velocity);
            Play(OpenPanel);
            Assert.True(Shows("Replay"));
        }

        [Fact]
        public void PanelClicksDoNotFireTheGamesAbilities()
        {
            Play("round 1 2");
            Play(OpenPanel);
            // Program.Run sends every click to ability 0, yet a click on a card leaves ability 0
            // ready, while one outside the panel after esc uses it.
            Play(Card(1), "");
            Assert.True(Arena.Find(1).Jetpack);
            Assert.True(Slime(1).AbilityReady(0));
            Play("esc", "click 5,5");
            Assert.False(Slime(1).AbilityReady(0));
        }

        [Fact]
        public void RoundEndDropsTheRoundAndUnloadRemovesPatches()
        {
            Play("round 1 2", "end");
            Assert.Null(Arena);
            Object.Destroy(Plugin);
            Assert.False(Harmony.HasAnyPatches(Plugin.Id));
        }
    }
}
