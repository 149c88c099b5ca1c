// Stands in for LabFusion here; it is not LabFusion. Two copies of the example host connect over
// TCP on 127.0.0.1 (port FUSION_PORT): the host is small id 0, the one client 1. Module messages
// and each frame's head pose go to the other peer and are handed on on the main thread.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using BoneLib.BoneMenu;
using LabFusion.Entities;
using LabFusion.Network.Serialization;
using LabFusion.Player;
using LabFusion.SDK.Modules;
using LabFusion.Utilities;
using MelonLoader;
using UnityEngine;

[assembly: MelonInfo(typeof(LabFusion.FusionMelon), "LabFusion", "0.0.0", "stand-in")]

namespace LabFusion
{
    /// <summary>The melon the example registers before Huntsman when started with --fusion.</summary>
    public class FusionMelon : MelonMod
    {
        public override void OnInitializeMelon()
        {
            var p = Page.Root.CreatePage("Fusion", new Color(0.2f, 0.6f, 1f));
            p.CreateFunction("Host server", Color.white, Network.Peer.Host);
            p.CreateFunction("Join server", Color.white, Network.Peer.Join);
            p.CreateFunction("Disconnect", Color.white, Network.Peer.Disconnect);
        }

        public override void OnUpdate() => Network.Peer.Update();
    }
}

namespace LabFusion.Network
{
    /// <summary>This machine's end of the connection.</summary>
    internal static class Peer
    {
        const byte Pose = 0, Module = 1;
        static readonly ConcurrentQueue<Action> inbox = new();
        static TcpListener listener;
        static TcpClient other;
        static BinaryWriter writer;

        static int Port => int.TryParse(Environment.GetEnvironmentVariable("FUSION_PORT"), out var p) ? p : 28430;
        static void Log(string s) => Console.WriteLine("[LabFusion] " + s);

        public static void Host()
        {
            if (NetworkInfo.HasServer) { Log("already in a server"); return; }
            // This stub listens on loopback TCP and accepts a single client. LabFusion connects
            // players through its networking layers and supports more than two.
            listener = new TcpListener(IPAddress.Loopback, Port);
            listener.Start();
            NetworkInfo.HasServer = NetworkInfo.IsHost = true;
            PlayerIDManager.LocalSmallID = 0;
            Log($"hosting on 127.0.0.1:{Port}");
            var l = listener;
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        var c = l.AcceptTcpClient();
                        if (other != null) { c.Close(); continue; }
                        other = c;
                        inbox.Enqueue(() => Attach(c, 1));
                        Read(c);
                    }
                }
                catch (Exception) { }
            }) { IsBackground = true }.Start();
        }

        public static void Join()
        {
            if (NetworkInfo.HasServer) { Log("already in a server"); return; }
            try { other = new TcpClient("127.0.0.1", Port); }
            catch (SocketException e) { Log("join failed: " + e.Message); return; }
            NetworkInfo.HasServer = true;
            NetworkInfo.IsHost = false;
            PlayerIDManager.LocalSmallID = 1;
            Log($"joined 127.0.0.1:{Port}");
            Attach(other, 0);
            var c = other;
            new Thread(() => Read(c)) { IsBackground = true }.Start();
        }

        static void Attach(TcpClient c, byte id)
        {
            writer = new BinaryWriter(c.GetStream());
            NetworkPlayer.Players.Add(new NetworkPlayer
            {
                PlayerID = new PlayerID { SmallID = id },
                RigRefs = new RigRefs { Head = new GameObject($"Player {id} head").transform }
            });
            if (id == 1) { Log("player 1 joined"); MultiplayerHooking.OnPlayerJoined?.Invoke(new PlayerID { SmallID = id }); }
            else MultiplayerHooking.OnJoinedServer?.Invoke();
        }

        /// <summary>Reads on a background thread; what arrives is queued for the main thread.</summary>
        static void Read(TcpClient c)
        {
            byte from = NetworkInfo.IsHost ? (byte)1 : (byte)0;
            try
            {
                var r = new BinaryReader(c.GetStream());
                while (true)
                {
                    if (r.ReadByte() == Pose)
                    {
                        var p = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                        var q = new Quaternion(r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                        inbox.Enqueue(() => MoveHead(p, q));
                    }
                    else
                    {
                        var handler = r.ReadString();
                        var data = r.ReadBytes(r.ReadInt32());
                        inbox.Enqueue(() =>
                        {
                            if (ModuleMessageManager.Handlers.TryGetValue(handler, out var h))
                                h.Handle(new ReceivedMessage { Sender = from, Data = data });
                        });
                    }
                }
            }
            catch (Exception) { inbox.Enqueue(() => Drop(c)); }
        }

        static void MoveHead(Vector3 p, Quaternion q)
        {
            foreach (var n in NetworkPlayer.Players)
            {
                n.RigRefs.Head.SetPositionAndRotation(p, q);
                n.HasRig = true;
            }
        }

        /// <summary>The other peer has gone: a client leaves the server, a host keeps it for the next.</summary>
        static void Drop(TcpClient c)
        {
            if (c != other) return;
            if (NetworkInfo.IsHost) { Log("player 1 left"); Forget(); }
            else Disconnect();
        }

        static void Forget()
        {
            other?.Close();
            other = null;
            writer = null;
            foreach (var n in NetworkPlayer.Players) UnityEngine.Object.Destroy(n.RigRefs.Head.gameObject);
            NetworkPlayer.Players.Clear();
        }

        public static void Disconnect()
        {
            if (!NetworkInfo.HasServer) return;
            Forget();
            listener?.Stop();
            listener = null;
            NetworkInfo.HasServer = NetworkInfo.IsHost = false;
            PlayerIDManager.LocalSmallID = 0;
            Log("disconnected");
            MultiplayerHooking.OnDisconnected?.Invoke();
        }

        internal static void Send(string handler, byte[] data)
        {
            if (writer == null) return;
            try
            {
                writer.Write(Module);
                writer.Write(handler);
                writer.Write(data.Length);
                writer.Write(data);
            }
            catch (IOException) { }
        }

        /// <summary>Sends the local head's pose, then hands on what has arrived.</summary>
        public static void Update()
        {
            var head = BoneLib.Player.Head;
            if (writer != null && head != null)
            {
                try
                {
                    var p = head.position;
                    var q = head.rotation;
                    writer.Write(Pose);
                    foreach (var f in new[] { p.x, p.y, p.z, q.x, q.y, q.z, q.w }) writer.Write(f);
                }
                catch (IOException) { }
            }
            while (inbox.TryDequeue(out var a)) a();
        }
    }

    public static class NetworkInfo
    {
        public static bool HasServer { get; internal set; }
        public static bool IsHost { get; internal set; }
    }

    public class MessageRoute { }

    /// <summary>With two peers every route leads to the other one.</summary>
    public static class CommonMessageRoutes
    {
        public static readonly MessageRoute ReliableToOtherClients = new(), UnreliableToOtherClients = new(), ReliableToServer = new();
    }

    public class ReceivedMessage
    {
        public byte? Sender { get; init; }
        internal byte[] Data { get; init; }
        public T ReadData<T>() where T : INetSerializable, new()
        {
            var t = new T();
            t.Serialize(new Serializer(new BinaryReader(new MemoryStream(Data))));
            return t;
        }
    }

    public static class MessageRelay
    {
        /// <summary>
        /// This stub ignores the route and always sends to the one other peer. LabFusion delivers
        /// according to the route, reliably or not, to clients or to the server.
        /// </summary>
        public static void RelayModule<TMessage, TData>(TData data, MessageRoute route) where TData : INetSerializable
        {
            var ms = new MemoryStream();
            data.Serialize(new Serializer(new BinaryWriter(ms)));
            Peer.Send(typeof(TMessage).FullName, ms.ToArray());
        }
    }

    /// <summary>Writes values into bytes, or reads them back in the same order.</summary>
    public sealed class Serializer : INetSerializer
    {
        readonly BinaryWriter w;
        readonly BinaryReader r;
        public Serializer(BinaryWriter w) { this.w = w; }
        public Serializer(BinaryReader r) { this.r = r; }
        /// <summary>
        /// This stub's serializer handles only byte, float and string, whereas LabFusion's
        /// serializer also covers other types such as ints and bools.
        /// </summary>
        public void SerializeValue(ref byte value) { if (w != null) w.Write(value); else value = r.ReadByte(); }
        public void SerializeValue(ref float value) { if (w != null) w.Write(value); else value = r.ReadSingle(); }
        public void SerializeValue(ref string value) { if (w != null) w.Write(value ?? ""); else value = r.ReadString(); }
    }
}

namespace LabFusion.Network.Serialization
{
    public interface INetSerializer
    {
        void SerializeValue(ref byte value);
        void SerializeValue(ref float value);
        void SerializeValue(ref string value);
    }

    public interface INetSerializable
    {
        void Serialize(INetSerializer serializer);
    }
}

namespace LabFusion.Player
{
    public class PlayerID
    {
        public byte SmallID { get; init; }
        public bool IsMe => SmallID == PlayerIDManager.LocalSmallID;
    }

    public static class PlayerIDManager
    {
        public static byte LocalSmallID { get; internal set; }
    }

    public static class LocalHealth
    {
        public static bool? MortalityOverride { get; set; }
    }
}

namespace LabFusion.Entities
{
    public class RigRefs
    {
        public bool IsValid => Head != null;
        public Transform Head { get; init; }
    }

    public class NetworkPlayer
    {
        public static readonly List<NetworkPlayer> Players = new();
        public PlayerID PlayerID { get; init; }
        public bool HasRig { get; internal set; }
        public RigRefs RigRefs { get; init; }
    }
}

namespace LabFusion.SDK.Modules
{
    public abstract class Module
    {
        public abstract string Name { get; }
        public abstract string Author { get; }
        public abstract Version Version { get; }
        public abstract ConsoleColor Color { get; }
        protected virtual void OnModuleRegistered() { }
        internal void Register() => OnModuleRegistered();
    }

    public static class ModuleManager
    {
        public static void RegisterModule<T>() where T : Module, new() => new T().Register();
    }

    public abstract class ModuleMessageHandler
    {
        protected abstract void OnHandleMessage(Network.ReceivedMessage received);
        internal void Handle(Network.ReceivedMessage received) => OnHandleMessage(received);
    }

    public static class ModuleMessageManager
    {
        internal static readonly Dictionary<string, ModuleMessageHandler> Handlers = new();
        public static void RegisterHandler<T>() where T : ModuleMessageHandler, new() => Handlers[typeof(T).FullName] = new T();
    }
}

namespace LabFusion.Utilities
{
    /// <summary>Raised on the main thread.</summary>
    public static class MultiplayerHooking
    {
        public static Action OnJoinedServer;
        public static Action OnDisconnected;
        public static Action<PlayerID> OnPlayerJoined;
    }
}
