/*
 * Stand-in for the Steam client: who this user is, and one lobby that holds its members and each
 * member's data.
 */
using System.Collections.Generic;

namespace Steamworks
{
    public struct SteamId
    {
        public ulong Value;
        public bool IsValid => Value != 0UL;
    }

    public struct Friend
    {
        public SteamId Id;
    }

    public static class SteamClient
    {
        public static bool IsValid;
        public static SteamId SteamId;
    }
}

namespace Steamworks.Data
{
    public class Lobby
    {
        public SteamId Id;
        public readonly List<Friend> Members = new List<Friend>();
        private readonly Dictionary<string, string> data = new Dictionary<string, string>();
        public int MemberCount => Members.Count;

        public string GetMemberData(Friend member, string key)
        {
            return data.TryGetValue(member.Id.Value + "/" + key, out string value) ? value : "";
        }

        /// <summary>
        /// Writes the current user's data.
        /// </summary>
        public void SetMemberData(string key, string value) => SetMemberData(SteamClient.SteamId.Value, key, value);

        /// <summary>
        /// A member's data as that member's own copy writes it.
        /// </summary>
        public void SetMemberData(ulong member, string key, string value) { data[member + "/" + key] = value; }
    }
}
