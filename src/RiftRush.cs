/*
 * Carries each player's extra moves inside ordinary input packets and applies them to a shared
 * fixed-point state. Bindings marks a move by setting all four button flags and offsetting the
 * joystick angle. On reading, it puts back the last real input and drops repeats of a sequence
 * number. Each tick, Pawn.Begin loads a player's state and counts down recharge timers, then
 * Arena.Resolve applies the Pending moves in ascending Id order, followed by jetpack lift. Visual
 * effects and text hints leave only through the two Arena callbacks.
 */
using System;
using BoplFixedMath;

namespace RiftRush
{
    /// <summary>
    /// Counts presses of 8 and 9 in alternation, starting at 8. A gap over 2.5 time units restarts
    /// the count. A wrong digit restarts it at step 1 if that digit is 8, so a fresh run can begin
    /// at once.
    /// </summary>
    internal sealed class Dial {
        private int step;
        private float last;
        public bool Press(int digit, float now) {
            if (now - last > 2.5f) step = 0;
            last = now;
            if (digit == 8 + (step & 1)) step++;
            else step = digit == 8 ? 1 : 0;
            // Returns true on the sixth matching press and resets, so the next press starts a new
            // run.
            if (step < 6) return false;
            step = 0;
            return true;
        }
    }

    internal sealed class Bindings {
        /// <summary>
        /// Move values are added to this offset and the sum is cast to a byte, so 13 becomes 217.
        /// </summary>
        const int First = 204;
        /// <summary>
        /// previous holds the last packet that carried no move, so it can be restored over a move
        /// packet.
        /// </summary>
        InputPacket previous; bool hasSequence; uint sequence;
        public bool Ready;
        public static void Write(ref InputPacket x, Move move) {
            // Moves outside Comet..Hello leave the packet untouched.
            if (move < Move.Comet || move > Move.Hello) return;
            x.select = x.ab1 = x.ab2 = x.ab3 = true;
            x.joystickAngle = (byte)(First + (byte)move);
        }
        public Move Read(ref InputPacket x, bool teamReady) {
            int value = x.joystickAngle - First;
            // Only offsets 1 to 13 with all four flags set count as moves. Until the team is
            // ready, only 13 (the readiness signal) passes; other move packets fall through and
            // are stored as real input.
            if (x.select && x.ab1 && x.ab2 && x.ab3 && value > 0 && value <= (int)Move.Hello && (teamReady || value == (int)Move.Hello)) {
                // Replaces the marker fields with the last real input, so the game sees no select
                // press or strange aim this tick.
                x.ab1 = previous.ab1; x.ab2 = previous.ab2; x.ab3 = previous.ab3;
                x.select = false; x.joystickAngle = previous.joystickAngle;
                // A resent packet with the same sequence number is still scrubbed but yields
                // nothing, so each press applies once.
                if (hasSequence && sequence == x.seqNumber) return Move.None;
                hasSequence = true; sequence = x.seqNumber;
                if (value == (int)Move.Hello) { Ready = true; return Move.None; }
                return (Move)value;
            }
            previous = x; return Move.None;
        }
    }

    internal sealed class Pawn {
        public readonly Bindings Keys = new Bindings();
        /// <summary>
        /// Recharge timers, indexed by move value minus one.
        /// </summary>
        public readonly Fix[] Timer = new Fix[4];
        public int Id; public bool Active, Jump; public bool Overcharge, Jetpack, Moved, Launched;
        public Vec2 Pos, Vel, Aim, Mark, MarkVel; public Fix JumpStrength, Window;
        public Move Pending;
        public Pawn(int id) { Id = id; }
        /// <summary>
        /// Runs each tick before Resolve. It clears Moved and Launched so they only reflect this
        /// tick's moves.
        /// </summary>
        public void Begin(bool active, Vec2 pos, Vec2 velocity, Vec2 aim, Fix strength, bool jump, Fix dt) {
            Active = active; Pos = pos; Vel = velocity; Aim = aim; JumpStrength = strength; Jump = jump;
            Moved = Launched = false;
            // Timers clamp at zero; for example, 0.5 minus a dt of 1 gives 0. Overcharge zeroes
            // them outright.
            for (int i = 0; i < 4; i++) Timer[i] = Overcharge ? Fix.Zero : Fix.Max(Fix.Zero, Timer[i] - dt);
            if (Window > Fix.Zero) {
                Window = Fix.Max(Fix.Zero, Window - dt);
                // An echo mark that runs out unused still starts timer slot 1 at its full
                // recovery.
                if (Window == Fix.Zero && !Overcharge) Timer[1] = Arena.Recovery[1];
            }
        }
        public void Stop() { Active = Moved = Launched = false; Pending = Move.None; Window = Fix.Zero; Jetpack = Overcharge = false; }
        public void Push(Vec2 v) { Vel = v; Launched = true; }
        public void Warp(Vec2 p, Vec2 v) { Pos = p; Moved = true; Push(v); }
    }

    internal sealed class Arena {
        /// <summary>
        /// Full recharge time for each timer slot, matched by index.
        /// </summary>
        public static readonly Fix[] Recovery = new Fix[] { F(3), F(6), F(5), F(8) };
        public readonly Pawn[] All;
        public Action<int, Move, Vec2, Vec2> Effect { get; set; }
        public Action<int, string> Hint { get; set; }
        public Arena(int[] ids) {
            All = new Pawn[ids.Length];
            for (int i = 0; i < ids.Length; i++) All[i] = new Pawn(ids[i]);
            // Sorting makes Resolve act in ascending Id order, whatever order the ids arrive in.
            Array.Sort(All, delegate(Pawn a, Pawn b) { return a.Id.CompareTo(b.Id); });
        }
        public static Fix F(long n) { return (Fix)n; }
        public Pawn Find(int id) { foreach (Pawn p in All) if (p.Id == id) return p; return null; }
        public bool Linked() { if (All.Length < 2) return false; foreach (Pawn p in All) if (!p.Keys.Ready) return false; return true; }
        private void Flash(Pawn p, Move m, Vec2 a, Vec2 b) { if (Effect != null) Effect(p.Id, m, a, b); }
        private void Say(Pawn p, string s) { if (Hint != null) Hint(p.Id, s); }
        /// <summary>
        /// Vectors with squared length below 0.01 become straight up instead of being normalized.
        /// </summary>
        private static Vec2 Unit(Vec2 v) { return (Vec2.SqrMagnitude(v) < Fix.One / F(100)) ? Vec2.up : Vec2.NormalizedSafe(v); }
        public void Resolve() {
            foreach (Pawn pawn in All) {
                // Pending is consumed even when the move is then refused.
                Move move = pawn.Pending; pawn.Pending = Move.None;
                if (move == Move.None) continue;
                if (!pawn.Active) { Say(pawn, "Wait for your slime to be free"); continue; }
                int ability = (int)move - 1;
                // Only moves whose value minus one is 0 to 3 are gated, and Overcharge skips the
                // gate.
                if (ability >= 0 && ability < 4 && pawn.Timer[ability] > Fix.Zero && !pawn.Overcharge) { Say(pawn, "Recharging"); continue; }
                Vec2 start = pawn.Pos;
                switch (move) {
                    case Move.Comet: pawn.Push(Unit(pawn.Aim) * pawn.JumpStrength * F(2)); break;
                    case Move.Echo:
                        // The first press stores a mark and a 4-unit window. Its continue skips
                        // the timer and the final Flash, so recharge starts only on return or
                        // expiry.
                        if (pawn.Window <= Fix.Zero) { pawn.Mark = pawn.Pos; pawn.MarkVel = pawn.Vel; pawn.Window = F(4); Flash(pawn, move, start, start); Say(pawn, "Echo set   /   E to return"); continue; }
                        pawn.Warp(pawn.Mark, pawn.MarkVel); pawn.Window = Fix.Zero; break;
                    case Move.Switch: {
                        Pawn target = null; Fix best = Fix.MaxValue;
                        // Strict < keeps the lowest Id among equally near targets.
                        foreach (Pawn other in All) if (other != pawn && other.Active) { Fix d = Vec2.SqrMagnitude(other.Pos - pawn.Pos); if (d < best) { target = other; best = d; } }
                        if (target == null) { Say(pawn, "No available target"); continue; }
                        // The caster's velocity is held first because Warp overwrites it.
                        Vec2 hold = pawn.Vel; pawn.Warp(target.Pos, target.Vel); target.Warp(start, hold); break; }
                    case Move.Overcharge: pawn.Overcharge = !pawn.Overcharge; if (pawn.Overcharge) Array.Clear(pawn.Timer, 0, pawn.Timer.Length); Say(pawn, pawn.Overcharge ? "Overcharge on" : "Overcharge off"); break;
                    case Move.Jetpack: pawn.Jetpack = !pawn.Jetpack; Say(pawn, pawn.Jetpack ? "Jetpack on   /   Hold jump" : "Jetpack off"); break;
                    case Move.Reset: pawn.Overcharge = pawn.Jetpack = false; pawn.Window = Fix.Zero; Say(pawn, "Toggles and echo cleared"); break;
                    case Move.Carousel: {
                        Pawn ring = null; foreach (Pawn p in All) if (p.Active) ring = p;
                        if (ring == null) continue;
                        Vec2 pos = ring.Pos, vel = ring.Vel;
                        // Rotates the active pawns. With A, B and C active, A takes C's spot, B
                        // takes A's and C takes B's, each with that pawn's velocity. Each pawn
                        // gets its own Flash, and the continue below sets no timer.
                        foreach (Pawn p in All) if (p.Active) { Vec2 op = p.Pos, ov = p.Vel; p.Warp(pos, vel); Flash(p, move, op, pos); pos = op; vel = ov; }
                        continue; }
                    case Move.Pulse: case Move.Liftoff: case Move.Vortex: case Move.Meteor: case Move.Scatter: {
                        int hits = 0;
                        foreach (Pawn other in All) if (other != pawn && other.Active) {
                            Vec2 d = other.Pos - pawn.Pos; Fix s = other.JumpStrength; Vec2 push;
                            // Force falls linearly from 2 at the caster to 1 at distance 13. At
                            // 6.5 it is 1.5, plus a third upward, all scaled by the target's
                            // JumpStrength.
                            if (move == Move.Pulse) { Fix dist = Vec2.Magnitude(d); if (dist > F(13)) continue; push = (Unit(d) * (F(2) - dist / F(13)) + Vec2.up / F(3)) * s; }
                            else if (move == Move.Liftoff) push = (Vec2.up * F(2) + (other.Id < pawn.Id ? Vec2.left : Vec2.right) / F(3)) * s;
                            else if (move == Move.Vortex) push = -Unit(d) * s * F(2);
                            else if (move == Move.Meteor) push = Vec2.down * s * F(3);
                            else push = Unit(d) * s * F(3);
                            other.Push(push); Flash(other, move, other.Pos, other.Pos); hits++;
                        }
                        // A Pulse that hits nobody still spends its timer; the other area moves do
                        // not.
                        if (hits == 0 && move != Move.Pulse) { Say(pawn, "No available target"); continue; }
                        break; }
                    default: continue;
                }
                if (ability >= 0 && ability < 4 && !pawn.Overcharge) pawn.Timer[ability] = Recovery[ability];
                Flash(pawn, move, start, pawn.Pos);
            }
            // Runs after every move so that any push this tick overrides jetpack lift.
            foreach (Pawn pawn in All) if (pawn.Active && pawn.Jetpack && pawn.Jump && !pawn.Launched) {
                // Raises vertical speed to four fifths of JumpStrength, so a strength of 10 lifts
                // to 8. Faster upward motion is kept.
                Fix cap = pawn.JumpStrength * F(4) / F(5); if (pawn.Vel.y < cap) pawn.Push(new Vec2(pawn.Vel.x, cap));
            }
        }
    }
}
