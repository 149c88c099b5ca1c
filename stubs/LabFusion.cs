// Stands in for LabFusion here; it is not LabFusion. Only its API surface so far; no server.
using System;
using System.Collections.Generic;
using LabFusion.Entities;
using LabFusion.Network.Serialization;
using LabFusion.Player;
using UnityEngine;

namespace LabFusion.Network
{
    public static class NetworkInfo
    {
        public static bool HasServer => false;
        public static bool IsHost => false;
    }

    public class MessageRoute { }

    public static class CommonMessageRoutes
    {
        public static readonly MessageRoute ReliableToOtherClients = new(), UnreliableToOtherClients = new(), ReliableToServer = new();
    }

    public class ReceivedMessage
    {
        public byte? Sender { get; init; }
        public T ReadData<T>() where T : INetSerializable, new() => new();
    }

    public static class MessageRelay
    {
        public static void RelayModule<TMessage, TData>(TData data, MessageRoute route) where TData : INetSerializable { }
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
        protected abstract void OnHandleMessage(LabFusion.Network.ReceivedMessage received);
        internal void Handle(LabFusion.Network.ReceivedMessage received) => OnHandleMessage(received);
    }

    public static class ModuleMessageManager
    {
        internal static readonly Dictionary<string, ModuleMessageHandler> Handlers = new();
        public static void RegisterHandler<T>() where T : ModuleMessageHandler, new() => Handlers[typeof(T).FullName] = new T();
    }
}

namespace LabFusion.Utilities
{
    public static class MultiplayerHooking
    {
        public static Action OnJoinedServer;
        public static Action OnDisconnected;
        public static Action<PlayerID> OnPlayerJoined;
    }
}
