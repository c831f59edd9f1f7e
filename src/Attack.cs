using UnityEngine;

namespace RapBattle
{
    // One attack in flight. Orb is what the player aims with and is null for the opponent's.
    internal class Attack
    {
        /// <summary>
        /// Warn and HitAt are on the same clock as SongPos; the HUD telegraph runs from one to the
        /// other.
        /// </summary>
        public float Warn;
        public float HitAt;
        public bool Parry;
        public int State;
        public bool Success;
        public bool Parried;
        public float ResolvedAt;
        public GameObject Orb;
        public Vector3 From;
        public bool Combo;
    }
}
