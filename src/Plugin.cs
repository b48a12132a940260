/*
 * Hooks the game's player spawn, input packet building, network input reading and simulation step
 * through Harmony so that each round builds an Arena from a roster sorted by player number. Key
 * presses and panel clicks go through Request into a small queue. Offline, Tick hands one queued
 * move per step to the local pawn. Online, MapLocal writes them into the local input packet and
 * every client reads them back in the SharedControls prefix, so all copies set the same pending
 * move. PollRoom allows online use only when every lobby member advertises the same Version in
 * Steam member data. OnGUI draws the HUD, the trick panel, tips and world-space rings built from
 * the sparks list that Arena effects fill.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BoplFixedMath;
using HarmonyLib;
using UnityEngine;
using UnityEngine.InputSystem;

namespace RiftRush
{
    /// <summary>
    /// Id also names the Harmony instance, so UnpatchSelf removes only the patches made here.
    /// </summary>
    [BepInPlugin(Id, "Rift Rush", Version)]
    public sealed class Plugin : BaseUnityPlugin
    {
        public const string Id = "mac.riftrush.abilities";
        public const string Version = "1.0.0";
        /// <summary>
        /// Lobby member-data key; a member counts as matching only when its value reads back
        /// exactly equal to Version.
        /// </summary>
        private const string RoomTag = "RiftRushBuild";

        /// <summary>
        /// Static handle the nested patch classes use to reach the running component; while it is
        /// null every patch returns without doing anything.
        /// </summary>
        private static Plugin live;

        private Harmony patches;
        private GameSessionHandler session;
        private Arena arena;
        private SlimeController[] slimes;
        private Player[] players;
        /// <summary>
        /// Player number (not array index) of the pawn this machine drives, or -1 when there is
        /// none.
        /// </summary>
        private int localId;
        /// <summary>
        /// Mirrors the gameInProgress flag passed to the last Tick.
        /// </summary>
        private bool playing;
        private bool panel;
        private bool hideHud;
        /// <summary>
        /// Set only by a full successful PollRoom pass, and cleared at the start of each pass.
        /// </summary>
        private bool roomOK;
        private float nextPoll;
        /// <summary>
        /// Unscaled time before which our own lobby tag is not rewritten.
        /// </summary>
        private float retryTag;
        private float tipUntil;
        private ulong lastRoom;
        /// <summary>
        /// Input sequence number at or after which the next Hello may be sent.
        /// </summary>
        private uint nextHello;
        private bool warned;
        private GUIStyle lettering;
        private Texture2D ring;

        /// <summary>
        /// Moves requested locally but not yet delivered; Request caps it at four, and each input
        /// packet online or each simulation step offline takes at most one.
        /// </summary>
        private readonly Queue<Move> outgoing = new Queue<Move>();
        private readonly Dial dial = new Dial();
        private string tip = "";
        private string status = "Start a round";
        private readonly List<Spark> sparks = new List<Spark>(48);

        /// <summary>
        /// Powers and Shortcuts are indexed alongside Accent, Arena.Recovery and each pawn's Timer;
        /// index 1 (Echo) is the slot that can show a return window.
        /// </summary>
        private static readonly string[] Powers = { "Comet", "Echo", "Pulse", "Switch" };
        private static readonly string[] Shortcuts = { "Q", "E", "R", "F" };
        /// <summary>
        /// Order matches Titles, Detail and the panel keys: digits 1 to 7 pick entries 0 to 6, and
        /// digit 0 picks Reset at index 7.
        /// </summary>
        private static readonly Move[] Tricks =
        {
            Move.Overcharge, Move.Jetpack, Move.Liftoff, Move.Vortex,
            Move.Meteor, Move.Carousel, Move.Scatter, Move.Reset
        };

        private static readonly Color Ink = C(15, 18, 37, 246);
        private static readonly Color Card = C(34, 40, 67, 255);
        private static readonly Color Paper = C(245, 247, 255, 255);
        private static readonly Color Muted = C(174, 189, 218, 255);
        private static readonly Color Mint = C(102, 247, 194, 255);
        private static readonly Color Coral = C(255, 120, 116, 255);
        private static readonly Color[] Accent = { Mint, C(187, 155, 255, 255), C(255, 193, 84, 255), C(91, 199, 255, 255) };

        private static readonly string[] Titles = { "Overcharge", "Jetpack", "Liftoff", "Vortex", "Meteor", "Carousel", "Scatter", "Reset" };
        private static readonly string[] Detail =
        {
            "Refill your cooldowns", "Hold jump to fly", "Launch everyone else", "Pull players toward you",
            "Send others straight down", "Rotate everyone's spots", "Blast others away", "Clear your toggles and echo"
        };

        /// <summary>
        /// PatchAll covers every patch class in the assembly. If any target cannot be found, the
        /// catch path removes what was already applied, clears live so the patches stay inert, and
        /// disables the component so Update and OnGUI stop running.
        /// </summary>
        private void Awake()
        {
            live = this;
            patches = new Harmony(Id);
            try
            {
                patches.PatchAll(typeof(Plugin).Assembly);
                Logger.LogInfo("Rift Rush 1.0.0 loaded. Ready for local and matching Steam rooms.");
            }
            catch (Exception error)
            {
                patches.UnpatchSelf();
                live = null;
                Logger.LogError("Rift Rush could not attach to this version of Bopl Battle. " + error);
                enabled = false;
            }
        }

        /// <summary>
        /// The guard lets only the instance that owns live remove the patches; ring is created
        /// lazily and may still be null here.
        /// </summary>
        private void OnDestroy()
        {
            if (live != this)
                return;
            patches.UnpatchSelf();
            live = null;
            if (ring != null)
                Destroy(ring);
        }

        /// <summary>
        /// Runs after every SpawnPlayers. Per-round state is cleared first, so any early return
        /// leaves arena null and the mod idle for that round. Rosters outside 1 to 4 entries,
        /// rosters with null slimes, players that cannot be found and repeated player numbers are
        /// all rejected.
        /// </summary>
        private void StartRound(GameSessionHandler game, SlimeController[] roster)
        {
            arena = null;
            session = game;
            playing = roomOK = false;
            nextPoll = 0f;
            nextHello = 0u;
            outgoing.Clear();
            sparks.Clear();
            tipUntil = 0f;
            if (roster == null || roster.Length < 1 || roster.Length > 4)
                return;

            // Cloned so that sorting never reorders the game's own array.
            slimes = (SlimeController[])roster.Clone();
            foreach (SlimeController slime in slimes)
            {
                if (slime == null)
                    return;
            }
            // Sorting by player number gives every client the same order, so arena.All[i],
            // slimes[i] and players[i] refer to the same player on all machines, and duplicate
            // numbers end up next to each other for the check below.
            Array.Sort(slimes, (a, b) => a.playerNumber.CompareTo(b.playerNumber));

            int[] ids = new int[slimes.Length];
            players = new Player[slimes.Length];
            localId = -1;
            for (int i = 0; i < slimes.Length; i++)
            {
                ids[i] = slimes[i].playerNumber;
                Player player = players[i] = PlayerHandler.Get().GetPlayer(ids[i]);
                if (player == null || (i > 0 && ids[i - 1] == ids[i]))
                    return;
                // Among local players a keyboard-and-mouse one wins: with local players 2
                // (gamepad) and 3 (keyboard), 2 is taken first and then replaced by 3. If there
                // are two keyboard players, the later one wins.
                if (player.IsLocalPlayer && (localId < 0 || player.UsesKeyboardAndMouse))
                    localId = ids[i];
            }
            // Offline with no local player flagged, the lowest number is used; online it stays -1,
            // so MapLocal never injects moves.
            if (localId < 0 && !GameLobby.isOnlineGame)
                localId = ids[0];

            arena = new Arena(ids);
            // Arena hints are shown only when they concern the pawn this machine drives.
            arena.Hint = (who, message) =>
            {
                if (who == localId)
                    Notify(message);
            };
            arena.Effect = Burst;
        }

        /// <summary>
        /// Throttled to twice a second on unscaled time. roomOK is cleared before the checks, so
        /// any early return or caught exception keeps online powers off until a later pass
        /// succeeds.
        /// </summary>
        private void PollRoom()
        {
            if (Time.unscaledTime < nextPoll)
                return;
            nextPoll = Time.unscaledTime + 0.5f;
            roomOK = false;
            status = "Waiting for Steam lobby";
            try
            {
                if (!Steamworks.SteamClient.IsValid || SteamManager.instance == null || GameLobby.isPlayingAReplay)
                    return;

                Steamworks.Data.Lobby lobby = SteamManager.instance.currentLobby;
                if (!lobby.Id.IsValid || lobby.MemberCount < 1)
                    return;

                ulong room = lobby.Id.Value;
                ulong self = Steamworks.SteamClient.SteamId.Value;
                // Joining a different lobby resets the retry timer so our tag is written on the
                // first pass.
                if (room != lastRoom)
                {
                    lastRoom = room;
                    retryTag = 0f;
                }

                int members = lobby.MemberCount;
                int matching = 0;
                bool present = false;
                foreach (Steamworks.Friend member in lobby.Members)
                {
                    // Members that have no value for the key do not match.
                    bool same = lobby.GetMemberData(member, RoomTag) == Version;
                    if (member.Id.Value == self)
                    {
                        present = true;
                        // While our own tag does not read back as Version, it is written again at
                        // most once every two seconds.
                        if (!same && Time.unscaledTime >= retryTag)
                        {
                            lobby.SetMemberData(RoomTag, Version);
                            retryTag = Time.unscaledTime + 2f;
                        }
                    }
                    if (same)
                        matching++;
                }
                // For example, three members with two tagged gives "2/3 matching copies".
                status = matching + "/" + members + " matching copies";

                // Needs 2 to 4 members, all matching, a started round, and a round roster the same
                // size as the lobby.
                if (!present || members < 2 || members > 4 || matching != members || session == null || arena == null
                    || players.Length != members || !GameLobby.isOnlineGame)
                    return;

                // Each roster player's Steam id must be in the lobby; because both counts are
                // equal, this means the roster and the member list match.
                foreach (Player player in players)
                {
                    bool found = false;
                    foreach (Steamworks.Friend member in lobby.Members)
                    {
                        if (member.Id.Value == player.steamId.Value)
                        {
                            found = true;
                            break;
                        }
                    }
                    if (!found)
                    {
                        status = "Waiting for player list";
                        return;
                    }
                }

                roomOK = true;
                if (!arena.Linked())
                    status = "Syncing powers";
            }
            catch (Exception error)
            {
                // Only the first failure is logged, since the poll repeats every half second.
                if (!warned)
                {
                    Logger.LogWarning("Steam lobby check failed. " + error.Message);
                    warned = true;
                }
            }
        }

        /// <summary>
        /// Runs as each input packet is built, and only for the local player in a verified online
        /// room. Until the pawn's Keys report Ready, it sends Hello every 30 sequence numbers
        /// instead of moves, for example at 100 and then at 130. After that it sends at most one
        /// queued move per packet, and only while playing and linked; otherwise moves stay queued.
        /// </summary>
        private void MapLocal(int id, ref InputPacket packet)
        {
            if (session == null || arena == null || !GameLobby.isOnlineGame || GameLobby.isPlayingAReplay || id != localId || !roomOK)
                return;

            Pawn pawn = arena.Find(id);
            if (pawn == null)
                return;

            if (!pawn.Keys.Ready)
            {
                if (packet.seqNumber >= nextHello)
                {
                    Bindings.Write(ref packet, Move.Hello);
                    nextHello = packet.seqNumber + 30u;
                }
                return;
            }
            if (playing && arena.Linked() && outgoing.Count > 0)
                Bindings.Write(ref packet, outgoing.Dequeue());
        }

        /// <summary>
        /// Called after each simulation step of the recorded session. When the game is not in
        /// progress, the queue is emptied and all pawns stopped. When time is stopped or the step
        /// is not positive, pending moves are discarded rather than carried over.
        /// </summary>
        private void Tick(Fix dt, bool running)
        {
            playing = running;
            if (!running)
            {
                outgoing.Clear();
                foreach (Pawn pawn in arena.All)
                    pawn.Stop();
                return;
            }
            if (GameTime.IsTimeStopped() || dt <= Fix.Zero)
            {
                foreach (Pawn pawn in arena.All)
                    pawn.Pending = Move.None;
                return;
            }

            // Offline path: one queued move per step goes straight to the local pawn; online,
            // Pending is set only by SharedControls.
            if (!GameLobby.isOnlineGame && !GameLobby.isPlayingAReplay && outgoing.Count > 0)
            {
                Pawn local = arena.Find(localId);
                if (local != null)
                    local.Pending = outgoing.Dequeue();
            }

            for (int i = 0; i < slimes.Length; i++)
            {
                SlimeController slime = slimes[i];
                Pawn pawn = arena.All[i];
                // Slimes that are gone, dead, not yet spawned or missing physics have their pawn
                // stopped instead of begun.
                if (slime == null || slime.IsDestroyed || !players[i].IsAlive || !slime.HasSpawned
                    || slime.body == null || slime.playerPhysics == null)
                {
                    pawn.Stop();
                    continue;
                }
                // A slime is free only when input is not suppressed, its body simulates, it is
                // enabled, it is not frozen, dead or teleporting, and it is not on an enabled
                // rope.
                bool free = !slime.suppressInput && slime.body.simulated && slime.IsEnabled()
                    && slime.getCurrentState() != SlimeController.State.Frozen
                    && slime.getCurrentState() != SlimeController.State.Dead
                    && slime.getCurrentState() != SlimeController.State.Teleporting
                    && (slime.body.ropeBody == null || !slime.body.ropeBody.enabled);
                pawn.Begin(free, slime.body.position, slime.body.Velocity, players[i].AimVector(),
                    slime.playerPhysics.jumpStrength, players[i].JumpButton_isDown(), dt);
            }

            // Resolve runs only after every pawn has begun, so each move sees the whole arena's
            // state for this step.
            arena.Resolve();

            // Only active pawns that launched this step write back to the game; the rest are left
            // to the game's own physics.
            for (int i = 0; i < slimes.Length; i++)
            {
                Pawn pawn = arena.All[i];
                if (!pawn.Active || !pawn.Launched)
                    continue;
                SlimeController slime = slimes[i];
                if (slime.playerPhysics.IsGrounded())
                    slime.playerPhysics.UnGround(true, false);
                if (pawn.Moved)
                {
                    slime.body.position = pawn.Pos;
                    // prevPosition is set along with position so both hold the pawn's new spot.
                    slime.body.prevPosition = pawn.Pos;
                }
                // Zeroing the slime's own velocity leaves the pawn's velocity, written as external
                // velocity, as the motion that is set here.
                slime.body.selfImposedVelocity = Vec2.zero;
                slime.body.externalVelocity = pawn.Vel;
            }
        }

        private bool InRound
        {
            // Replays are excluded, so local requests and the HUD never act during a replay.
            get { return session != null && arena != null && playing && !GameLobby.isPlayingAReplay; }
        }

        private bool OnlineReady
        {
            get { return roomOK && arena != null && arena.Linked(); }
        }

        /// <summary>
        /// Subtitle for the panel; replay takes precedence, then no round, then online status, then
        /// local play.
        /// </summary>
        private string StateText()
        {
            if (GameLobby.isPlayingAReplay)
                return "Replay";
            if (!InRound)
                return GameLobby.isOnlineGame ? status : "Start a round";
            if (GameLobby.isOnlineGame)
                return OnlineReady ? "Online   /   " + arena.All.Length + " linked" : status;
            return "Local play";
        }

        /// <summary>
        /// Tips last 1.7 seconds, and OnGUI keeps drawing while one is showing, even outside a
        /// round.
        /// </summary>
        private void Notify(string message)
        {
            tip = message;
            tipUntil = Time.unscaledTime + 1.7f;
        }

        /// <summary>
        /// Checks run in order and each rejection shows its reason as a tip. A full queue drops the
        /// request without a tip: a fifth press while four moves wait is ignored.
        /// </summary>
        private void Request(Move cmd)
        {
            if (!InRound)
            {
                Notify("Start a round to use powers");
                return;
            }
            if (GameLobby.isOnlineGame && !OnlineReady)
            {
                Notify(status);
                return;
            }
            if (GameSessionHandler.GameIsPaused || GameTime.IsTimeStopped())
            {
                Notify("Wait for play to resume");
                return;
            }
            if (outgoing.Count < 4)
                outgoing.Enqueue(cmd);
        }

        /// <summary>
        /// A missing session with a live arena means the round is over, so per-round state is
        /// dropped. Lobby polling runs before the focus check so it continues while the window is
        /// unfocused.
        /// </summary>
        private void Update()
        {
            if (session == null && arena != null)
            {
                arena = null;
                playing = roomOK = false;
                slimes = null;
                players = null;
                outgoing.Clear();
                sparks.Clear();
            }
            if (GameLobby.isOnlineGame)
                PollRoom();

            Keyboard keyboard = Keyboard.current;
            if (keyboard == null || !Application.isFocused)
                return;

            int number = -1;
            for (int i = 0; i < 10; i++)
            {
                // Digit0 is handled on its own because the top-row keys run 1 through 9 and then 0
                // in the Key enum, while the numpad keys run 0 through 9. If several digits are
                // pressed in one frame, the highest wins.
                Key digit = i == 0 ? Key.Digit0 : Key.Digit1 + (i - 1);
                Key pad = Key.Numpad0 + i;
                if (keyboard[digit].wasPressedThisFrame || keyboard[pad].wasPressedThisFrame)
                    number = i;
            }
            // When the dial accepts the digit, the panel toggles and the digit is used up, so it
            // does not also pick a trick.
            if (number >= 0 && dial.Press(number, Time.unscaledTime))
            {
                panel = !panel;
                return;
            }
            if (keyboard.f2Key.wasPressedThisFrame)
                hideHud = !hideHud;

            if (panel)
            {
                if (keyboard.escapeKey.wasPressedThisFrame)
                {
                    panel = false;
                    return;
                }
                // With the panel open, 1 to 7 pick tricks and 0 picks Reset; 8 and 9 do nothing.
                if (number >= 1 && number <= 7)
                    Request(Tricks[number - 1]);
                if (number == 0)
                    Request(Move.Reset);
            }

            // Q, E, R and F work whether or not the panel is open, but only during a round.
            if (!InRound)
                return;
            if (keyboard.qKey.wasPressedThisFrame)
                Request(Move.Comet);
            if (keyboard.eKey.wasPressedThisFrame)
                Request(Move.Echo);
            if (keyboard.rKey.wasPressedThisFrame)
                Request(Move.Pulse);
            if (keyboard.fKey.wasPressedThisFrame)
                Request(Move.Switch);
        }

        /// <summary>
        /// Byte channels become a Color through the implicit Color32 conversion.
        /// </summary>
        private static Color C(byte r, byte g, byte b, byte a = 255)
        {
            return new Color32(r, g, b, a);
        }

        /// <summary>
        /// Keeps at most 48 sparks by dropping the oldest one.
        /// </summary>
        private void Burst(int who, Move cmd, Vec2 from, Vec2 to)
        {
            if (sparks.Count == 48)
                sparks.RemoveAt(0);
            sparks.Add(new Spark { from = from, to = to, born = Time.unscaledTime, move = cmd });
        }

        /// <summary>
        /// Draws only on Repaint events, so layout and input passes cost nothing; zero-width shapes
        /// such as an empty progress bar are skipped. The DrawTexture overload with a border radius
        /// gives the rounded corners.
        /// </summary>
        private static void Box(float x, float y, float w, float h, Color color, float radius)
        {
            if (Event.current.type == EventType.Repaint && w > 0f && h > 0f)
                GUI.DrawTexture(new Rect(x, y, w, h), Texture2D.whiteTexture, ScaleMode.StretchToFill, true, 0f, color, 0f, radius);
        }

        /// <summary>
        /// The style is built lazily because GUI.skin can be read only inside OnGUI, and it is then
        /// reused and changed on every call.
        /// </summary>
        private void Text(float x, float y, float w, float h, string text, int size, Color color, bool bold = false, bool center = false)
        {
            if (Event.current.type != EventType.Repaint)
                return;
            if (lettering == null)
            {
                lettering = new GUIStyle(GUI.skin.label);
                lettering.padding = new RectOffset(0, 0, 0, 0);
                lettering.clipping = TextClipping.Clip;
                lettering.wordWrap = false;
                lettering.richText = false;
            }
            lettering.fontSize = size;
            lettering.fontStyle = bold ? FontStyle.Bold : FontStyle.Normal;
            lettering.alignment = center ? TextAnchor.MiddleCenter : TextAnchor.MiddleLeft;
            lettering.normal.textColor = color;
            lettering.hover.textColor = color;
            GUI.Label(new Rect(x, y, w, h), text, lettering);
        }

        private static float InterfaceScale()
        {
            // Takes the smaller of the two ratios: at 1920×1080 that is 1.27 against 1.44, so
            // 1.27; at 1280×720 it is 0.85.
            return Mathf.Clamp(Mathf.Min(Screen.height / 850f, Screen.width / 1330f), 0.55f, 1.65f);
        }

        /// <summary>
        /// Returns early when there is no panel, no round and no tip. GUI matrix, depth and colour
        /// are saved and restored in finally, so later OnGUI code gets the state it expects even if
        /// drawing throws.
        /// </summary>
        private void OnGUI()
        {
            if (!panel && !InRound && Time.unscaledTime >= tipUntil)
                return;

            Matrix4x4 oldMatrix = GUI.matrix;
            int oldDepth = GUI.depth;
            Color oldColor = GUI.color;
            try
            {
                GUI.depth = -800;
                GUI.color = Color.white;
                GUI.matrix = Matrix4x4.identity;
                // World effects use raw screen pixels and are drawn before the scaled matrix is
                // set; the HUD and panel then work in logical width and height.
                if (InRound && Event.current.type == EventType.Repaint)
                    WorldFx();

                float scale = InterfaceScale();
                GUI.matrix = Matrix4x4.Scale(new Vector3(scale, scale, 1f));
                float width = Screen.width / scale;
                float height = Screen.height / scale;
                Pawn local = arena == null ? null : arena.Find(localId);

                if (InRound && !hideHud && local != null)
                    Hud(width, height, local);
                // The panel is 446 wide and sits 20 from the right edge, centred vertically but
                // never above 12.
                if (panel)
                    DrawPanel(width - 466f, Mathf.Max(12f, (height - 484f) * 0.5f), local);
                if (Time.unscaledTime < tipUntil)
                {
                    Box(width * 0.5f - 153f, height - 118f, 306f, 32f, Ink, 16f);
                    Text(width * 0.5f - 150f, height - 118f, 300f, 32f, tip, 15, Paper, true, true);
                }
            }
            finally
            {
                GUI.matrix = oldMatrix;
                GUI.depth = oldDepth;
                GUI.color = oldColor;
            }
        }

        /// <summary>
        /// Four slots 105 apart; online before the room is ready, the bar shows only the status
        /// text.
        /// </summary>
        private void Hud(float sw, float sh, Pawn p)
        {
            float left = sw * 0.5f - 218f;
            float top = sh - 68f;
            Box(left, top, 436f, 51f, Ink, 16f);
            if (GameLobby.isOnlineGame && !OnlineReady)
            {
                Text(left + 10f, top, 416f, 51f, "RIFT RUSH    /    " + status, 15, Muted, true, true);
                return;
            }

            for (int i = 0; i < 4; i++)
            {
                float x = left + 10f + 105 * i;
                // Echo's slot shows Return while its window is open, and the bar then reads Window
                // over 4.
                bool returning = i == 1 && p.Window > Fix.Zero;
                float timer = (float)p.Timer[i];
                bool ready = timer <= 0f && p.Active;
                Color color = ready ? Accent[i] : Muted;
                Box(x, top + 10f, 29f, 29f, ready ? color : Card, 8f);
                Text(x, top + 10f, 29f, 29f, Shortcuts[i], 17, ready ? Ink : Muted, true, true);
                string label = returning ? "Return" : timer > 0f ? timer.ToString("0.0") + "s" : Powers[i];
                Text(x + 36f, top + 6f, 67f, 29f, label, 14, color, true, false);
                // Otherwise the bar shows recovery progress: timer 1.5 against a recovery of 6
                // gives 1 minus 0.25, so 0.75.
                float fill = returning ? (float)p.Window / 4f : 1f - Mathf.Clamp01(timer / (float)Arena.Recovery[i]);
                Box(x + 36f, top + 35f, 57f, 3f, Card, 1f);
                Box(x + 36f, top + 35f, 57f * fill, 3f, color, 1f);
            }

            if (p.Overcharge || p.Jetpack)
            {
                string modes = p.Overcharge && p.Jetpack ? "OVERCHARGE   +   JETPACK" : p.Overcharge ? "OVERCHARGE" : "JETPACK";
                Box(left + 105f, top - 27f, 226f, 24f, Ink, 10f);
                Text(left + 105f, top - 27f, 226f, 24f, modes, 12, Mint, true, true);
            }
        }

        /// <summary>
        /// Invisible buttons lie over the drawn boxes, so clicks reach Request the same way number
        /// keys do. The first box is an offset shadow.
        /// </summary>
        private void DrawPanel(float x, float y, Pawn p)
        {
            Box(x + 2f, y + 7f, 446f, 484f, C(3, 5, 17, 100), 24f);
            Box(x, y, 446f, 484f, Ink, 24f);
            Box(x + 22f, y + 24f, 9f, 29f, Mint, 5f);
            Box(x + 34f, y + 17f, 9f, 29f, Accent[1], 5f);
            Text(x + 56f, y + 14f, 308f, 41f, "RIFT RUSH", 26, Paper, true, false);
            Text(x + 56f, y + 51f, 315f, 20f, StateText(), 14, Mint, true, false);

            Rect close = new Rect(x + 384f, y + 22f, 40f, 32f);
            Box(close.x, close.y, 40f, 32f, Card, 11f);
            Text(close.x, close.y, 40f, 32f, "X", 16, Paper, true, true);
            if (GUI.Button(close, GUIContent.none, GUIStyle.none))
                panel = false;

            Text(x + 22f, y + 82f, 390f, 20f, "ROUND CONTROLS", 12, Muted, true, false);
            for (int i = 0; i < 8; i++)
            {
                // Two columns and four rows: i = 5 gives column 1 and row 2, so the card is at x +
                // 207 + 20 and y + 109 + 162.
                float cx = x + 20f + i % 2 * 207;
                float cy = y + 109f + i / 2 * 81;
                Rect card = new Rect(cx, cy, 199f, 73f);
                // Only the first two tricks are toggles with an ON/OFF label, read from the local
                // pawn.
                bool on = p != null && ((i == 0 && p.Overcharge) || (i == 1 && p.Jetpack));
                bool hover = card.Contains(Event.current.mousePosition);
                Color color = i < 2 ? Mint : i == 7 ? Coral : Accent[1 + i % 3];
                Box(cx, cy, 199f, 73f, on ? C(26, 79, 75, 255) : hover ? C(52, 60, 99, 255) : Card, 13f);
                Box(cx + 11f, cy + 11f, 25f, 24f, color, 7f);
                Text(cx + 11f, cy + 11f, 25f, 24f, i == 7 ? "0" : (i + 1).ToString(), 14, Ink, true, true);
                Text(cx + 45f, cy + 10f, 118f, 26f, Titles[i], 16, Paper, true, false);
                if (i < 2)
                    Text(cx + 157f, cy + 10f, 35f, 26f, on ? "ON" : "OFF", 11, on ? Mint : Muted, true, true);
                Text(cx + 12f, cy + 39f, 182f, 25f, Detail[i], 13, Muted, false, false);
                if (GUI.Button(card, GUIContent.none, GUIStyle.none))
                    Request(Tricks[i]);
            }
            Text(x + 22f, y + 439f, 410f, 25f, "Press a number  /  Esc closes  /  F2 hides the HUD", 13, Muted, false, false);
        }

        /// <summary>
        /// The ring texture is built once. Its alpha comes from each pixel's distance to a circle
        /// of radius 59 around the centre 63.5: fully opaque within 1.6 pixels and clear from 2.6.
        /// Apply also makes it unreadable on the CPU. The tint is set through GUI.color and then
        /// reset to white.
        /// </summary>
        private void Ring(float x, float y, float r, Color c)
        {
            if (ring == null)
            {
                ring = new Texture2D(128, 128, TextureFormat.RGBA32, false);
                Color32[] pixels = new Color32[128 * 128];
                for (int row = 0; row < 128; row++)
                {
                    for (int col = 0; col < 128; col++)
                    {
                        float dx = col - 63.5f;
                        float dy = row - 63.5f;
                        float distance = Mathf.Abs(Mathf.Sqrt(dx * dx + dy * dy) - 59f);
                        pixels[row * 128 + col] = new Color32(255, 255, 255, (byte)(255f * Mathf.Clamp01(2.6f - distance)));
                    }
                }
                ring.SetPixels32(pixels);
                ring.Apply(false, true);
            }
            GUI.color = c;
            GUI.DrawTexture(new Rect(x - r, y - r, r * 2f, r * 2f), ring);
            GUI.color = Color.white;
        }

        private void WorldFx()
        {
            Camera cam = Camera.main;
            if (cam == null)
                return;

            // Scales with screen height only, clamped to between 0.6 and 2.
            float scale = Mathf.Clamp(Screen.height / 850f, 0.6f, 2f);
            foreach (Pawn pawn in arena.All)
            {
                if (pawn.Window <= Fix.Zero)
                    continue;
                // Screen points with z at or below zero are behind the camera; y is flipped
                // because GUI coordinates start at the top left.
                Vector3 mark = cam.WorldToScreenPoint((Vector3)pawn.Mark);
                if (mark.z <= 0f)
                    continue;
                // An open window shows a ring pulsing between 16 and 22 times the scale, with a
                // small fixed ring inside.
                Ring(mark.x, Screen.height - mark.y, scale * (19f + 3f * Mathf.Sin(Time.unscaledTime * 6f)), Accent[1]);
                Ring(mark.x, Screen.height - mark.y, 9f * scale, Paper);
            }

            // Iterating backwards lets expired sparks be removed without skipping the next one;
            // age runs from 0 to 1 over 0.46 seconds.
            for (int i = sparks.Count - 1; i >= 0; i--)
            {
                Spark spark = sparks[i];
                float age = (Time.unscaledTime - spark.born) / 0.46f;
                if (age >= 1f)
                {
                    sparks.RemoveAt(i);
                    continue;
                }
                Vector3 start = cam.WorldToScreenPoint((Vector3)spark.from);
                Vector3 end = cam.WorldToScreenPoint((Vector3)spark.to);
                if (start.z <= 0f || end.z <= 0f)
                    continue;

                // The accent is picked by the move's numeric value minus one, wrapping every four.
                Color color = Accent[((int)spark.move - 1) % 4];
                color.a = 1f - age;
                // Ease-out curve: an age of 0.5 gives 0.75, so rings grow quickly and then settle.
                float ease = 1f - (1f - age) * (1f - age);
                float radius = (12f + ease * (spark.move == Move.Pulse ? 87 : 44)) * scale;
                Ring(start.x, Screen.height - start.y, radius, color);

                if (spark.from != spark.to)
                {
                    Ring(end.x, Screen.height - end.y, (64f - 44f * ease) * scale, color);
                    // A trail of seven dots, each lagging 0.045 behind the one before and
                    // shrinking from 8 down to 2 times the scale.
                    for (int j = 0; j < 7; j++)
                    {
                        Vector3 point = Vector3.Lerp(start, end, Mathf.Clamp01(ease - 0.045f * j));
                        float size = (8 - j) * scale;
                        Box(point.x - size, Screen.height - point.y - size, 2f * size, 2f * size, color, size);
                    }
                }

                // Eight dots at 45-degree steps turn slowly with age and alternate between two
                // distances from the ring.
                for (int j = 0; j < 8; j++)
                {
                    float angle = Mathf.PI / 4f * j + age * 0.4f;
                    float reach = radius * (j % 2 == 0 ? 1.24f : 1.48f);
                    float dot = scale * (1f - age) * 4f;
                    Box(start.x + Mathf.Cos(angle) * reach - dot, Screen.height - start.y + Mathf.Sin(angle) * reach - dot,
                        2f * dot, 2f * dot, color, dot);
                }
            }
        }

        [HarmonyPatch(typeof(GameSessionHandler), "SpawnPlayers")]
        private static class Spawn
        {
            /// <summary>
            /// Starts a round each time the game spawns players, using the game's private slime
            /// array.
            /// </summary>
            private static void Postfix(GameSessionHandler __instance, SlimeController[] ___slimeControllers)
            {
                if (live != null)
                    live.StartRound(__instance, ___slimeControllers);
            }
        }

        [HarmonyPatch(typeof(Host), "CurrentInputAsPacket")]
        private static class LocalControls
        {
            /// <summary>
            /// Lets MapLocal add moves to each packet the host builds.
            /// </summary>
            private static void Postfix(int hostPlayerId, ref InputPacket __result)
            {
                if (live != null)
                    live.MapLocal(hostPlayerId, ref __result);
            }
        }

        [HarmonyPatch]
        private static class MenuClicks
        {
            private static IEnumerable<MethodBase> TargetMethods()
            {
                for (int i = 0; i < 3; i++)
                    yield return AccessTools.Method(typeof(InputUpdater), "OnAbility" + i);
            }

            /// <summary>
            /// Skips the game's ability call while the trick panel is open, so a click on a card
            /// only reaches Request; otherwise the game's call runs.
            /// </summary>
            private static bool Prefix()
            {
                return live == null || !live.panel;
            }
        }

        [HarmonyPatch(typeof(Player), "OverrideInputWithNetworkInput")]
        private static class SharedControls
        {
            /// <summary>
            /// Runs on every client for every player's network input, replays included, so the same
            /// synced packet yields the same move everywhere. The move is kept only while a round
            /// is playing.
            /// </summary>
            private static void Prefix(Player __instance, ref InputPacket current)
            {
                if (live == null || live.arena == null || live.session == null
                    || (!GameLobby.isOnlineGame && !GameLobby.isPlayingAReplay))
                    return;

                Pawn pawn = live.arena.Find(__instance.Id);
                if (pawn == null)
                    return;

                Move move = pawn.Keys.Read(ref current, live.arena.Linked());
                if (move != Move.None && live.playing)
                    pawn.Pending = move;
            }
        }

        [HarmonyPatch(typeof(GameSessionHandler), "UpdateSim")]
        private static class MatchStep
        {
            /// <summary>
            /// __0 is the step length, and the private gameInProgress flag becomes Tick's running
            /// argument; other sessions are ignored.
            /// </summary>
            private static void Postfix(GameSessionHandler __instance, Fix __0, bool ___gameInProgress)
            {
                if (live == null || live.session != __instance || live.arena == null)
                    return;
                live.Tick(__0, ___gameInProgress);
            }
        }

        [HarmonyPatch(typeof(SlimeController), "UpdateSim")]
        private static class Recharge
        {
            /// <summary>
            /// While a pawn's Overcharge is on and time runs, each of its timers that is not
            /// already above its ability's cooldown is set to one unit past it: cooldown 2 with
            /// timer 0.5 becomes 3. Negative cooldowns and cooldowns of 3600 or more are left
            /// alone.
            /// </summary>
            private static void Prefix(SlimeController __instance, Fix[] ___abilityCooldownTimers)
            {
                if (live == null || !live.playing || live.arena == null || live.session == null
                    || ___abilityCooldownTimers == null || __instance.abilities == null)
                    return;

                Pawn pawn = live.arena.Find(__instance.playerNumber);
                if (pawn == null || !pawn.Overcharge || !pawn.Active || GameTime.IsTimeStopped())
                    return;

                int count = Math.Min(___abilityCooldownTimers.Length, __instance.abilities.Count);
                for (int i = 0; i < count; i++)
                {
                    AbilityMonoBehaviour ability = __instance.abilities[i];
                    if (ability == null || ability.IsDestroyed)
                        continue;
                    Fix cooldown = ability.GetCooldown();
                    if (cooldown >= Fix.Zero && cooldown < Arena.F(3600L) && ___abilityCooldownTimers[i] <= cooldown)
                        ___abilityCooldownTimers[i] = cooldown + Fix.One;
                }
            }
        }

        /// <summary>
        /// One visual effect: where it starts and ends, when it was made on unscaled time, and
        /// which move sets its colour and size.
        /// </summary>
        private struct Spark
        {
            public Vec2 from;
            public Vec2 to;
            public float born;
            public Move move;
        }
    }
}
