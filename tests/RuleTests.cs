/*
 * The rules in RiftRush.cs that the jobs rest on: the dial, the packet bindings, a pawn's tick and
 * Arena.Resolve.
 */
using System.Collections.Generic;
using BoplFixedMath;
using Xunit;

namespace RiftRush.Tests
{
    /// <summary>
    /// Each case feeds a digit string to Dial.Press and expects exactly one opening press at the
    /// given index, or none: "898989" opens on the sixth press (index 5), the seventh press in
    /// "8989898" does not open it again, a repeated 8 or a 7 at index 3 restarts the run so six
    /// alternating presses end at 8 or 9, and a 3-second pause before index 3 stops "898989" from
    /// opening at all.
    /// </summary>
    public class DialTests
    {
        /// <summary>
        /// Presses each digit 0.1 apart (3 before the press at gapAt) and gives the index of the
        /// press that opens, or -1.
        /// </summary>
        [Theory]
        [InlineData("898989", -1, 5)]
        [InlineData("8989898", -1, 5)]
        [InlineData("898898989", -1, 8)]
        [InlineData("8987898989", -1, 9)]
        [InlineData("898989", 3, -1)]
        public void OpensOnTheSixthAlternatingPress(string digits, int gapAt, int opens)
        {
            Dial dial = new Dial();
            float now = 0f;
            int opened = -1;
            for (int i = 0; i < digits.Length; i++)
            {
                // The first press lands at 0.1 because the step is added before pressing; gapAt of
                // -1 never matches, so every step is 0.1.
                now += i == gapAt ? 3f : 0.1f;
                if (dial.Press(digits[i] - '0', now))
                {
                    // Fails if the dial opens twice in one run, which is what the seven-press case
                    // checks.
                    Assert.Equal(-1, opened);
                    opened = i;
                }
            }
            Assert.Equal(opens, opened);
        }
    }

    public class BindingsTests
    {
        /// <summary>
        /// Unmarked baseline packet: marked and restored packets are compared against it with
        /// Assert.Equal.
        /// </summary>
        private static InputPacket Real(uint seq) => new InputPacket { ab2 = true, joystickAngle = 40, seqNumber = seq };

        private static InputPacket Marked(Move move, uint seq)
        {
            InputPacket packet = Real(seq);
            Bindings.Write(ref packet, move);
            return packet;
        }

        [Fact]
        public void MoveReadsBackOnceWithTheLastRealInputRestored()
        {
            Bindings keys = new Bindings();
            // move and resent share sequence number 2 but carry different moves, so the last Read
            // shows that a second marked packet with the same number yields no move.
            InputPacket real = Real(1), move = Marked(Move.Comet, 2), resent = Marked(Move.Echo, 2);
            Assert.Equal(Move.None, keys.Read(ref real, true));
            Assert.Equal(Move.Comet, keys.Read(ref move, true));
            // The mark must be gone after reading: the packet the game sees equals the plain
            // Real(2).
            Assert.Equal(Real(2), move);
            Assert.Equal(Move.None, keys.Read(ref resent, true));
            Assert.Equal(Real(2), resent);
        }

        [Fact]
        public void BeforeTheTeamIsReadyOnlyHelloPasses()
        {
            Bindings keys = new Bindings();
            InputPacket move = Marked(Move.Comet, 1), hello = Marked(Move.Hello, 2);
            // With the second argument false, a non-Hello move is neither returned nor stripped:
            // the packet stays exactly as marked.
            Assert.Equal(Move.None, keys.Read(ref move, false));
            Assert.Equal(Marked(Move.Comet, 1), move);
            Assert.Equal(Move.None, keys.Read(ref hello, false));
            // Reading Hello while not ready switches Ready on but still returns None, and the
            // packet's select flag ends false.
            Assert.True(keys.Ready);
            Assert.False(hello.select);
        }

        [Theory]
        [InlineData(0)]
        [InlineData(14)]
        public void WriteLeavesOtherValuesAlone(byte move)
        {
            // For these two values, writing leaves the packet equal to the unmarked one.
            Assert.Equal(Real(1), Marked((Move)move, 1));
        }
    }

    public class PawnTests
    {
        private static Fix F(long n) => Arena.F(n);

        /// <summary>
        /// With these arguments each call lowers every timer by one, as the next test shows: 0.5
        /// becomes 0 (not negative) and 3 becomes 2.
        /// </summary>
        private static void Begin(Pawn pawn) => pawn.Begin(true, Vec2.zero, Vec2.zero, Vec2.zero, F(10), false, F(1));

        [Fact]
        public void TimersCountDownToZeroAndOverchargeZeroesThem()
        {
            Pawn pawn = new Pawn(1);
            pawn.Timer[0] = F(1) / F(2);
            pawn.Timer[2] = F(3);
            Begin(pawn);
            Assert.Equal(new[] { Fix.Zero, Fix.Zero, F(2), Fix.Zero }, pawn.Timer);
            pawn.Overcharge = true;
            // With Overcharge set, the same call takes Timer[2] from 2 straight to zero.
            Begin(pawn);
            Assert.Equal(Fix.Zero, pawn.Timer[2]);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void AnEchoWindowThatRunsOutStartsItsRecovery(bool overcharge)
        {
            Pawn pawn = new Pawn(1) { Window = F(1), Overcharge = overcharge };
            Begin(pawn);
            Assert.Equal(Fix.Zero, pawn.Window);
            // When a one-unit echo window runs out, Timer[1] becomes 6, or stays 0 under
            // Overcharge.
            Assert.Equal(overcharge ? Fix.Zero : F(6), pawn.Timer[1]);
        }
    }

    public class ArenaTests
    {
        /// <summary>
        /// Collects every arena hint as "id: text" so tests can check both content and order.
        /// </summary>
        private readonly List<string> hints = new List<string>();
        private static Fix F(long n) => Arena.F(n);
        private static Vec2 V(long x, long y) => new Vec2(F(x), F(y));

        /// <summary>
        /// Active pawns at x = 10·(index), strength 10.
        /// </summary>
        private Arena Field(params int[] ids)
        {
            // Positions follow the order of ids, not their values: Field(3, 2, 1) puts pawn 3 at
            // x=0 and pawn 1 at x=20.
            Arena arena = new Arena(ids);
            foreach (Pawn pawn in arena.All)
            {
                pawn.Active = true;
                pawn.JumpStrength = F(10);
            }
            for (int i = 0; i < ids.Length; i++)
                arena.Find(ids[i]).Pos = V(10 * i, 0);
            arena.Hint = (id, text) => hints.Add(id + ": " + text);
            return arena;
        }

        /// <summary>
        /// One pending move, one Resolve; hints and timers accumulate across casts on the same
        /// arena.
        /// </summary>
        private static void Cast(Arena arena, int id, Move move)
        {
            arena.Find(id).Pending = move;
            arena.Resolve();
        }

        [Fact]
        public void InactiveAndRechargingPawnsAreRefusedInAscendingIdOrder()
        {
            Arena arena = Field(3, 2, 1);
            arena.Find(3).Active = false;
            arena.Find(3).Pending = Move.Pulse;
            arena.Find(2).Timer[0] = F(1);
            arena.Find(2).Pending = Move.Comet;
            arena.Find(1).Timer[3] = F(1);
            arena.Find(1).Pending = Move.Switch;
            arena.Resolve();
            // Hints come out for ids 1, 2, 3 although the arena was built as 3, 2, 1; Comet waits
            // on Timer[0] and Switch on Timer[3].
            Assert.Equal(new[] { "1: Recharging", "2: Recharging", "3: Wait for your slime to be free" }, hints);
            Assert.Equal(Move.None, arena.Find(3).Pending);
            arena.Find(2).Overcharge = true;
            // Overcharge lets Comet fire while Timer[0] is still 1; with no aim it goes straight
            // up at twice the strength of 10.
            Cast(arena, 2, Move.Comet);
            Assert.Equal(V(0, 20), arena.Find(2).Vel);
        }

        [Fact]
        public void CometLaunchesAlongTheAimOrStraightUp()
        {
            Arena arena = Field(1, 2);
            arena.Find(1).Aim = V(5, 0);
            arena.Find(1).Pending = arena.Find(2).Pending = Move.Comet;
            arena.Resolve();
            // Aim (5, 0) gives (20, 0): only the aim's direction counts, the speed is twice the
            // strength.
            Assert.Equal(V(20, 0), arena.Find(1).Vel);
            Assert.Equal(V(0, 20), arena.Find(2).Vel);
            Assert.Equal(F(3), arena.Find(1).Timer[0]);
        }

        [Fact]
        public void EchoSetsAMarkThenReturnsToIt()
        {
            Arena arena = Field(1);
            Pawn pawn = arena.Find(1);
            pawn.Vel = V(3, 0);
            Cast(arena, 1, Move.Echo);
            // The first Echo opens a 4-unit window and sets a mark at (0, 0) with velocity (3, 0),
            // without starting Timer[1].
            Assert.Equal(F(4), pawn.Window);
            Assert.Equal(Fix.Zero, pawn.Timer[1]);
            pawn.Pos = V(9, 9);
            pawn.Vel = Vec2.zero;
            Cast(arena, 1, Move.Echo);
            // The second Echo inside the window restores the marked position and velocity, closes
            // the window and starts the 6-unit recovery.
            Assert.Equal(V(0, 0), pawn.Pos);
            Assert.Equal(V(3, 0), pawn.Vel);
            Assert.Equal(Fix.Zero, pawn.Window);
            Assert.Equal(F(6), pawn.Timer[1]);
        }

        [Fact]
        public void SwitchSwapsWithTheNearestActivePawnLowestIdFirst()
        {
            Arena arena = Field(1, 2, 3, 4);
            arena.Find(1).Pos = V(15, 0);
            arena.Find(1).Vel = V(1, 0);
            arena.Find(2).Vel = V(2, 0);
            arena.Find(4).Pos = V(16, 0);
            arena.Find(4).Active = false;
            Cast(arena, 1, Move.Switch);
            // Pawn 1 at x=15 is 5 from both pawn 2 (x=10) and pawn 3 (x=20); inactive pawn 4 at
            // x=16 is skipped and the tie goes to id 2, swapping position and velocity.
            Assert.Equal(V(10, 0), arena.Find(1).Pos);
            Assert.Equal(V(2, 0), arena.Find(1).Vel);
            Assert.Equal(V(15, 0), arena.Find(2).Pos);
            Assert.Equal(V(1, 0), arena.Find(2).Vel);
            Cast(Field(5), 5, Move.Switch);
            Assert.Equal("5: No available target", hints[hints.Count - 1]);
        }

        [Fact]
        public void TogglesFlipAndResetClearsThem()
        {
            Arena arena = Field(1);
            Pawn pawn = arena.Find(1);
            pawn.Timer[0] = F(2);
            Cast(arena, 1, Move.Overcharge);
            Assert.True(pawn.Overcharge);
            // Turning Overcharge on also zeroes Timer[0], which was 2.
            Assert.Equal(Fix.Zero, pawn.Timer[0]);
            Cast(arena, 1, Move.Jetpack);
            pawn.Window = F(2);
            Cast(arena, 1, Move.Reset);
            Assert.False(pawn.Overcharge || pawn.Jetpack);
            Assert.Equal(Fix.Zero, pawn.Window);
            Cast(arena, 1, Move.Jetpack);
            Cast(arena, 1, Move.Jetpack);
            // Reset clears both toggles and the echo window, so the next Jetpack cast turns it on
            // again rather than off.
            Assert.Equal(new[] { "1: Overcharge on", "1: Jetpack on   /   Hold jump", "1: Toggles and echo cleared",
                "1: Jetpack on   /   Hold jump", "1: Jetpack off" }, hints);
        }

        [Fact]
        public void CarouselRotatesTheActiveSpots()
        {
            Arena arena = Field(1, 2, 3, 4);
            for (int id = 1; id <= 4; id++)
                arena.Find(id).Vel = V(id, 0);
            arena.Find(4).Active = false;
            Cast(arena, 2, Move.Carousel);
            // Active pawns 1-3 rotate in the order of All: each takes the spot and velocity of the
            // one before it and pawn 1 takes pawn 3's; inactive pawn 4 keeps (30, 0).
            Assert.Equal(new[] { V(20, 0), V(0, 0), V(10, 0), V(30, 0) }, System.Array.ConvertAll(arena.All, p => p.Pos));
            Assert.Equal(new[] { V(3, 0), V(1, 0), V(2, 0), V(4, 0) }, System.Array.ConvertAll(arena.All, p => p.Vel));
        }

        [Fact]
        public void PulseFallsOffWithDistanceAndAlwaysSpendsItsTimer()
        {
            Arena arena = Field(1, 2, 3);
            arena.Find(2).Pos = V(13, 0);
            arena.Find(3).Pos = V(0, -14);
            Cast(arena, 1, Move.Pulse);
            // From the caster at (0, 0), the pawn 13 away to the right gets (10, 10/3), while the
            // pawn 14 straight below gets nothing.
            Assert.Equal((Vec2.right + Vec2.up / F(3)) * F(10), arena.Find(2).Vel);
            Assert.Equal(Vec2.zero, arena.Find(3).Vel);
            Assert.Equal(F(5), arena.Find(1).Timer[2]);
            arena.Find(1).Timer[2] = Fix.Zero;
            arena.Find(2).Active = false;
            Cast(arena, 1, Move.Pulse);
            // With no pawn in reach Pulse still sets Timer[2] to 5 and, unlike other area moves,
            // gives no hint.
            Assert.Equal(F(5), arena.Find(1).Timer[2]);
            Assert.Empty(hints);
        }

        [Fact]
        public void AreaMovesPushTheOthersOrFindNoTarget()
        {
            // Caster 2 sits at x=0 and pawn 1 at x=10, so each result shows the push on a pawn to
            // the caster's right.
            Vec2 Push(Move move)
            {
                Arena arena = Field(2, 1);
                Cast(arena, 2, move);
                return arena.Find(1).Vel;
            }
            // Liftoff sends it up and slightly back (-10/3, 20), Vortex pulls it toward the
            // caster, Meteor drives it down and Scatter pushes it away.
            Assert.Equal((Vec2.up * F(2) + Vec2.left / F(3)) * F(10), Push(Move.Liftoff));
            Assert.Equal(V(-20, 0), Push(Move.Vortex));
            Assert.Equal(V(0, -30), Push(Move.Meteor));
            Assert.Equal(V(30, 0), Push(Move.Scatter));
            Cast(Field(1), 1, Move.Meteor);
            Assert.Equal(new[] { "1: No available target" }, hints);
        }

        [Fact]
        public void JetpackLiftsAfterPushesAndKeepsFasterRises()
        {
            Arena arena = Field(1, 2);
            Pawn pawn = arena.Find(1);
            pawn.Jetpack = pawn.Jump = true;
            arena.Resolve();
            // Holding jump with the jetpack on takes a resting pawn to (0, 8); a rise of 9 is
            // already faster and is kept.
            Assert.Equal(V(0, 8), pawn.Vel);
            pawn.Vel = V(0, 9);
            arena.Resolve();
            Assert.Equal(V(0, 9), pawn.Vel);
            pawn.Launched = false;
            Cast(arena, 2, Move.Meteor);
            // With Launched cleared, a Meteor from pawn 2 leaves pawn 1 at (0, -30) even though
            // the jetpack and jump are still on.
            Assert.Equal(V(0, -30), pawn.Vel);
        }
    }
}
