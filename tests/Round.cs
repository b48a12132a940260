/*
 * The host's part for a job test, as the example plays it: the plug-in added to a GameObject as
 * the loader does, then lines fed to the example. Each test starts with the stand-ins' flags
 * cleared, and ends by unloading the plug-in. The tests share the stand-ins' static state, so they
 * run one at a time.
 */
using System;
using System.IO;
using HarmonyLib;
using RiftRush;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RiftRush.Tests
{
    public abstract class Round : IDisposable
    {
        protected readonly StringWriter Log = new StringWriter();
        private readonly TextWriter console = Console.Out;
        protected readonly Plugin Plugin;

        protected Round()
        {
            GameLobby.isOnlineGame = GameLobby.isPlayingAReplay = GameSessionHandler.GameIsPaused = GameTime.stopped = false;
            SteamManager.instance = null;
            Steamworks.SteamClient.IsValid = false;
            Console.SetOut(Log);
            Plugin = new GameObject().AddComponent<Plugin>();
        }

        /// <summary>
        /// Feeds each line to the example, as if typed.
        /// </summary>
        protected static void Play(params string[] lines)
        {
            foreach (string line in lines)
                Program.Run(line);
        }

        internal Arena Arena => Traverse.Create(Plugin).Field<Arena>("arena").Value;
        protected static SlimeController Slime(int id) => PlayerHandler.Get().GetPlayer(id).slime;
        protected static bool Shows(string text) => Engine.Texts.Contains(text);

        public void Dispose()
        {
            Play("end");
            UnityEngine.Object.Destroy(Plugin);
            Console.SetOut(console);
        }
    }
}
