/*
 * Loads a character sprite sheet once per configured folder into a shared atlas and material, then
 * gives each instance its own quad, which Tick re-fits every frame to the current animation frame.
 * Play, Sing, Hold, Miss and the other action methods only choose an animation name, reset its
 * start time and move holdUntil; Beat and Tick return to idle once that hold has passed. Tick also
 * turns the quad to face the camera horizontally, mirrors it when the given enemy position is to
 * its right on screen, and swaps the left and right sing poses to match. Create must succeed
 * before Tick is used, and Destroy frees the instance's object and mesh but leaves the shared
 * atlas and material.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace RapBattle
{
    // Boyfriend animations from FNF's assets/shared/images/characters/BOYFRIEND.xml, offsets from
    // assets/shared/images/characters/BOYFRIEND.json.
    //
    // The mesh is anchored at the FEET rather than the centre; every frame is offset against the same anchor,
    // so he stays planted even as the animations change.
    internal class BfSprite
    {
        /// <summary>
        /// Maps each animation key to its atlas prefix, a pixel offset subtracted from every
        /// frame's own offset, and whether it loops. Play falls back to "idle" for any key missing
        /// here or whose prefix the atlas lacks.
        /// </summary>
        private static readonly Dictionary<string, AnimDef> Defs = new Dictionary<string, AnimDef>
        {
            ["idle"] = new AnimDef("BF idle dance", -5, 0, false),
            ["singLEFT"] = new AnimDef("BF NOTE LEFT", 12, -6, false),
            ["singDOWN"] = new AnimDef("BF NOTE DOWN", -10, -50, false),
            ["singUP"] = new AnimDef("BF NOTE UP", -29, 27, false),
            ["singRIGHT"] = new AnimDef("BF NOTE RIGHT", -38, -7, false),
            ["singLEFTmiss"] = new AnimDef("BF NOTE LEFT MISS", 12, 24, false),
            ["singDOWNmiss"] = new AnimDef("BF NOTE DOWN MISS", -11, -19, false),
            ["singUPmiss"] = new AnimDef("BF NOTE UP MISS", -29, 27, false),
            ["singRIGHTmiss"] = new AnimDef("BF NOTE RIGHT MISS", -30, 21, false),
            ["hey"] = new AnimDef("BF HEY!!", 7, 4, false),
            ["hit"] = new AnimDef("BF hit", 0, 0, false),
            ["dodge"] = new AnimDef("boyfriend dodge", 0, 0, false),
            ["attack"] = new AnimDef("boyfriend attack", 0, 0, false),
            ["preAttack"] = new AnimDef("bf pre attack", 0, 0, false),
            ["scared"] = new AnimDef("BF idle shaking", -4, 0, true),
            ["firstDeath"] = new AnimDef("BF dies", 37, 11, false),
            ["deathLoop"] = new AnimDef("BF Dead Loop", 37, 5, true)
        };

        /// <summary>
        /// Indexed by lane 0 to 3, so a lane outside that range throws in Sing, Hold and Miss; Miss
        /// builds its key by appending "miss".
        /// </summary>
        private static readonly string[] SingNames = { "singLEFT", "singDOWN", "singUP", "singRIGHT" };

        private static Atlas atlas;
        private static Material material;
        /// <summary>
        /// Folder of the last load attempt, successful or not, so a folder that failed is not
        /// retried until SongLibrary.FunkinFolder changes.
        /// </summary>
        private static string triedFolder;

        public GameObject Go;
        public float Height;

        private Mesh mesh;
        private float metresPerPixel;
        private Vector2 anchor;
        /// <summary>
        /// The requested animation; when flipped, Tick may display its mirrored counterpart
        /// instead.
        /// </summary>
        private string anim = "idle";
        private float animStart;
        /// <summary>
        /// Time on the callers' clock before which an action animation is not replaced by idle; Die
        /// sets it to float.MaxValue so the timed return to idle never fires.
        /// </summary>
        private float holdUntil;
        private bool flipped;
        /// <summary>
        /// Set by Die and never cleared; while set, Play ignores every name except "deathLoop".
        /// </summary>
        private bool dead;

        /// <summary>
        /// Reused every Tick and reassigned to the mesh, so no new arrays are made per frame.
        /// </summary>
        private readonly Vector3[] verts = new Vector3[4];
        private readonly Vector2[] uvs = new Vector2[4];

        /// <summary>
        /// Returns the cached result while the folder is unchanged. Otherwise it destroys the
        /// previous texture and material first, and treats a sheet without "BF idle dance" as
        /// missing, because Create measures the anchor from that animation's first frame.
        /// </summary>
        private static bool Load()
        {
            if (triedFolder == SongLibrary.FunkinFolder)
            {
                return atlas != null;
            }
            triedFolder = SongLibrary.FunkinFolder;
            if (atlas != null) UnityEngine.Object.Destroy(atlas.Texture);
            if (material != null) UnityEngine.Object.Destroy(material);

            string dir = Path.Combine(Path.Combine(Path.Combine(Path.Combine(SongLibrary.FunkinFolder, "assets"), "shared"), "images"), "characters");
            atlas = Atlas.Load(Path.Combine(dir, "BOYFRIEND.png"), Path.Combine(dir, "BOYFRIEND.xml"));
            if (atlas == null || atlas.Anim("BF idle dance") == null)
            {
                RapBattlePlugin.Log.LogWarning("Boyfriend's sprite sheet wasn't found in " + dir);
                atlas = null;
                return false;
            }

            try
            {
                // Compresses the texture and drops its CPU-side copy; any exception is swallowed
                // so that an uncompressible texture is still used as loaded.
                atlas.Texture.Compress(false);
                atlas.Texture.Apply(false, true);
            }
            catch (Exception)
            {
            }

            // Tries three shaders in turn and uses the first one found.
            Shader shader = Shader.Find("Sprites/Default");
            if (shader == null)
            {
                shader = Shader.Find("Unlit/Transparent");
            }
            if (shader == null)
            {
                shader = Shader.Find("Unlit/Transparent Cutout");
            }
            material = new Material(shader);
            material.mainTexture = atlas.Texture;
            // Keeps the shared material from being unloaded as unused while no instance is alive.
            material.hideFlags = HideFlags.DontUnloadUnusedAsset;
            return true;
        }

        /// <summary>
        /// Returns null when the sheet can't be loaded. The height passed in becomes the world
        /// height of the first idle frame, and feet is where the bottom centre of that frame is
        /// placed.
        /// </summary>
        public static BfSprite Create(Vector3 feet, float height)
        {
            if (!Load())
            {
                return null;
            }

            BfSprite sprite = new BfSprite();
            sprite.Height = height;
            sprite.Go = new GameObject("Rap Battle Boyfriend");
            sprite.Go.transform.position = feet;

            sprite.mesh = new Mesh();
            sprite.mesh.name = "Boyfriend";
            sprite.mesh.MarkDynamic();

            sprite.Go.AddComponent<MeshFilter>().sharedMesh = sprite.mesh;
            MeshRenderer renderer = sprite.Go.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = material;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;

            // The anchor is the bottom centre of idle frame 0 in offset pixel space. For example,
            // with idle offset (-5, 0) and a probe frame at OffX 0, OffY 0, W 400, H 390, feetXpx
            // is 5 and the anchor is (205, 390); metresPerPixel is height / 390.
            AtlasFrame probe = atlas.Frame("BF idle dance", 0);
            AnimDef idle = Defs["idle"];
            float feetXpx = -idle.Offset.x + probe.OffX;
            float feetYpx = -idle.Offset.y + probe.OffY;
            sprite.anchor = new Vector2(feetXpx + probe.W * 0.5f, feetYpx + probe.H);
            // Mathf.Max keeps a zero-height frame from dividing by zero.
            sprite.metresPerPixel = height / Mathf.Max(1f, probe.H);

            sprite.mesh.vertices = sprite.verts;
            sprite.mesh.uv = sprite.uvs;
            // Vertices are bottom-left, bottom-right, top-left and top-right; these two triangles
            // cover the quad.
            sprite.mesh.triangles = new[] { 0, 2, 1, 2, 3, 1 };
            // Only sets the state; the vertices stay at zero until the first Tick.
            sprite.Play("idle");
            return sprite;
        }

        /// <summary>
        /// Half of Height above the feet, whatever size the current frame has.
        /// </summary>
        public Vector3 Center { get { return Go.transform.position + Vector3.up * Height * 0.5f; } }

        /// <summary>
        /// Always restarts the animation from frame 0, even when the name is unchanged; Hold checks
        /// the name first to avoid this.
        /// </summary>
        public void Play(string name)
        {
            if (dead && name != "deathLoop")
            {
                return;
            }
            if (!Defs.ContainsKey(name) || atlas.Anim(Defs[name].Prefix) == null)
            {
                name = "idle";
            }
            anim = name;
            animStart = Time.unscaledTime;
        }

        public void Sing(int lane, float now, float holdMs, float stepMs)
        {
            Play(SingNames[lane]);
            // For example, with now 1000, holdMs 0 and stepMs 125, the pose is held until 1500.
            holdUntil = now + holdMs + stepMs * 4f;
        }

        /// <summary>
        /// Restarts only when a different pose is showing, so a sustained note doesn't keep
        /// rewinding the frame, and it extends the hold to at least two steps ahead without ever
        /// shortening it.
        /// </summary>
        public void Hold(int lane, float now, float stepMs)
        {
            if (anim != SingNames[lane])
            {
                Play(SingNames[lane]);
            }
            holdUntil = Mathf.Max(holdUntil, now + stepMs * 2f);
        }

        public void Miss(int lane, float now, float stepMs)
        {
            Play(SingNames[lane] + "miss");
            // A miss pose is held for five steps.
            holdUntil = now + stepMs * 5f;
        }

        /// <summary>
        /// Hey, Hurt, Dodge, Attack and Scared all hold for exactly holdMs from now.
        /// </summary>
        public void Hey(float now, float holdMs)
        {
            Play("hey");
            holdUntil = now + holdMs;
        }

        public void Hurt(float now, float holdMs)
        {
            Play("hit");
            holdUntil = now + holdMs;
        }

        public void Dodge(float now, float holdMs)
        {
            Play("dodge");
            holdUntil = now + holdMs;
        }

        public void Attack(float now, float holdMs)
        {
            Play("attack");
            holdUntil = now + holdMs;
        }

        public void Scared(float now, float holdMs)
        {
            Play("scared");
            holdUntil = now + holdMs;
        }

        // Boyfriend's death animation is its own sequence: "firstDeath" plays once and then "deathLoop" holds.
        // Once dead, Play() refuses anything but the loop.
        public void Die()
        {
            // Play is called before dead is set, so "firstDeath" gets past the guard that would
            // otherwise allow only "deathLoop".
            Play("firstDeath");
            dead = true;
            holdUntil = float.MaxValue;
        }

        /// <summary>
        /// Returns to idle only on even beats once the hold has passed, which restarts the idle
        /// dance every two beats even if it is already playing.
        /// </summary>
        public void Beat(int beat, float now)
        {
            if (!dead && now > holdUntil && beat % 2 == 0)
            {
                Play("idle");
            }
        }

        public void Tick(float now, Camera cam, Vector3 enemy)
        {
            if (Go == null || atlas == null)
            {
                return;
            }

            // Ends any finished action pose while alive. "scared" is excluded here and ended by
            // the next check once its own hold passes.
            if (!dead && anim != "idle" && now > holdUntil && anim != "scared")
            {
                Play("idle");
            }
            if (anim == "scared" && now > holdUntil)
            {
                Play("idle");
            }

            if (cam != null)
            {
                // Rotates around the vertical axis only, since y is zeroed; when the camera is
                // almost straight above or below, the direction is too short and the last rotation
                // is kept.
                Vector3 toCam = Go.transform.position - cam.transform.position;
                toCam.y = 0f;
                if (toCam.sqrMagnitude > 1e-4f)
                {
                    Go.transform.rotation = Quaternion.LookRotation(toCam, Vector3.up);
                }

                Vector3 screenMe = cam.WorldToScreenPoint(Go.transform.position);
                Vector3 screenEnemy = cam.WorldToScreenPoint(enemy);
                // Flip changes only when both points are in front of the camera; otherwise it
                // keeps its previous value. The 5-pixel margin stops it from flickering when the
                // two are lined up.
                if (screenMe.z > 0f && screenEnemy.z > 0f)
                {
                    flipped = screenEnemy.x > screenMe.x + 5f;
                }
            }

            string shown = anim;
            if (flipped)
            {
                // Swaps the direction while keeping any suffix: "singLEFTmiss" becomes "singRIGHT"
                // plus "miss", where 8 and 9 are the lengths of "singLEFT" and "singRIGHT".
                if (shown.StartsWith("singLEFT"))
                {
                    shown = "singRIGHT" + shown.Substring(8);
                }
                else if (shown.StartsWith("singRIGHT"))
                {
                    shown = "singLEFT" + shown.Substring(9);
                }
            }

            AnimDef def = Defs[shown];
            List<AtlasFrame> frames = atlas.Anim(def.Prefix);
            if (frames == null || frames.Count == 0)
            {
                return;
            }

            // Plays at 24 frames per second in unscaled time, so time-scale changes don't slow it.
            // After 0.5 s this is frame 12; a looping animation wraps, and any other animation
            // stops on its last frame.
            int index = (int)((Time.unscaledTime - animStart) * 24f);
            if (def.Loop)
            {
                index %= frames.Count;
            }
            else if (index >= frames.Count)
            {
                index = frames.Count - 1;
                if (anim == "firstDeath")
                {
                    // Switches to the loop directly instead of through Play, which would otherwise
                    // block nothing here but would also reset the name check.
                    anim = "deathLoop";
                    animStart = Time.unscaledTime;
                }
            }

            AtlasFrame f = frames[index];
            // Pixel y grows downward, so the frame's top is anchor.y - oy and its bottom is
            // further down by f.H, both scaled to metres.
            float ox = -def.Offset.x + f.OffX;
            float oy = -def.Offset.y + f.OffY;

            float x0 = (ox - anchor.x) * metresPerPixel;
            float x1 = (ox + f.W - anchor.x) * metresPerPixel;
            float yBottom = (anchor.y - (oy + f.H)) * metresPerPixel;
            float yTop = (anchor.y - oy) * metresPerPixel;
            // Mirrors around the feet by negating x.
            if (flipped)
            {
                x0 = -x0;
                x1 = -x1;
            }

            verts[0] = new Vector3(x0, yBottom, 0f);
            verts[1] = new Vector3(x1, yBottom, 0f);
            verts[2] = new Vector3(x0, yTop, 0f);
            verts[3] = new Vector3(x1, yTop, 0f);
            // UV corners follow the same order as the vertices.
            uvs[0] = new Vector2(f.Uv.xMin, f.Uv.yMin);
            uvs[1] = new Vector2(f.Uv.xMax, f.Uv.yMin);
            uvs[2] = new Vector2(f.Uv.xMin, f.Uv.yMax);
            uvs[3] = new Vector2(f.Uv.xMax, f.Uv.yMax);
            mesh.vertices = verts;
            mesh.uv = uvs;
            // New bounds are needed so culling matches the resized quad.
            mesh.RecalculateBounds();
        }

        /// <summary>
        /// The shared atlas and material stay loaded for other instances; once Go is null, Tick
        /// returns early.
        /// </summary>
        public void Destroy()
        {
            if (Go != null)
            {
                UnityEngine.Object.Destroy(Go);
            }
            if (mesh != null)
            {
                UnityEngine.Object.Destroy(mesh);
            }
            Go = null;
        }

        private struct AnimDef
        {
            public string Prefix;
            public Vector2 Offset;
            public bool Loop;

            public AnimDef(string prefix, float x, float y, bool loop)
            {
                Prefix = prefix;
                Offset = new Vector2(x, y);
                Loop = loop;
            }
        }
    }
}
