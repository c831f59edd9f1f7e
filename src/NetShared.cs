/*
 * Serializes a battle's stage geometry and flags, plus helpers for vectors, quaternions, counted
 * float lists and JSON text used by the messages in Net and RemoteBattle. Nothing self-describing
 * is sent, so each Write and its matching Read must keep the same field order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace RapBattle
{
    // What travels between mods: the stage setup of a battle and the helpers that read and write its pieces.
    internal class StageLayout
    {
        public Vector3 EnemyPoint;
        public Vector3 V1Feet;
        public Vector3 Fwd, Side;
        public float EnemyHeight, EnemyRadius, PlayerHeight;
        public float StageDist;
        public bool HasV1, HasBf;

        /// <summary>
        /// Order must match Read: four vectors, three sizes, the distance, then the two flags.
        /// </summary>
        public void Write(BinaryWriter w)
        {
            NetIO.Write(w, EnemyPoint); NetIO.Write(w, V1Feet); NetIO.Write(w, Fwd); NetIO.Write(w, Side);
            w.Write(EnemyHeight); w.Write(EnemyRadius); w.Write(PlayerHeight);
            w.Write(StageDist);
            w.Write(HasV1); w.Write(HasBf);
        }

        public static StageLayout Read(BinaryReader r) => new StageLayout
        {
            EnemyPoint = NetIO.ReadVector(r), V1Feet = NetIO.ReadVector(r), Fwd = NetIO.ReadVector(r), Side = NetIO.ReadVector(r),
            EnemyHeight = r.ReadSingle(), EnemyRadius = r.ReadSingle(), PlayerHeight = r.ReadSingle(),
            StageDist = r.ReadSingle(),
            HasV1 = r.ReadBoolean(), HasBf = r.ReadBoolean(),
        };
    }

    internal static class NetIO
    {
        /// <summary>
        /// Three floats, x, y, z: 12 bytes.
        /// </summary>
        public static void Write(BinaryWriter w, Vector3 v) { w.Write(v.x); w.Write(v.y); w.Write(v.z); }
        public static Vector3 ReadVector(BinaryReader r) => new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
        /// <summary>
        /// Written x, y, z, w, the same order the constructor in ReadQuaternion takes.
        /// </summary>
        public static void Write(BinaryWriter w, Quaternion q) { w.Write(q.x); w.Write(q.y); w.Write(q.z); w.Write(q.w); }
        public static Quaternion ReadQuaternion(BinaryReader r) => new Quaternion(r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
        /// <summary>
        /// An Int32 count followed by the floats. ReadFloats allows at most 100000, so a longer
        /// list can't be read back.
        /// </summary>
        public static void Write(BinaryWriter w, List<float> list) { w.Write(list.Count); foreach (float f in list) w.Write(f); }
        public static List<float> ReadFloats(BinaryReader r) { int n = Count(r, 100000); var list = new List<float>(n); for (int i = 0; i < n; i++) list.Add(r.ReadSingle()); return list; }

        // A count read off the network can't be trusted: a corrupt one can't ask for a few trillion of anything.
        public static int Count(BinaryReader r, int max)
        {
            // Example with max 200000: a count of -1 or 300000 throws InvalidDataException before
            // anything is allocated.
            int n = r.ReadInt32();
            if (n < 0 || n > max) throw new InvalidDataException("bad count " + n);
            return n;
        }

        // Event values travel as JSON text.
        public static string Json(JToken t) => t == null ? "" : t.ToString(Newtonsoft.Json.Formatting.None);
        public static JToken ParseJson(string s)
        {
            if (String.IsNullOrEmpty(s)) return null;
            // Text that isn't valid JSON becomes a plain string value instead of failing the whole
            // message.
            try { return JToken.Parse(s); } catch (Exception) { return new JValue(s); }
        }
    }
}
