/*
 * Loads an optional microphone model from a JSON file in a "mic" folder beside the plugin assembly
 * and keeps it as a list of parts, each a skinned mesh with its own material. The Parts getter
 * runs Load on the first access only, so every later read returns the same list, or null when the
 * file is missing, unreadable or yields no meshes. Load turns each JSON mesh into a Unity Mesh,
 * weights it with Skin, then gives it either a black inverted-hull outline material or an unlit
 * textured one. MicModel.Build reads Parts and builds the primitive mic instead when it is null.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.Rendering;

namespace RapBattle
{
    // The microphone prop loaded from mic/mic.json beside the plugin, skinned to a
    // three-bone rig - "Mic" > "Mic neck" > "Mic head". Each mesh in the file becomes
    // a separate part sharing that bone hierarchy; Skin() blends each vertex's
    // influence across the three bones by height.
    internal static class MicMesh
    {
        // Heights of the neck and head joints.
        internal const float NeckY = 0.36f;
        /// <summary>
        /// Skin's bind poses place the neck and head bones at these heights, while its weight blend
        /// reaches the head bone fully at 0.46, below HeadY.
        /// </summary>
        internal const float HeadY = 0.57f;

        /// <summary>
        /// Null until Load succeeds with at least one part.
        /// </summary>
        private static List<Part> parts;
        /// <summary>
        /// Set before Load runs, so a failed or missing load is not retried on later reads.
        /// </summary>
        private static bool tried;

        // Smooth three-way skin: the hip bone low down, blending to the neck bone
        // between 0.12 and NeckY, then to the head bone between NeckY and 0.46; the
        // weights are sorted so the strongest bone comes first.
        private static void Skin(Mesh mesh, Vector3[] verts)
        {
            BoneWeight[] weights = new BoneWeight[verts.Length];
            for (int i = 0; i < verts.Length; i++)
            {
                float h = verts[i].y;
                // Example at h = 0.41: InverseLerp(0.36, 0.46) gives 0.5, so head is 0.5; the neck
                // ramp is already at 1, so neck = 1 × 0.5 = 0.5 and hip = 0. At h = 0.24, head is
                // 0, neck is 0.5 and hip 0.5.
                float head = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(NeckY, 0.46f, h));
                float neck = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.12f, NeckY, h)) * (1f - head);
                // head + neck cannot exceed 1 by construction, so the Max only clamps rounding
                // below zero.
                float hip = Mathf.Max(0f, 1f - head - neck);
                int[] idx = { 0, 1, 2 };
                float[] wt = { hip, neck, head };
                // Sorting the weights as keys with idx as items keeps each bone index paired with
                // its weight, so idx[2] is the bone of the largest weight.
                Array.Sort(wt, idx);  // ascending
                weights[i].boneIndex0 = idx[2];
                weights[i].weight0 = wt[2];
                weights[i].boneIndex1 = idx[1];
                weights[i].weight1 = wt[1];
                weights[i].boneIndex2 = idx[0];
                weights[i].weight2 = wt[0];
            }
            mesh.boneWeights = weights;
            // Entry order must match the bones array {Mic, Mic neck, Mic head} set up in
            // MicModel.Build; each pose undoes its bone's rest height, which Build uses unscaled
            // for imported meshes.
            mesh.bindposes = new[]
            {
                Matrix4x4.identity,
                Matrix4x4.Translate(new Vector3(0f, -NeckY, 0f)),
                Matrix4x4.Translate(new Vector3(0f, -HeadY, 0f)),
            };
        }

        internal static List<Part> Parts
        {
            get { if (!tried) { tried = true; Load(); } return parts; }
        }

        private static void Load()
        {
            // The folder is resolved from the loaded assembly's location.
            string dir = Path.Combine(Path.GetDirectoryName(typeof(MicMesh).Assembly.Location), "mic");
            string jsonPath = Path.Combine(dir, "mic.json");
            if (!File.Exists(jsonPath))
            {
                RapBattlePlugin.Log.LogInfo("No mic model at " + jsonPath + "; using the built-in mic.");
                return;
            }
            try
            {
                JObject root = JObject.Parse(File.ReadAllText(jsonPath));
                List<Part> list = new List<Part>();
                // Expects a "meshes" array whose items carry flat "vertices", "normals" and "uv"
                // float arrays plus "triangles"; a missing key throws and ends in the catch below
                // with no model.
                foreach (JToken tok in (JArray)root["meshes"])
                {
                    JObject md = (JObject)tok;
                    float[] v = md["vertices"].ToObject<float[]>();
                    float[] n = md["normals"].ToObject<float[]>();
                    float[] u = md["uv"].ToObject<float[]>();
                    int[] tri = md["triangles"].ToObject<int[]>();
                    // Three floats per vertex; a trailing partial triple is ignored.
                    int vc = v.Length / 3;
                    Vector3[] verts = new Vector3[vc];
                    Vector3[] norms = new Vector3[vc];
                    Vector2[] uv = new Vector2[vc];
                    for (int i = 0; i < vc; i++)
                    {
                        verts[i] = new Vector3(v[i * 3], v[i * 3 + 1], v[i * 3 + 2]);
                        // Normals and UVs are copied only when their arrays are long enough;
                        // otherwise those entries stay zero.
                        if (n.Length >= v.Length)
                        {
                            norms[i] = new Vector3(n[i * 3], n[i * 3 + 1], n[i * 3 + 2]);
                        }
                        if (u.Length >= vc * 2)
                        {
                            uv[i] = new Vector2(u[i * 2], u[i * 2 + 1]);
                        }
                    }
                    Mesh mesh = new Mesh();
                    mesh.name = SongLibrary.Str(md["name"], "mic");
                    // The default 16-bit index buffer can't address vertices past 65535.
                    if (vc > 65000)
                    {
                        mesh.indexFormat = IndexFormat.UInt32;
                    }
                    mesh.vertices = verts;
                    mesh.normals = norms;
                    mesh.uv = uv;
                    // Triangles come after vertices because Unity checks the indices against the
                    // current vertex count.
                    mesh.triangles = tri;
                    Skin(mesh, verts);
                    mesh.RecalculateBounds();
                    // Keeps the cached mesh alive through Resources.UnloadUnusedAssets between
                    // scenes; the materials get the same flag below.
                    mesh.hideFlags = HideFlags.DontUnloadUnusedAsset;
                    Part p = new Part();
                    p.Name = mesh.name;
                    p.Mesh = mesh;
                    p.Outline = SongLibrary.Bool(md["outline"], false);
                    if (p.Outline)
                    {
                        // Inverted-hull outline shell: front faces culled, flat black.
                        Shader flat = Shader.Find("Hidden/Internal-Colored");
                        if (flat == null)
                        {
                            // With no flat shader the outline part is dropped entirely rather than
                            // drawn with another material.
                            continue;
                        }
                        p.Material = new Material(flat);
                        p.Material.color = Color.black;
                        p.Material.SetInt("_Cull", (int)CullMode.Front);
                        p.Material.SetInt("_ZWrite", 1);
                    }
                    else
                    {
                        // Textured meshes use an unlit material.
                        string tex = SongLibrary.Str(md["texture"], null);
                        // The texture path is relative to the mic folder; with no "texture" entry
                        // the material stays untextured.
                        Texture2D t = tex != null ? FnfAssets.LoadTexture(Path.Combine(dir, tex)) : null;
                        p.Material = TexturedUnlit(t);
                    }
                    p.Material.hideFlags = HideFlags.DontUnloadUnusedAsset;
                    list.Add(p);
                }
                // An empty list becomes null so callers take the built-in fallback.
                parts = list.Count > 0 ? list : null;
                RapBattlePlugin.Log.LogInfo("Loaded the mic model (" + list.Count + " meshes).");
            }
            catch (Exception ex)
            {
                RapBattlePlugin.Log.LogWarning("Could not load the mic model: " + ex.Message);
                parts = null;
            }
        }

        // Unlit material for an imported mesh.
        private static Material TexturedUnlit(Texture2D tex)
        {
            // When Unlit/Texture is missing, the fallback copies the shared cached Lit material,
            // so assigning the texture below doesn't alter that cached instance.
            Shader s = Shader.Find("Unlit/Texture");
            Material m = s != null ? new Material(s) : new Material(MicModel.Lit("mic-textured", Color.white));
            if (s == null && m.HasProperty("_Color"))
            {
                m.SetColor("_Color", Color.white);
            }
            if (tex != null)
            {
                // Set both mainTexture and _MainTex explicitly, since a fallback shader's main
                // texture may not be the property mainTexture addresses.
                m.mainTexture = tex;
                if (m.HasProperty("_MainTex"))
                {
                    m.SetTexture("_MainTex", tex);
                }
            }
            return m;
        }

        /// <summary>
        /// One renderable piece of the imported mic; Outline marks the black shell that
        /// MicModel.Build draws without shadows.
        /// </summary>
        internal class Part
        {
            public string Name;
            public Mesh Mesh;
            public Material Material;
            public bool Outline;
        }
    }
}
