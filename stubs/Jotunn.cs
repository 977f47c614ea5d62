/*
 * Stand-in for the Jotunn modding library: a small working replacement. A CustomRPC delivers each
 * package to the handler of the peer it is sent to (the server's handler for the server's peer id,
 * the client handler for any other), and the console commands it adds run when typed into the
 * game's Console.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

/// <summary>Marks a setting; IsAdminOnly ones are the server's to set.</summary>
public class ConfigurationManagerAttributes
{
    public bool IsAdminOnly;
}

namespace Jotunn
{
    public static class Main
    {
        public const string ModGuid = "jotunn";
    }
}

namespace Jotunn.Utils
{
    public enum CompatibilityLevel { NotEnforced, EveryoneMustHaveMod }
    public enum VersionStrictness { None, Major, Minor, Patch }

    [AttributeUsage(AttributeTargets.Class)]
    public class NetworkCompatibilityAttribute : Attribute
    {
        public CompatibilityLevel EnforceModOnClients { get; }
        public VersionStrictness EnforceSameVersion { get; }
        public NetworkCompatibilityAttribute(CompatibilityLevel enforceModOnClients, VersionStrictness enforceSameVersion)
        {
            EnforceModOnClients = enforceModOnClients;
            EnforceSameVersion = enforceSameVersion;
        }
    }
}

namespace Jotunn.Entities
{
    public class CustomRPC
    {
        public string Name { get; }
        private readonly Func<long, ZPackage, IEnumerator> _onServer, _onClient;

        internal CustomRPC(string name, Func<long, ZPackage, IEnumerator> onServer, Func<long, ZPackage, IEnumerator> onClient)
        {
            Name = name;
            _onServer = onServer;
            _onClient = onClient;
        }

        /// <summary>Runs the target peer's handler to its end on a copy of the package, read from its start.</summary>
        public void SendPackage(long target, ZPackage package)
        {
            var handler = target == ZRoutedRpc.instance.GetServerPeerID() ? _onServer : _onClient;
            IEnumerator run = handler(ZRoutedRpc.instance.m_id, new ZPackage(package.GetArray()));
            while (run.MoveNext()) { }
        }

        public void SendPackage(List<ZNetPeer> peers, ZPackage package)
        {
            foreach (ZNetPeer peer in peers) SendPackage(peer.m_uid, package);
        }
    }

    public abstract class ConsoleCommand
    {
        public abstract string Name { get; }
        public abstract string Help { get; }
        public abstract void Run(string[] args);
    }
}

namespace Jotunn.Managers
{
    using Jotunn.Entities;

    public class NetworkManager
    {
        public static NetworkManager Instance { get; } = new NetworkManager();
        public readonly Dictionary<string, CustomRPC> Rpcs = new Dictionary<string, CustomRPC>();

        public CustomRPC AddRPC(string name, Func<long, ZPackage, IEnumerator> serverReceive, Func<long, ZPackage, IEnumerator> clientReceive)
        {
            return Rpcs[name] = new CustomRPC(name, serverReceive, clientReceive);
        }
    }

    public class CommandManager
    {
        public static CommandManager Instance { get; } = new CommandManager();

        public void AddConsoleCommand(ConsoleCommand cmd)
        {
            global::Console.commands[cmd.Name] = cmd.Run;
        }
    }

    public static class GUIManager
    {
        public static GameObject CustomGUIFront;
    }
}
