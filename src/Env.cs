/*
 * Gives one place to query network role, local player and world state, all read live from the
 * game's singletons without caching.
 */

namespace Huginn
{
    internal static class Env
    {
        public static bool ZNetReady { get { return ZNet.instance != null; } }
        public static bool IsServer { get { return ZNet.instance != null && ZNet.instance.IsServer(); } }
        public static bool IsDedicated { get { return ZNet.instance != null && ZNet.instance.IsDedicated(); } }

        /// <summary>The client has a minimap (the Minimap component only exists on clients, also on a
        /// listen/host server). Gates the parts of Huginn that drive the map UI. Deliberately NOT part
        /// of <see cref="WorldActive"/>, so server-only work still runs without a minimap.</summary>
        public static bool HasMinimap { get { return Minimap.instance != null; } }
        public static bool InWorld { get { return Player.m_localPlayer != null; } }
        /// <summary>
        /// On a server, a host included, this needs ZNet and ZNetScene to exist, so the host's death
        /// doesn't end it. A client needs a spawned local player.
        /// </summary>
        public static bool WorldActive { get { return IsServer ? ZNetReady && ZNetScene.instance != null : InWorld; } }

        /// <summary>
        /// Returns 0 when no player is spawned.
        /// </summary>
        public static long LocalPlayerId { get { return Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0L; } }
        /// <summary>
        /// Falls back to "world" before networking starts.
        /// </summary>
        public static string WorldName { get { return ZNet.instance != null ? ZNet.instance.GetWorldName() : "world"; } }
    }
}
