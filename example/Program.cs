/*
 * The start: does the host's part on the stand-ins in stubs/. It adds the plug-in to a GameObject
 * as the mod loader does, then plays the engine's frames and the game's rounds from the lines
 * typed on standard input, and prints what happened after each line. README.md lists the lines.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BoplFixedMath;
using HarmonyLib;
using RiftRush;
using Steamworks;
using UnityEngine;
using UnityEngine.InputSystem;

public static class Program
{
    /// <summary>
    /// The words Run turns into single key presses; digits are mapped by arithmetic instead, and
    /// "space" and "click" are handled on their own.
    /// </summary>
    static readonly Dictionary<string, Key> Keys = new Dictionary<string, Key>
    {
        ["q"] = Key.Q, ["e"] = Key.E, ["r"] = Key.R, ["f"] = Key.F, ["f2"] = Key.F2, ["esc"] = Key.Escape
    };
    /// <summary>
    /// The round now playing: each "round" line destroys it and builds a new one, and "end"
    /// destroys it; Destroy returns at once on null, so the first round has nothing to remove.
    /// </summary>
    static GameSessionHandler session;
    /// <summary>
    /// Set only by a "round" line in an online game; "data" lines write member data into it.
    /// </summary>
    static Steamworks.Data.Lobby lobby;

    static void Main()
    {
        // AddComponent calls the plug-in's Awake at once and puts it in the frame loop, so its
        // setup is done before the first line is read.
        Plugin plugin = new GameObject().AddComponent<Plugin>();
        string line;
        while ((line = Console.ReadLine()) != null)
        {
            Run(line);
            Print();
        }
        // Destroy takes the plug-in out of the frame loop and calls its OnDestroy at once, so the
        // check below sees what that teardown left.
        UnityEngine.Object.Destroy(plugin);
        Console.WriteLine("unloaded; patches left: " + Harmony.HasAnyPatches(Plugin.Id));
    }

    public static void Run(string line)
    {
        // Runs of spaces give no empty words; a blank line gives no words at all, so
        // FirstOrDefault is null and the default case adds nothing, leaving one idle frame.
        string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        List<Player> players = PlayerHandler.Get().players;
        Vector2? click = null;
        Keyboard keyboard = Keyboard.current;
        // Held keys last only for the line that names them; pressed keys are cleared by
        // Engine.Frame at the end of each frame.
        keyboard.held.Clear();
        switch (words.FirstOrDefault())
        {
            case "online": GameLobby.isOnlineGame = true; break;
            case "replay": GameLobby.isPlayingAReplay = true; break;
            case "round": Round(words.Skip(1)); break;
            case "end": UnityEngine.Object.Destroy(session); break;
            // Whole units only: "aim 1 0" aims the first listed player along +x.
            case "aim": players[0].aim = new Vec2((Fix)long.Parse(words[1]), (Fix)long.Parse(words[2])); break;
            // A player's Steam id is its number.
            case "data": lobby.SetMemberData(ulong.Parse(words[1]), words[2], words[3]); break;
            case "net":
                // For example "net 2 1 217 s123" hands player 2 a packet with sequence 1, angle
                // 217 and select plus all three ability flags; the flags word is only searched for
                // the characters s, 1, 2 and 3.
                PlayerHandler.Get().GetPlayer(int.Parse(words[1])).OverrideInputWithNetworkInput(new InputPacket
                {
                    seqNumber = uint.Parse(words[2]), joystickAngle = byte.Parse(words[3]), select = words[4].Contains('s'),
                    ab1 = words[4].Contains('1'), ab2 = words[4].Contains('2'), ab3 = words[4].Contains('3')
                });
                break;
            case "wait":
                // Starts at 1 because Run ends with one more frame, so "wait 30" plays 30 frames
                // in all, and 0 or 1 plays one.
                for (int i = 1; i < int.Parse(words[1]); i++)
                    Frame(null);
                break;
            default:
                for (int i = 0; i < words.Length; i++)
                {
                    string word = words[i];
                    if (word == "space")
                        keyboard.held.Add(Key.Space);
                    else if (word == "click" && i + 1 < words.Length)
                    {
                        // Takes the next word as x,y and skips it; a trailing "click" with nothing
                        // after it does nothing.
                        string[] xy = words[++i].Split(',');
                        click = new Vector2(float.Parse(xy[0]), float.Parse(xy[1]));
                        // The game binds the click to ability 0.
                        InputUpdater.OnAbility0();
                    }
                    else if (word.Length == 1 && char.IsDigit(word[0]))
                        keyboard.pressed.Add(word == "0" ? Key.Digit0 : Key.Digit1 + (word[0] - '1'));
                    else if (Keys.TryGetValue(word, out Key key))
                        keyboard.pressed.Add(key);
                }
                break;
        }
        // Every line, setup lines such as "online" included, ends with exactly one frame, in which
        // a click gets its own mouse pass.
        Frame(click);
    }

    /// <summary>
    /// Offline every player is local; online only the first listed, and every player is a member of
    /// the lobby. The first listed uses keyboard and mouse.
    /// </summary>
    static void Round(IEnumerable<string> roster)
    {
        List<Player> players = PlayerHandler.Get().players;
        players.Clear();
        foreach (string entry in roster)
        {
            string[] parts = entry.Split('@');
            int n = int.Parse(parts[0]);
            // "3@5,2" spawns player 3 at (5, 2); a plain "3" spawns at (10·(3−1), 0) = (20, 0).
            string[] xy = parts.Length > 1 ? parts[1].Split(',') : new[] { (10 * (n - 1)).ToString(), "0" };
            // The first entry is always local and the only keyboard-and-mouse player; online the
            // others are remote.
            players.Add(new Player
            {
                Id = n, IsLocalPlayer = players.Count == 0 || !GameLobby.isOnlineGame, UsesKeyboardAndMouse = players.Count == 0,
                steamId = new SteamId { Value = (ulong)n }, spawn = new Vec2((Fix)long.Parse(xy[0]), (Fix)long.Parse(xy[1]))
            });
        }
        if (GameLobby.isOnlineGame)
        {
            // Builds a lobby with id 1 whose members follow the roster order, and gives this
            // client the first player's Steam id, so member data written without an id lands on
            // that player.
            lobby = new Steamworks.Data.Lobby { Id = new SteamId { Value = 1UL } };
            lobby.Members.AddRange(players.Select(p => new Friend { Id = p.steamId }));
            SteamClient.IsValid = true;
            SteamClient.SteamId = players[0].steamId;
            SteamManager.instance = new SteamManager { currentLobby = lobby };
        }
        UnityEngine.Object.Destroy(session);
        session = new GameObject().AddComponent<GameSessionHandler>();
        // Called here directly, making one slime per listed player before the next frame.
        session.SpawnPlayers();
    }

    static void Frame(Vector2? click)
    {
        Engine.Frame(click);
        if (Host.sent.select)
            Console.WriteLine("sent #" + Host.sent.seqNumber + " angle " + Host.sent.joystickAngle + " with all four flags");
        // Cleared each frame so a packet from an earlier frame is never printed twice.
        Host.sent = default;
    }

    static void Print()
    {
        foreach (Player player in PlayerHandler.Get().players.Where(p => p.slime != null))
        {
            SlimeController slime = player.slime;
            // One character per ability 0 to 2, e.g. "+-+" when only ability 1 is recharging.
            string ready = string.Concat(Enumerable.Range(0, 3).Select(i => slime.AbilityReady(i) ? "+" : "-"));
            Console.WriteLine("slime " + player.Id + " at " + slime.body.position + " moving " + slime.body.Velocity + " abilities " + ready);
        }
        // Printed only when the last Repaint drew a text or a ring.
        if (Engine.Texts.Count > 0 || Engine.Rings > 0)
            Console.WriteLine("screen: " + string.Join(" | ", Engine.Texts) + " | rings: " + Engine.Rings);
    }
}
