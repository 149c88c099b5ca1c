// Stands in for the game's Il2CppSLZ.Marrow assembly here; it is not the game. The player's health
// follows its modes; the rig, gun and hands are plain holders that the host sets up.
using UnityEngine;

namespace Il2CppSLZ.Marrow
{
    public class Health : MonoBehaviour
    {
        public enum HealthMode { Invincible, Mortal }
        public HealthMode healthMode = HealthMode.Mortal;
        public bool alive = true;
        public void SetHealthMode(int mode) => healthMode = (HealthMode)mode;
    }

    public class Player_Health : Health
    {
        public float curr_Health, max_Health;

        /// <summary>Ignored while invincible; the player dies at 0 or below.</summary>
        public void TAKEDAMAGE(float damage)
        {
            if (healthMode == HealthMode.Invincible) return;
            curr_Health -= damage;
            if (curr_Health <= 0) alive = false;
        }

        public void ApplyKillDamage() => TAKEDAMAGE(curr_Health);
    }

    public class RigManager : MonoBehaviour
    {
        public Health health;
    }

    public class Gun : MonoBehaviour
    {
        public Transform firePointTransform;
    }

    public class Hand : MonoBehaviour
    {
        /// <summary>What the hand holds, or null.</summary>
        public GameObject AttachedObject;
    }
}
