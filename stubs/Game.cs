/*
 * Stand-in for the game's own classes, in the global namespace under the names Harmony finds them
 * by: a round of slimes with plain velocity physics, the players, the network host's packets and
 * the ability keys. Every method the plug-in patches is kept from inlining, so calls reach the
 * patches.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BoplFixedMath;
using UnityEngine;
using UnityEngine.InputSystem;

public struct InputPacket
{
    public bool select, ab1, ab2, ab3;
    public byte joystickAngle;
    public uint seqNumber;
}

public static class GameLobby
{
    public static bool isOnlineGame, isPlayingAReplay;
}

public static class GameTime
{
    public static bool stopped;
    public static bool IsTimeStopped() => stopped;
}

public class SteamManager
{
    public static SteamManager instance;
    public Steamworks.Data.Lobby currentLobby;
}

public class Player
{
    public int Id;
    public bool IsLocalPlayer, UsesKeyboardAndMouse, IsAlive = true;
    public Steamworks.SteamId steamId;
    public Vec2 aim, spawn;
    /// <summary>
    /// The input the round last took for this player, and the slime it drives.
    /// </summary>
    public InputPacket input;
    public SlimeController slime;

    public Vec2 AimVector() => aim;
    public bool JumpButton_isDown() => UsesKeyboardAndMouse && Keyboard.current.spaceKey.isPressed;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OverrideInputWithNetworkInput(InputPacket current) { input = current; }
}

public class PlayerHandler
{
    private static readonly PlayerHandler handler = new PlayerHandler();
    public readonly List<Player> players = new List<Player>();
    public static PlayerHandler Get() => handler;
    public Player GetPlayer(int id) => players.Find(p => p.Id == id);
}

public class AbilityMonoBehaviour
{
    public bool IsDestroyed;
    private readonly Fix cooldown;
    public AbilityMonoBehaviour(Fix cooldown) { this.cooldown = cooldown; }
    public Fix GetCooldown() => cooldown;
}

public class PlayerBody
{
    public Vec2 position, prevPosition, selfImposedVelocity, externalVelocity;
    public bool simulated = true;
    public Behaviour ropeBody;
    public Vec2 Velocity => selfImposedVelocity + externalVelocity;
}

public class PlayerPhysics
{
    public Fix jumpStrength = (Fix)10L;
    private bool grounded = true;
    public bool IsGrounded() => grounded;
    public void UnGround(bool removeFriction, bool keepVelocity) { grounded = false; }
}

public class SlimeController
{
    public enum State { Normal, Frozen, Dead, Teleporting }

    public int playerNumber;
    public bool IsDestroyed, HasSpawned = true, suppressInput;
    public State state;
    public PlayerBody body = new PlayerBody();
    public PlayerPhysics playerPhysics = new PlayerPhysics();
    /// <summary>
    /// Three abilities with cooldowns of 1, 2 and 3; each timer counts up and starts the round
    /// ready.
    /// </summary>
    public List<AbilityMonoBehaviour> abilities = new List<AbilityMonoBehaviour>();
    private readonly Fix[] abilityCooldownTimers = new Fix[3];

    public SlimeController(Player player)
    {
        playerNumber = player.Id;
        body.position = body.prevPosition = player.spawn;
        for (int i = 0; i < 3; i++)
        {
            abilities.Add(new AbilityMonoBehaviour((Fix)(i + 1L)));
            abilityCooldownTimers[i] = abilities[i].GetCooldown() + Fix.One;
        }
    }

    public bool IsEnabled() => true;
    public State getCurrentState() => state;
    public bool AbilityReady(int i) => abilityCooldownTimers[i] > abilities[i].GetCooldown();

    internal void Use(int i)
    {
        if (!AbilityReady(i))
            return;
        abilityCooldownTimers[i] = Fix.Zero;
        Console.WriteLine("Player " + playerNumber + " used ability " + i);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateSim(Fix dt)
    {
        body.prevPosition = body.position;
        body.position = body.position + body.Velocity * dt;
        for (int i = 0; i < abilityCooldownTimers.Length; i++)
            abilityCooldownTimers[i] = abilityCooldownTimers[i] + dt;
    }
}

public class GameSessionHandler : MonoBehaviour
{
    /// <summary>
    /// One simulation step a frame.
    /// </summary>
    public static readonly Fix Step = Fix.One / (Fix)50L;
    public static bool GameIsPaused;
    private SlimeController[] slimeControllers;
    private bool gameInProgress;

    /// <summary>
    /// One slime per player that PlayerHandler holds, in the order added, then the round goes.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SpawnPlayers()
    {
        List<Player> players = PlayerHandler.Get().players;
        slimeControllers = new SlimeController[players.Count];
        for (int i = 0; i < players.Count; i++)
            slimeControllers[i] = players[i].slime = new SlimeController(players[i]);
        gameInProgress = true;
    }

    /// <summary>
    /// Online, each local player's packet goes out and comes back through the network before
    /// the step.
    /// </summary>
    private void Update()
    {
        if (GameLobby.isOnlineGame && !GameLobby.isPlayingAReplay)
            foreach (Player player in PlayerHandler.Get().players)
                if (player.IsLocalPlayer) player.OverrideInputWithNetworkInput(Host.sent = Host.CurrentInputAsPacket(player.Id));
        if (!GameIsPaused)
            UpdateSim(Step);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateSim(Fix dt)
    {
        if (gameInProgress)
            foreach (SlimeController slime in slimeControllers)
                slime.UpdateSim(dt);
    }
}

public static class Host
{
    private static uint sequence;
    /// <summary>
    /// The last packet this machine sent to the other copies.
    /// </summary>
    public static InputPacket sent;

    /// <summary>
    /// The stand-in's players press no game buttons, so a packet carries only its sequence number.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static InputPacket CurrentInputAsPacket(int hostPlayerId) => new InputPacket { seqNumber = ++sequence };
}

/// <summary>
/// The game binds the mouse click to ability 0; each fires the keyboard player's ability when ready.
/// </summary>
public static class InputUpdater
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void OnAbility0() => Fire(0);
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void OnAbility1() => Fire(1);
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void OnAbility2() => Fire(2);

    private static void Fire(int i)
    {
        foreach (Player player in PlayerHandler.Get().players)
            if (player.UsesKeyboardAndMouse && player.slime != null) player.slime.Use(i);
    }
}
