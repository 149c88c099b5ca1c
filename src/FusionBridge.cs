/*
 * Carries spider state and commands between peers over LabFusion, while the mod still loads and
 * runs without it. Callers use FusionBridge, whose wrappers check HasFusion and InServer before
 * they step into FusionImpl. FusionImpl picks one of three routes and relays a HuntsmanData that
 * wraps a NetMsg. On arrival, HuntsmanMessage reads the data back and hands it, with the sender
 * id, to Main.OnNetMessage. The host, or a lone player, is the authority: only it sends to
 * clients, and other peers send requests and damage to the server. Init must run first, because
 * every other property reads HasFusion.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using LabFusion.Entities;
using LabFusion.Network;
using LabFusion.Network.Serialization;
using LabFusion.Player;
using LabFusion.SDK.Modules;
using LabFusion.Utilities;

namespace Huntsman;

/// <summary>
/// One wire message. Poses fly unreliably 20 times a second, commands go reliably.
/// Every message is one module type distinguished by the first byte of the payload.
/// </summary>
public class NetMsg
{
    /// <summary>
    /// Selects which constant below the message is, and so which fields HuntsmanData.Serialize
    /// writes after Kind and Spider; fields outside that set are not sent.
    /// </summary>
    public byte Kind;
    /// <summary>
    /// Id of the spider the message concerns. It is written for every kind, even RequestSpawn and
    /// RequestClear, which leave it at 0.
    /// </summary>
    public byte Spider;
    public Vector3 Pos, Up, Fwd;
    /// <summary>
    /// Body height from Spider.BodyHeight, which clients pass on to PushSnapshot.
    /// </summary>
    public float H;
    /// <summary>
    /// StateId is the spider's state cast to a byte. Flags packs 1 for dead and 2 for airborne.
    /// </summary>
    public byte StateId, Flags;
    public float Health, MaxHealth;
    public string Key = "";
    public float Vol, Pitch;
    /// <summary>
    /// Small id of the killed player; each receiver compares it with FusionBridge.LocalId.
    /// </summary>
    public byte Victim;
    /// <summary>
    /// Damage a client asks the authority to apply; the receiver clamps it to 0..500.
    /// </summary>
    public float Amount;

    /// <summary>
    /// Spawn, Despawn, Snapshot, Sound and Kill go from the host to clients; Damage, RequestSpawn
    /// and RequestClear go to the server.
    /// </summary>
    public const byte Spawn = 1, Despawn = 2, Snapshot = 3, Sound = 4, Kill = 5, Damage = 6, RequestSpawn = 7, RequestClear = 8;
}

/// <summary>
/// All the LabFusion API lives behind the [MethodImpl(NoInlining)] methods below. Without
/// them the JIT resolves every LabFusion type reference in this class (a local typed as one of
/// them is enough) the moment the class loads, which throws TypeLoadException when LabFusion
/// is missing, and the whole mod dies.
/// </summary>
public static class FusionBridge
{
    /// <summary>
    /// Set only by Init. It is true when a melon named LabFusion or Fusion is loaded and module
    /// registration did not throw.
    /// </summary>
    public static bool HasFusion { get; private set; }

    public static void Init()
    {
        // Detects the mod by name through MelonLoader, so no LabFusion type is touched before it
        // is known to be present.
        foreach (var m in MelonLoader.MelonBase.RegisteredMelons)
            if (m.Info.Name == "LabFusion" || m.Info.Name == "Fusion") HasFusion = true;
        if (!HasFusion) { Main.Log("Fusion not found - single player only"); return; }
        // If registration throws, HasFusion goes back to false and every later call behaves as
        // single player.
        try { RegisterModule(); Main.Log("registered Fusion module"); }
        catch (System.Exception e) { HasFusion = false; Main.Error("Fusion module registration failed, multiplayer disabled: " + e); }
    }

    [MethodImpl(MethodImplOptions.NoInlining)] static void RegisterModule() => FusionImpl.Register();

    /// <summary>
    /// HasFusion is checked first, so FusionImpl is never reached when LabFusion is absent.
    /// </summary>
    public static bool InServer => HasFusion && ImplHasServer();
    /// <summary>
    /// Outside a server every peer is its own authority, so single-player play runs the host paths.
    /// </summary>
    public static bool IsAuthority => !InServer || ImplIsHost();
    public static byte LocalId => InServer ? ImplLocalId() : (byte)0;

    [MethodImpl(MethodImplOptions.NoInlining)] static bool ImplHasServer() => FusionImpl.HasServer;
    [MethodImpl(MethodImplOptions.NoInlining)] static bool ImplIsHost() => FusionImpl.IsHost;
    [MethodImpl(MethodImplOptions.NoInlining)] static byte ImplLocalId() => FusionImpl.LocalId;

    /// <summary>
    /// Adds connected remote players to the target list; outside a server the list is left
    /// unchanged.
    /// </summary>
    public static void AppendRemoteTargets(List<Target> list) { if (InServer) ImplAppend(list); }

    [MethodImpl(MethodImplOptions.NoInlining)] static void ImplAppend(List<Target> list) => FusionImpl.AppendRemoteTargets(list);

    /// <summary>
    /// Only the host sends to clients, on route 0 when reliable and route 1 otherwise. On a client
    /// or offline, the message is dropped.
    /// </summary>
    static void ToClients(NetMsg m, bool reliable = true) { if (InServer && ImplIsHost()) ImplSend(m, reliable ? 0 : 1); }
    /// <summary>
    /// Sent whenever in a server. The receiving side acts on requests and damage only where it
    /// holds authority.
    /// </summary>
    static void ToServer(NetMsg m) { if (InServer) ImplSend(m, 2); }
    [MethodImpl(MethodImplOptions.NoInlining)] static void ImplSend(NetMsg m, int route) => FusionImpl.Send(m, route);

    // ---- senders -------------------------------------------------------------

    public static void SendSpawn(Spider s) => ToClients(new NetMsg { Kind = NetMsg.Spawn, Spider = s.Id, Pos = s.Pos, Fwd = s.Fwd });
    public static void SendDespawn(byte id) => ToClients(new NetMsg { Kind = NetMsg.Despawn, Spider = id });
    public static void SendSound(byte id, string key, float vol, float pitch) => ToClients(new NetMsg { Kind = NetMsg.Sound, Spider = id, Key = key, Vol = vol, Pitch = pitch });
    public static void SendKill(byte id, byte victim) => ToClients(new NetMsg { Kind = NetMsg.Kill, Spider = id, Victim = victim });
    public static void SendDamage(byte id, float amount) => ToServer(new NetMsg { Kind = NetMsg.Damage, Spider = id, Amount = amount });
    public static void RequestSpawn(Vector3 pos, Vector3 fwd) => ToServer(new NetMsg { Kind = NetMsg.RequestSpawn, Pos = pos, Fwd = fwd });
    public static void RequestClear() => ToServer(new NetMsg { Kind = NetMsg.RequestClear });

    /// <summary>
    /// Sent on the unreliable route, since each snapshot carries the full pose, state and health
    /// and the next one covers a lost one. For example, a dead spider in the air packs 1 | 2 = 3.
    /// </summary>
    public static void SendSnapshot(Spider s) => ToClients(new NetMsg
    {
        Kind = NetMsg.Snapshot, Spider = s.Id, Pos = s.Pos, Up = s.Up, Fwd = s.Fwd, H = s.BodyHeight,
        StateId = (byte)s.StateId, Flags = (byte)((s.Dead ? 1 : 0) | (s.Airborne ? 2 : 0)),
        Health = s.Health, MaxHealth = s.MaxHealth
    }, reliable: false);

    // ---- hooks from Main -----------------------------------------------------

    /// <summary>Drop whatever local spiders are sitting in the level and let the server re-spawn ours.</summary>
    public static void OnJoinedServer() => Spider.DestroyAll();
    /// <summary>
    /// Leaving also clears every spider, authority ones included, so the next session starts empty.
    /// </summary>
    public static void OnLeftServer() => Spider.DestroyAll();

    /// <summary>
    /// The authority replays a Spawn for every existing spider so a newcomer learns of them. These
    /// go to all other clients, not only the new one.
    /// </summary>
    public static void OnPlayerJoined()
    {
        if (!IsAuthority) return;
        foreach (var s in Spider.All) SendSpawn(s);
    }

    /// <summary>
    /// Sets or clears LabFusion's local mortality override; outside a server nothing happens.
    /// </summary>
    public static void ForceMortal(bool on) { if (InServer) ImplForceMortal(on); }
    [MethodImpl(MethodImplOptions.NoInlining)] static void ImplForceMortal(bool on) => FusionImpl.ForceMortal(on);
}

/// <summary>
/// Every LabFusion type reference lives in this class, for the same JIT reason FusionBridge puts
/// it behind NoInlining. Routes: 0 reliable to clients, 1 unreliable to clients, 2 reliable to the server.
/// </summary>
internal static class FusionImpl
{
    /// <summary>
    /// Called once from FusionBridge.Init. The three hooks route connection events back into
    /// FusionBridge.
    /// </summary>
    public static void Register()
    {
        ModuleManager.RegisterModule<HuntsmanModule>();
        MultiplayerHooking.OnJoinedServer += () => FusionBridge.OnJoinedServer();
        MultiplayerHooking.OnDisconnected += () => FusionBridge.OnLeftServer();
        MultiplayerHooking.OnPlayerJoined += (_) => FusionBridge.OnPlayerJoined();
    }

    public static bool HasServer => LabFusion.Network.NetworkInfo.HasServer;
    public static bool IsHost => NetworkInfo.IsHost;
    public static byte LocalId => PlayerIDManager.LocalSmallID;

    public static void AppendRemoteTargets(List<Target> list)
    {
        foreach (var p in NetworkPlayer.Players)
        {
            // Skips the local player and any player without a rig or a head. Each remaining player
            // becomes a target built by Targets.Make from its small id and head transform.
            if (p == null || p.PlayerID == null || p.PlayerID.IsMe || !p.HasRig) continue;
            var r = p.RigRefs;
            if (r == null || !r.IsValid || r.Head == null) continue;
            list.Add(Targets.Make(p.PlayerID.SmallID, false, r.Head));
        }
    }

    public static void Send(NetMsg m, int route)
    {
        // Any route number other than 0 or 1 falls through to the reliable server route.
        MessageRoute route2 = route == 1
            ? CommonMessageRoutes.UnreliableToOtherClients
            : route == 0 ? CommonMessageRoutes.ReliableToOtherClients : CommonMessageRoutes.ReliableToServer;
        MessageRelay.RelayModule<HuntsmanMessage, HuntsmanData>(new HuntsmanData { M = m }, route2);
    }

    /// <summary>
    /// true forces mortality; false sets the override back to null rather than to false.
    /// </summary>
    public static void ForceMortal(bool on) => LocalHealth.MortalityOverride = on ? (bool?)true : null;
}

public class HuntsmanModule : Module
{
    public override string Name => "Huntsman";
    public override string Author => "Huntsman";
    public override System.Version Version => new(1, 1, 0);
    public override System.ConsoleColor Color => System.ConsoleColor.DarkRed;
    /// <summary>
    /// The message handler is registered only when LabFusion registers this module.
    /// </summary>
    protected override void OnModuleRegistered() => ModuleMessageManager.RegisterHandler<HuntsmanMessage>();
}

/// <summary>
/// Wraps one NetMsg. The same Serialize both writes and reads through ref values, so the order of
/// its calls is the wire format.
/// </summary>
public class HuntsmanData : INetSerializable
{
    public NetMsg M = new();

    /// <summary>
    /// Serializes x, y and z in that order and rebuilds the vector, so reading fills v and writing
    /// leaves it as it was.
    /// </summary>
    static void V(INetSerializer s, ref Vector3 v)
    {
        float x = v.x, y = v.y, z = v.z;
        s.SerializeValue(ref x); s.SerializeValue(ref y); s.SerializeValue(ref z);
        v = new Vector3(x, y, z);
    }

    public void Serialize(INetSerializer s)
    {
        // m refers to the same NetMsg as M, so values read into its fields land in the held
        // message.
        var m = M;
        s.SerializeValue(ref m.Kind);
        s.SerializeValue(ref m.Spider);
        // Kind goes first so a reader knows which fields follow. Despawn, RequestClear and unknown
        // kinds carry nothing beyond Kind and Spider.
        switch (m.Kind)
        {
            case NetMsg.Spawn: case NetMsg.RequestSpawn:
                V(s, ref m.Pos); V(s, ref m.Fwd); break;
            case NetMsg.Snapshot:
                V(s, ref m.Pos); V(s, ref m.Up); V(s, ref m.Fwd);
                s.SerializeValue(ref m.H); s.SerializeValue(ref m.StateId); s.SerializeValue(ref m.Flags);
                s.SerializeValue(ref m.Health); s.SerializeValue(ref m.MaxHealth);
                break;
            case NetMsg.Sound:
                s.SerializeValue(ref m.Key); s.SerializeValue(ref m.Vol); s.SerializeValue(ref m.Pitch); break;
            case NetMsg.Kill:
                s.SerializeValue(ref m.Victim); break;
            case NetMsg.Damage:
                s.SerializeValue(ref m.Amount); break;
        }
    }
}

public class HuntsmanMessage : ModuleMessageHandler
{
    protected override void OnHandleMessage(ReceivedMessage received)
    {
        var d = received.ReadData<HuntsmanData>();
        // A message without a sender id is passed on with Targets.None as its sender.
        Main.OnNetMessage(d.M, received.Sender ?? Targets.None);
    }
}
