/*
 * Builds the held microphone as a GameObject: three nested bone transforms, then either a
 * SkinnedMeshRenderer per MicMesh part sharing those bones, or primitive shapes parented to them.
 * Both paths scale the root so the bones end up at the same heights for a given length. Lit
 * supplies cached solid-colour materials, cloned from the game's master-shader material when one
 * can be found, else built on Standard or an unlit shader. BoneOf and SetLayer let callers find
 * the root bone and move the whole prop to another layer after building.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace RapBattle
{
    // The microphone the boss holds while rapping: the imported mic from MicMesh on a
    // three-bone rig ("Mic" > "Mic neck" > "Mic head"), or, when no model ships, a mic
    // assembled from primitives on the same bones.
    internal static class MicModel
    {
        // Builds the "Mic" bone tree under a new object named `name` on `layer`, scaled
        // by `length`.
        internal static GameObject Build(string name, int layer, float length)
        {
            GameObject go = new GameObject(name);
            go.layer = layer;
            List<MicMesh.Part> parts = MicMesh.Parts;
            // Imported meshes use the full joint heights; the primitive mic uses 0.3 of them.
            float scale = parts != null ? 1f : 0.3f;
            Transform mic = Bone("Mic", go.transform, Vector3.zero, layer);
            Transform neck = Bone("Mic neck", mic, new Vector3(0f, MicMesh.NeckY * scale, 0f), layer);
            Transform head = Bone("Mic head", neck, new Vector3(0f, (MicMesh.HeadY - MicMesh.NeckY) * scale, 0f), layer);
            if (parts != null)
            {
                Transform[] bones = { mic, neck, head };
                foreach (MicMesh.Part p in parts)
                {
                    GameObject mgo = new GameObject(p.Name);
                    mgo.layer = layer;
                    mgo.transform.SetParent(go.transform, false);
                    SkinnedMeshRenderer r = mgo.AddComponent<SkinnedMeshRenderer>();
                    r.sharedMesh = p.Mesh;
                    // This order is the one MicMesh's bind poses assume.
                    r.bones = bones;
                    r.rootBone = mic;
                    // Recomputes bounds every frame so the renderer isn't culled when bone motion
                    // moves the mesh outside its rest bounds.
                    r.updateWhenOffscreen = true;
                    r.sharedMaterial = p.Material;
                    // Outline shells cast no shadow; the visible parts do.
                    r.shadowCastingMode = p.Outline ? ShadowCastingMode.Off : ShadowCastingMode.On;
                    r.receiveShadows = false;
                }
                go.transform.localScale = Vector3.one * length;
                return go;
            }
            // The handle and its end cap, the red band and the neck ring.
            Part(PrimitiveType.Cylinder, mic, new Vector3(0f, 0f, 0f), new Vector3(0.045f, 0.09f, 0.045f), Lit("handle", new Color(0.13f, 0.13f, 0.15f)), layer);
            Part(PrimitiveType.Sphere, mic, new Vector3(0f, -0.09f, 0f), new Vector3(0.045f, 0.03f, 0.045f), Lit("handle", new Color(0.13f, 0.13f, 0.15f)), layer);
            Part(PrimitiveType.Cylinder, neck, new Vector3(0f, 0.07f, 0f), new Vector3(0.052f, 0.012f, 0.052f), Lit("band", new Color(0.85f, 0.12f, 0.16f)), layer);
            Part(PrimitiveType.Cylinder, neck, new Vector3(0f, 0.10f, 0f), new Vector3(0.062f, 0.02f, 0.062f), Lit("neck", new Color(0.5f, 0.5f, 0.55f)), layer);
            // The grille ball.
            Part(PrimitiveType.Sphere, head, new Vector3(0f, 0.145f, 0f), new Vector3(0.088f, 0.088f, 0.088f), Lit("head", new Color(0.78f, 0.8f, 0.84f)), layer);
            go.transform.localScale = Vector3.one * (length / 0.3f);
            return go;
        }

        // A bare bone transform under `parent` at `localPos`.
        private static Transform Bone(string name, Transform parent, Vector3 localPos, int layer)
        {
            GameObject go = new GameObject(name);
            go.layer = layer;
            go.transform.SetParent(parent, false);
            go.transform.localPosition = localPos;
            return go.transform;
        }

        // The mic's "Mic" root bone, or null when `mic` is null or has none.
        internal static Transform BoneOf(GameObject mic)
        {
            return mic != null ? mic.transform.Find("Mic") : null;
        }

        /// <summary>
        /// `pos` is given in the mic root's frame: the loop subtracts the localPosition of each
        /// "Mic"-named ancestor that has a parent. E.g. the band at 0.07 on the neck bone, which
        /// sits at 0.36 × 0.3 = 0.108, gets local y −0.038.
        /// </summary>
        private static void Part(PrimitiveType type, Transform parent, Vector3 pos, Vector3 scale, Material mat, int layer)
        {
            GameObject g = GameObject.CreatePrimitive(type);
            Collider col = g.GetComponent<Collider>();
            if (col != null)
            {
                // Removed at once so the prop carries no physics collider.
                UnityEngine.Object.DestroyImmediate(col);
            }
            g.layer = layer;
            g.transform.SetParent(parent, false);
            for (Transform t = parent; t != null && t.parent != null && t.name.StartsWith("Mic"); t = t.parent)
            {
                pos -= t.localPosition;
            }
            g.transform.localPosition = pos;
            g.transform.localScale = scale;
            Renderer r = g.GetComponent<Renderer>();
            r.sharedMaterial = mat;
            r.shadowCastingMode = ShadowCastingMode.Off;
            r.receiveShadows = false;
        }

        /// <summary>
        /// Keyed by part name only: the first colour requested for a key is kept, and later calls
        /// with that key return the same material whatever colour they pass.
        /// </summary>
        private static readonly Dictionary<string, Material> materials = new Dictionary<string, Material>();

        internal static Material Lit(string key, Color color)
        {
            Material m;
            // A cached material Unity has destroyed compares equal to null, so it is rebuilt.
            if (materials.TryGetValue(key, out m) && m != null)
            {
                return m;
            }
            // Clone the game's own master material when available, else Standard, else
            // an unlit colour material.
            Material lit = MasterTemplate();
            if (lit != null)
            {
                // Copying the template keeps its shader settings; the colour, texture and emission
                // are overwritten below.
                m = new Material(lit);
            }
            else
            {
                Shader std = Shader.Find("Standard");
                m = std != null ? new Material(std) : Unlit(color);
            }
            if (m.HasProperty("_Color"))
            {
                m.SetColor("_Color", color);
            }
            // Replace any inherited texture with a plain solid one in the part's colour.
            if (m.HasProperty("_MainTex"))
            {
                // Each newly built material gets its own 2×2 texture, so the part's colour shows
                // through shaders that read _MainTex.
                m.SetTexture("_MainTex", SolidTexture(color));
                m.SetTextureScale("_MainTex", Vector2.one);
            }
            // Switch off every kind of emission so the parts don't glow.
            if (m.HasProperty("_EmissiveColor"))
            {
                m.SetColor("_EmissiveColor", Color.black);
            }
            if (m.HasProperty("_EmissionColor"))
            {
                m.SetColor("_EmissionColor", Color.black);
            }
            if (m.HasProperty("_EmissiveTex"))
            {
                m.SetTexture("_EmissiveTex", Texture2D.blackTexture);
            }
            if (m.HasProperty("_EmissiveIntensity"))
            {
                m.SetFloat("_EmissiveIntensity", 0f);
            }
            m.name = "Rap Battle " + key;
            materials[key] = m;
            return m;
        }

        /// <summary>
        /// Prefers a scene material already using the game's master shader with a _MainTex slot,
        /// since it carries working settings; failing that, a bare material on that shader, and
        /// null when the shader can't be obtained.
        /// </summary>
        private static Material MasterTemplate()
        {
            Shader master = null;
            try
            {
                // Any exception reading the singleton is swallowed and treated as no master
                // shader.
                DefaultReferenceManager drm = MonoSingleton<DefaultReferenceManager>.Instance;
                if (drm != null)
                {
                    master = drm.masterShader;
                }
            }
            catch (Exception)
            {
            }
            if (master == null)
            {
                return null;
            }
            // Searches every loaded MeshRenderer, so the result depends on what the current scene
            // contains when the first material is built.
            foreach (MeshRenderer r in UnityEngine.Object.FindObjectsOfType<MeshRenderer>())
            {
                Material m = r.sharedMaterial;
                if (m != null && m.shader == master && m.HasProperty("_MainTex"))
                {
                    return m;
                }
            }
            return new Material(master);
        }

        // Unlit colour material, from the first of these shaders that exists.
        internal static Material Unlit(Color color)
        {
            // Tries each shader in turn and stops at the first that Shader.Find resolves.
            Shader sh = Shader.Find("Hidden/Internal-Colored");
            if (sh == null)
            {
                sh = Shader.Find("Sprites/Default");
            }
            if (sh == null)
            {
                sh = Shader.Find("Unlit/Color");
            }
            if (sh == null)
            {
                sh = Shader.Find("UI/Default");
            }
            Material m = new Material(sh);
            m.color = color;
            if (m.HasProperty("_ZWrite"))
            {
                // Enables depth writes where the shader exposes the switch.
                m.SetInt("_ZWrite", 1);
            }
            return m;
        }

        private static Texture2D SolidTexture(Color c)
        {
            // 2×2 RGBA32 without mipmaps; the four colours fill its four pixels and Apply uploads
            // them.
            Texture2D t = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            t.SetPixels(new Color[] { c, c, c, c });
            t.Apply();
            t.hideFlags = HideFlags.DontUnloadUnusedAsset;
            return t;
        }

        /// <summary>
        /// GetComponentsInChildren with true includes inactive descendants, so hidden parts also
        /// move to the new layer.
        /// </summary>
        internal static void SetLayer(GameObject go, int layer)
        {
            go.layer = layer;
            foreach (Transform t in go.GetComponentsInChildren<Transform>(true))
            {
                t.gameObject.layer = layer;
            }
        }
    }
}
