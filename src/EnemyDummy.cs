using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace RapBattle
{
    // A static copy of an enemy raised through the game's own EnemyType -> prefab path, posed
    // in the stage.
    // Feet-anchored: the ROOT sits where Create is asked to put it and the prefab's
    // lowest point rests ON that spot, whatever the mesh's own pivot says.
    // Height/Center measure the mesh bounds (mesh renderers only) for the editor.
    internal class EnemyDummy
    {
        public GameObject Root;    // the spawned prefab instance, under a blank parent
        public Transform Model;    // where the rig's bones live
        public Animator Animator;
        public float Height = 3f;  // mesh height, world units
        public Vector3 Center;     // mesh bounds centre, world
        public EnemyType Type;

        static List<EnemyType> available;

        // Every EnemyType the prefab table actually has something for, sorted by display
        // name. Types without a prefab are dropped.
        public static List<EnemyType> AvailableTypes()
        {
            // Only a filled list is cached; when the manager is missing the empty list is not
            // stored, so the next call tries again.
            if (available != null) return available;
            var list = new List<EnemyType>();
            DefaultReferenceManager drm = null;
            try { drm = MonoSingleton<DefaultReferenceManager>.Instance; }
            catch (System.Exception) { }
            if (drm == null) return list;
            foreach (EnemyType t in System.Enum.GetValues(typeof(EnemyType)))
            {
                GameObject prefab = null;
                try { prefab = drm.GetEnemyPrefab(t); }
                catch (System.Exception) { }
                // GetValues lists every name, so aliases of one value would repeat; Contains keeps
                // each once.
                if (prefab != null && !list.Contains(t)) list.Add(t);
            }
            list.Sort((a, b) => string.Compare(Nice(a), Nice(b), System.StringComparison.OrdinalIgnoreCase));
            available = list;
            return list;
        }

        // 'MaliciousFace' reads better as 'Malicious Face' down a dropdown.
        public static string Nice(EnemyType t)
        {
            string s = t.ToString();
            var sb = new StringBuilder();
            for (int i = 0; i < s.Length; i++)
            {
                // A space goes only after a non-capital, so runs of capitals stay together.
                if (i > 0 && char.IsUpper(s[i]) && !char.IsUpper(s[i - 1])) sb.Append(' ');
                sb.Append(s[i]);
            }
            return sb.ToString();
        }

        public static EnemyDummy Create(EnemyType type, Vector3 feet, Vector3 forward)
        {
            var drm = MonoSingleton<DefaultReferenceManager>.Instance;
            GameObject prefab = drm != null ? drm.GetEnemyPrefab(type) : null;
            if (prefab == null) return null;

            var d = new EnemyDummy { Type = type };
            d.Root = new GameObject("FUNKIN' IS FUEL pose dummy (" + type + ")");
            d.Root.SetActive(false);

            // Instantiated under the inactive root, so the prefab's scripts are stripped
            // before any of them get to run.
            var go = Object.Instantiate(prefab, d.Root.transform, false);
            go.transform.localPosition = Vector3.zero;
            go.transform.localRotation = Quaternion.identity;
            Strip(go);

            // place and turn the root at the spawn point, then (below) seat the prefab's
            // lowest point on the feet spot by moving the PREFAB transform, not the root.
            d.Root.transform.position = feet;
            d.Root.transform.rotation = Quaternion.LookRotation(forward, Vector3.up);
            // Activated only after Strip, so just the kept components wake up.
            d.Root.SetActive(true);

            d.Model = go.transform;
            d.Animator = Poser.BestAnimator(go);
            // settle onto the Idle clip's first frame - the prefab's serialised pose belongs
            // to wherever it was last saved
            if (d.Animator != null && d.Animator.runtimeAnimatorController != null)
                foreach (var clip in d.Animator.runtimeAnimatorController.animationClips)
                    if (clip != null && clip.name.ToLowerInvariant().Contains("idle"))
                    {
                        try { clip.SampleAnimation(d.Animator.gameObject, 0f); }
                        catch (System.Exception) { }
                        break;
                    }

            Bounds b;
            if (Measure(go, out b))
            {
                // The Idle sample above must come first, because these bounds are of the posed
                // mesh. Only y moves: a lowest point 0.4 above the feet drops the prefab by 0.4.
                go.transform.position += Vector3.up * (feet.y - b.min.y);
                Measure(go, out b); // re-measure the seated mesh - height + center belong to the feet-seated body
                // Clamped to 0.5..150 so a tiny or huge mesh still gives a usable height.
                d.Height = Mathf.Clamp(b.size.y, 0.5f, 150f);
                d.Center = b.center;
            }
            else d.Center = feet + Vector3.up * 1.5f;
            return d;
        }

        // Mesh bounds of every enabled mesh/skinned renderer under go, world space.
        internal static bool Measure(GameObject go, out Bounds bounds)
        {
            bounds = new Bounds();
            bool any = false;
            // Inactive children and disabled renderers are skipped; sprites are not counted.
            foreach (var r in go.GetComponentsInChildren<Renderer>(false))
            {
                if (!r.enabled) continue;
                if (!(r is MeshRenderer) && !(r is SkinnedMeshRenderer)) continue;
                if (!any) { bounds = r.bounds; any = true; }
                else bounds.Encapsulate(r.bounds);
            }
            return any;
        }

        // Removes everything but transforms, animators and renderers: behaviours first,
        // then joints, then the rest. Renderers go to the default layer and skinned meshes
        // keep updating off-screen.
        static void Strip(GameObject go)
        {
            // Pass 0 removes behaviours and pass 1 joints, which must go before the Rigidbody they
            // need. Passes 2 and 3 take everything else, the last retrying what the one before
            // could not yet remove.
            for (int pass = 0; pass < 4; pass++)
                foreach (var c in go.GetComponentsInChildren<Component>(true))
                {
                    // Components already destroyed in this loop, and missing scripts, compare
                    // equal to null.
                    if (c == null) continue;
                    if (c is Transform || c is Animator) continue;
                    if (c is MeshFilter || c is MeshRenderer || c is SkinnedMeshRenderer
                        || c is SpriteRenderer || c is LODGroup) continue;
                    if (pass == 0 && !(c is MonoBehaviour)) continue;
                    if (pass == 1 && !(c is Joint)) continue;
                    try { Object.DestroyImmediate(c); } catch (System.Exception) { }
                }
            foreach (var r in go.GetComponentsInChildren<Renderer>(true))
            {
                r.gameObject.layer = 0;
                var smr = r as SkinnedMeshRenderer;
                if (smr != null) smr.updateWhenOffscreen = true;
            }
        }

        public void Destroy()
        {
            // Destroy takes effect at the end of the frame; clearing Root makes a second call a
            // no-op.
            if (Root != null) Object.Destroy(Root);
            Root = null;
        }
    }
}
