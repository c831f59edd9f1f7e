using System;
using System.Collections.Generic;
using UnityEngine;

namespace RapBattle
{
    // Quiets the in-game trails on a body while it's on the rap stage:
    // its TrailRenderers stop emitting and are cleared at attach and again
    // every frame in Tick() while attached, and the renderers of attack
    // trails that follow the body are hidden. Restore() undoes both at detach.
    internal class TrailGuard
    {
        private readonly Transform root;
        /// <summary>
        /// Shared by every guard. All guards built in the same frame reuse one lookup, so an attack
        /// trail spawned later in that frame is not seen.
        /// </summary>
        private static AttackTrail[] attackTrails;
        private static int attackTrailsFrame = -1;
        private readonly List<TrailRenderer> trails = new List<TrailRenderer>();
        /// <summary>
        /// Indexed in step with trails; Restore reads it by the same index.
        /// </summary>
        private readonly List<bool> wasEmitting = new List<bool>();
        private readonly List<Renderer> hidden = new List<Renderer>();

        public TrailGuard(Transform root)
        {
            this.root = root;
            // With no root, nothing is collected, and Tick and Restore do nothing.
            if (root == null) return;
            foreach (TrailRenderer tr in root.GetComponentsInChildren<TrailRenderer>(true))
            {
                trails.Add(tr);
                wasEmitting.Add(tr.emitting);
            }

            // look the attack trails up once per frame at most
            if (attackTrailsFrame != Time.frameCount)
            {
                attackTrailsFrame = Time.frameCount;
                try
                {
                    attackTrails = UnityEngine.Object.FindObjectsOfType<AttackTrail>();
                }
                catch (Exception)
                {
                    attackTrails = new AttackTrail[0];
                }
            }
            foreach (AttackTrail at in attackTrails)
            {
                if (at == null) continue;
                // IsChildOf is also true for root itself.
                bool onBody = (at.target != null && at.target.IsChildOf(root))
                    || (at.pivot != null && at.pivot.IsChildOf(root))
                    || at.transform.IsChildOf(root);
                if (!onBody) continue;
                foreach (Renderer r in at.GetComponentsInChildren<Renderer>(true))
                {
                    // Only renderers that were on are recorded, so Restore never turns on one that
                    // started off.
                    if (r.enabled)
                    {
                        r.enabled = false;
                        hidden.Add(r);
                    }
                }
            }
            Tick();
        }

        // keep them stopped and empty; call every frame while attached
        public void Tick()
        {
            for (int i = 0; i < trails.Count; i++)
            {
                TrailRenderer tr = trails[i];
                if (tr == null) continue;
                if (tr.emitting) tr.emitting = false;
                if (tr.positionCount > 0) tr.Clear();
            }
        }

        public void Restore()
        {
            for (int i = 0; i < trails.Count; i++)
            {
                TrailRenderer tr = trails[i];
                if (tr == null) continue;
                // Cleared before emitting resumes so the restored trail starts empty.
                tr.Clear();
                tr.emitting = wasEmitting[i];
            }
            foreach (Renderer r in hidden)
            {
                if (r != null) r.enabled = true;
            }
            // Emptied so a second Restore or a later Tick does nothing.
            trails.Clear();
            hidden.Clear();
        }
    }
}
