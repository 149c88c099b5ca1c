/*
 * Registers the mod's settings as MelonLoader preference entries in one category and exposes each
 * through a static property that goes to the entry's Value on every access. Init has to run before
 * any property or Save is used, because the category and every entry field stay null until it
 * does.
 */
using MelonLoader;

namespace Huntsman
{
    // Values are read live from the entries each time, so changing them in the menu takes
    // effect without reloading.
    public static class Prefs
    {
        static MelonPreferences_Category cat;
        static MelonPreferences_Entry<float> speed;
        static MelonPreferences_Entry<float> health;
        static MelonPreferences_Entry<float> damage;
        static MelonPreferences_Entry<float> volume;
        static MelonPreferences_Entry<float> respawnGrace;
        static MelonPreferences_Entry<float> fleeTime;
        static MelonPreferences_Entry<int> maxSpiders;
        static MelonPreferences_Entry<bool> forceKill;
        static MelonPreferences_Entry<bool> debug;
        static MelonPreferences_Entry<bool> flipV;

        /// <summary>
        /// A setter writes straight into the entry, so the next read anywhere returns the new
        /// value.
        /// </summary>
        public static float Speed { get { return speed.Value; } set { speed.Value = value; } }
        public static float Health { get { return health.Value; } set { health.Value = value; } }
        public static float Damage { get { return damage.Value; } set { damage.Value = value; } }
        public static float Volume { get { return volume.Value; } set { volume.Value = value; } }
        /// <summary>
        /// RespawnGrace, DebugLog and FlipV have getters only, so code can read them but not set
        /// them through this class.
        /// </summary>
        public static float RespawnGrace { get { return respawnGrace.Value; } }
        public static float FleeTime { get { return fleeTime.Value; } set { fleeTime.Value = value; } }
        public static int MaxSpiders { get { return maxSpiders.Value; } set { maxSpiders.Value = value; } }
        public static bool ForceKill { get { return forceKill.Value; } set { forceKill.Value = value; } }
        public static bool DebugLog { get { return debug.Value; } }

        /// <summary>
        /// Model.Load reads this while building meshes and builds them only on its first call, so a
        /// change afterwards leaves built meshes as they are; with it on, a stored V of 0.25
        /// becomes 0.75.
        /// </summary>
        public static bool FlipV { get { return flipV.Value; } }

        public static void Init()
        {
            // The second argument of each CreateEntry is the default the entry takes when no saved
            // value exists.
            cat = MelonPreferences.CreateCategory("Huntsman");
            speed = cat.CreateEntry("SpeedMultiplier", 1.0f, "Movement speed multiplier for all huntsmen");
            health = cat.CreateEntry("Health", 600f, "Health of a huntsman");
            damage = cat.CreateEntry("DamagePerShot", 30f, "Damage one gunshot does to a huntsman");
            volume = cat.CreateEntry("Volume", 1.0f, "Volume of huntsman sounds");
            respawnGrace = cat.CreateEntry("RespawnGrace", 8f, "Seconds a killed player is ignored while they respawn");
            fleeTime = cat.CreateEntry("FleeTime", 10f, "Seconds it runs away after killing someone (0 = keeps hunting)");
            maxSpiders = cat.CreateEntry("MaxSpiders", 4, "Most huntsmen alive at once");
            forceKill = cat.CreateEntry("KillEvenWhenInvincible", true, "Kill the player even if the level or lobby has player death turned off");
            debug = cat.CreateEntry("Debug", false, "Log state changes to the console");
            flipV = cat.CreateEntry("FlipTextureV", true, "Flip the texture V coordinate (only change if the spider's texture looks scrambled)");
        }

        public static void Save() { cat.SaveToFile(false); }
    }
}
