// The host's part, played here because the game can't be had: loads the melons as MelonLoader does,
// builds a level of boxes and a player like the game, and takes typed commands on standard input.
using System;
using System.Globalization;
using System.Linq;
using System.Reflection;
using BoneLib;
using BoneLib.BoneMenu;
using Il2CppSLZ.Marrow;
using MelonLoader;
using UnityEngine;

namespace Huntsman.Example;

/// <summary>
/// Static state shared by every command: Health, Head and Gun are set once by BuildPlayer during
/// Boot and then read by Goto, Look, Aim, Respawn, Status and the fire and god commands, so Boot
/// must run before Run or Frames.
/// </summary>
public static class Host
{
    /// <summary>
    /// One frame of game time, 1/60 s. Frames advances Time.time by exactly this each step, so 60
    /// frames make one game second however long they take in real time.
    /// </summary>
    public const float Dt = 1f / 60f;
    public static readonly Vector3 Start = new(0, 0, -20);
    public static Player_Health Health;
    public static Transform Head;
    public static Gun Gun;
    /// <summary>
    /// A value of 0 means no respawn is pending. Otherwise it holds the Time.time at which Respawn
    /// revives the player. It is never 0 when set, because Frames has already advanced Time.time
    /// past 0.
    /// </summary>
    static float respawnAt;

    /// <summary>Registers the melon an assembly names in its [MelonInfo], as MelonLoader does.</summary>
    static void Register(Assembly asm)
    {
        var info = asm.GetCustomAttribute<MelonInfoAttribute>();
        // An assembly without [MelonInfo] gives a null info, and this line then throws. The melon
        // type needs a public parameterless constructor.
        var melon = (MelonBase)Activator.CreateInstance(info.SystemType);
        melon.Info = info;
        melon.LoggerInstance = new MelonLogger.Instance(info.Name);
        // The list order is the order in which OnInitializeMelon and OnUpdate run.
        MelonBase.RegisteredMelons.Add(melon);
    }

    public static void Boot(bool fusion)
    {
        // With --fusion, Fusion registers first, so its page is the first under the root menu and
        // its network update runs before Huntsman's each frame.
        if (fusion) Register(typeof(LabFusion.FusionMelon).Assembly);
        Register(typeof(Main).Assembly);
        // This runs before BuildLevel and BuildPlayer, so Player.Head and the rig are still null
        // during initialisation. Level work has to wait for OnLevelLoaded below.
        foreach (MelonMod m in MelonBase.RegisteredMelons) m.OnInitializeMelon();
        BuildLevel();
        BuildPlayer();
        // Raised only after the boxes and the player exist. The single frame then gives each melon
        // its first OnUpdate.
        Hooking.OnLevelLoaded?.Invoke(new LevelInfo());
        Frames(1);
    }

    public static GameObject Box(string name, Vector3 center, Vector3 size)
    {
        var go = new GameObject(name);
        go.transform.position = center;
        // The size is the full extent, so a box spans center ± size/2.
        go.AddComponent<BoxCollider>().size = size;
        return go;
    }

    /// <summary>A 60 x 60 m floor walled round, a roofed corner, a low table and an inner wall.</summary>
    static void BuildLevel()
    {
        // Centered at y -0.5 with height 1, the floor's top is at y 0 and its edges are at ±30.
        Box("floor", new(0, -0.5f, 0), new(60, 1, 60));
        // Each wall runs 30..31 out from the centre, 62 long so the walls meet at the corners, and
        // 0..4 m high.
        Box("wall N", new(0, 2, 30.5f), new(62, 4, 1));
        Box("wall S", new(0, 2, -30.5f), new(62, 4, 1));
        Box("wall E", new(30.5f, 2, 0), new(1, 4, 62));
        Box("wall W", new(-30.5f, 2, 0), new(1, 4, 62));
        // The roof covers x and z 15..30 at heights 3.0 to 3.3, under the 4 m wall tops in the
        // north-east corner.
        Box("roof", new(22.5f, 3.15f, 22.5f), new(15, 0.3f, 15));
        // The table's top is at 0.7 m, over x -11..-9 and z -10.5..-9.5.
        Box("table", new(-10, 0.65f, -10), new(2, 0.1f, 1));
        // The inner wall spans x -15..15, is 0.3 thick around z 0 and is 4 m high, so it stands
        // between Start (z -20) and the northern half.
        Box("inner wall", new(0, 2, 0), new(30, 4, 0.3f));
    }

    static void BuildPlayer()
    {
        var rig = new GameObject("[RigManager]").AddComponent<RigManager>();
        Health = rig.gameObject.AddComponent<Player_Health>();
        // Current and max health start equal at 100; Respawn restores current health to max.
        Health.curr_Health = Health.max_Health = 100;
        rig.health = Health;
        Head = new GameObject("Head").transform;
        Gun = new GameObject("Gun").AddComponent<Gun>();
        Gun.firePointTransform = new GameObject("firePoint").transform;
        Player.RigManager = rig;
        Player.Head = Head;
        Player.LeftHand = new GameObject("LeftHand").AddComponent<Hand>();
        Player.RightHand = new GameObject("RightHand").AddComponent<Hand>();
        // The gun is attached to the right hand, so
        // Player.GetComponentInHand<Gun>(Player.RightHand) finds it.
        Player.RightHand.AttachedObject = Gun.gameObject;
        // Goto must come before Look, because Look aims from Head.position. The target one metre
        // ahead faces the head along +z, toward the inner wall.
        Goto(Start);
        Look(Head.position + Vector3.forward);
    }

    public static void Goto(Vector3 feet)
    {
        // The head is 1.7 m above the feet; Status subtracts the same 1.7 to report the feet. The
        // rotation is kept.
        Head.position = feet + Vector3.up * 1.7f;
        Aim();
    }

    public static void Look(Vector3 p)
    {
        // Only the rotation changes, with world up, so the head never rolls. The position stays.
        Head.rotation = Quaternion.LookRotation(p - Head.position, Vector3.up);
        Aim();
    }

    /// <summary>The hands and the gun follow the head; the gun's fire point along its aim.</summary>
    static void Aim()
    {
        var right = Head.rotation * Vector3.right;
        // Each hand sits 0.25 m to its side, 0.3 m ahead and 0.3 m below the head. The right hand
        // and the gun share one point, so the gun follows the head directly.
        Player.LeftHand.transform.position = Head.position - right * 0.25f + Head.forward * 0.3f - Vector3.up * 0.3f;
        Player.RightHand.transform.position = Gun.transform.position = Head.position + right * 0.25f + Head.forward * 0.3f - Vector3.up * 0.3f;
        // The fire point is 0.4 m straight ahead on the line of sight and takes the head's
        // rotation, so it points exactly where the head looks, not from the lower gun position.
        Gun.firePointTransform.SetPositionAndRotation(Head.position + Head.forward * 0.4f, Head.rotation);
    }

    public static void Frames(int n)
    {
        for (int i = 0; i < n; i++)
        {
            var wall = DateTime.UtcNow;
            // Game time advances by Dt whatever the real time taken. Offline, "frames 180" moves
            // Time.time forward 3 s at once.
            Time.deltaTime = Dt;
            Time.time += Dt;
            // Respawn runs before the melons update, so a player revived this frame is already
            // alive when they run.
            Respawn();
            // The loop iterates a copy, so the list can change during an OnUpdate without breaking
            // it.
            foreach (MelonMod m in MelonBase.RegisteredMelons.ToArray()) m.OnUpdate();
            // While a server is up, frames run at real-time pace so that two peers move together.
            if (LabFusion.Network.NetworkInfo.HasServer)
                System.Threading.Thread.Sleep(Math.Max(0, (int)(Dt * 1000 - (DateTime.UtcNow - wall).TotalMilliseconds)));
        }
    }

    /// <summary>A dead player is alive again at the start point 3 s later, as the game respawns it.</summary>
    static void Respawn()
    {
        if (Health.alive) return;
        // On the first frame the player is seen dead, a revival is scheduled 3 game seconds later,
        // which is 180 frames of Dt.
        if (respawnAt == 0)
        {
            respawnAt = Time.time + 3f;
            Console.WriteLine($"[game] the player died at {Time.time:F2} s");
        }
        else if (Time.time >= respawnAt)
        {
            // Clearing the deadline first lets the next death schedule a new one.
            respawnAt = 0;
            Health.alive = true;
            Health.curr_Health = Health.max_Health;
            // Goto also re-aims the hands and the gun; the head keeps its rotation.
            Goto(Start);
            Console.WriteLine($"[game] the player respawned at {Start}");
        }
    }

    /// <summary>
    /// The two-space indent lists elements under their page; the reply to press/up/down/toggle
    /// trims it. Invariant culture and "0.##" print 2.50 as 2.5 in any locale. A nested Page falls
    /// to the last case and shows only its name.
    /// </summary>
    static string Describe(Element e) => e switch
    {
        FunctionElement => $"  [{e.ElementName}]",
        NumberElement n => string.Format(CultureInfo.InvariantCulture, "  {0} = {1:0.##} (step {2:0.##}, {3:0.##}..{4:0.##})", e.ElementName, n.Value, n.Increment, n.MinValue, n.MaxValue),
        BoolElement b => $"  {e.ElementName} = {(b.Value ? "on" : "off")}",
        _ => "  " + e.ElementName
    };

    /// <summary>The spider's model pieces that stand about it.</summary>
    public static int PiecesPlaced(Spider s) => UnityEngine.Object.FindObjectsOfType<MeshFilter>()
        .Count(m => m.transform.parent == s.Root.transform && Vector3.Distance(m.transform.position, s.Pos) < 3f);

    static void Status()
    {
        Console.WriteLine($"player: health {Health.curr_Health:0.#}/{Health.max_Health:0.#}, {(Health.alive ? "alive" : "dead")}, {Health.healthMode}, feet at {Head.position - Vector3.up * 1.7f}");
        foreach (var s in Spider.All)
        {
            // A spider with no model pieces within 3 m of its position reports 0 pieces.
            Console.WriteLine($"spider {s.Id}: {(s.Authority ? "authority" : "mirror")}, {s.PostureState.Name}, {s.Surface}, at {s.Pos}, health {s.Health:0.#}/{s.MaxHealth:0.#}, {PiecesPlaced(s)} pieces placed");
        }
        if (Spider.All.Count == 0) Console.WriteLine("no spiders");
    }

    /// <summary>
    /// w[0] is the command word, and X Y Z come from w[1] to w[3]. A non-number throws a
    /// FormatException out of Run.
    /// </summary>
    static Vector3 Point(string[] w) => new(float.Parse(w[1], CultureInfo.InvariantCulture), float.Parse(w[2], CultureInfo.InvariantCulture), float.Parse(w[3], CultureInfo.InvariantCulture));

    /// <summary>One typed command; false on quit.</summary>
    public static bool Run(string line)
    {
        // The line is split at the first space only, so names keep their inner spaces. "press Host
        // server" gives w[0] "press" and arg "Host server".
        var w = line.Trim().Split(' ', 2);
        string arg = w.Length > 1 ? w[1] : "";
        switch (w[0])
        {
            case "": return true;
            case "quit": return false;
            case "menu":
                // Only pages directly under the root are listed, each with its own elements.
                foreach (var p in Page.Root.Elements.OfType<Page>())
                {
                    Console.WriteLine(p.ElementName);
                    foreach (var e in p.Elements) Console.WriteLine(Describe(e));
                }
                return true;
            case "press" or "up" or "down" or "toggle":
                // The first element with that exact name across the root pages wins, so a name
                // used on two pages reaches only the first.
                var el = Page.Root.Elements.OfType<Page>().SelectMany(p => p.Elements).FirstOrDefault(e => e.ElementName == arg);
                if (el == null) { Console.WriteLine($"no element '{arg}'"); return true; }
                // Each verb needs the matching element type. "up" on a BoolElement falls to the
                // error branch and changes nothing.
                if (w[0] == "press" && el is FunctionElement f) f.Press();
                else if (w[0] == "up" && el is NumberElement n) n.Increase();
                else if (w[0] == "down" && el is NumberElement m) m.Decrease();
                else if (w[0] == "toggle" && el is BoolElement b) b.Toggle();
                else { Console.WriteLine($"'{arg}' can't be used with {w[0]}"); return true; }
                Console.WriteLine(Describe(el).Trim());
                return true;
            case "frames":
                // A missing or non-integer count throws. "frames 0" runs nothing and only prints
                // the time.
                Frames(int.Parse(arg));
                Console.WriteLine($"t = {Time.time:F2} s");
                return true;
            case "goto" or "look":
                // The line is split again on runs of spaces, because arg kept X Y Z as one string.
                // Exactly three numbers are required.
                var v = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (v.Length != 4) { Console.WriteLine($"{w[0]} X Y Z"); return true; }
                if (w[0] == "goto") Goto(Point(v)); else Look(Point(v));
                Console.WriteLine($"head at {Head.position}, looking along {Head.forward}");
                return true;
            case "fire":
                Hooking.OnPostFireGun?.Invoke(Gun);
                Console.WriteLine("bang");
                return true;
            case "god":
                // Anything but "on", including no argument, makes the player mortal. The mode is
                // passed as its int value.
                Health.SetHealthMode((int)(arg == "on" ? Il2CppSLZ.Marrow.Health.HealthMode.Invincible : Il2CppSLZ.Marrow.Health.HealthMode.Mortal));
                Console.WriteLine($"player is {Health.healthMode}");
                return true;
            case "reload":
                // Subscribers see an unload followed by a load. The boxes and the player
                // themselves are not rebuilt.
                Hooking.OnLevelUnloaded?.Invoke();
                Hooking.OnLevelLoaded?.Invoke(new LevelInfo());
                Console.WriteLine("level reloaded");
                return true;
            case "status":
                Status();
                return true;
            default:
                Console.WriteLine($"unknown command '{w[0]}'");
                return true;
        }
    }

    static void Main(string[] args)
    {
        // "--fusion" counts wherever it appears among the arguments.
        Boot(args.Contains("--fusion"));
        Console.WriteLine("level loaded. Commands: menu, press/up/down/toggle NAME, frames N, goto X Y Z, look X Y Z, fire, god on|off, reload, status, quit");
        string line;
        // The loop ends at the end of input as well as on quit.
        while ((line = Console.ReadLine()) != null)
        {
            // Each input line is echoed, so output from piped commands shows each command before
            // its result.
            Console.WriteLine("> " + line);
            if (!Run(line)) break;
        }
    }
}
