/*
 * Data model for keyframed poses. PoseFrame holds one keyframe's values, with bone rotations and
 * moves keyed by bone name, and PoseAnim holds a list of frames plus flags for looping, enabled
 * and the mic arm. Both Clone methods copy deeply enough that editing a copy's frames or bone
 * dictionaries leaves the original untouched.
 */
using System.Collections.Generic;
using UnityEngine;

namespace RapBattle
{
    /// <summary>
    /// One frame of a pose: a time, the root's position and rotation, bone
    /// rotations and moves, and the easing to the next frame.
    /// </summary>
    internal class PoseFrame
    {
        public float Time;
        public float BaseTime;
        public Vector3 RootPos;
        public Vector3 RootRot;
        public Dictionary<string, Vector3> Bones = new Dictionary<string, Vector3>();
        public Dictionary<string, Vector3> Moves = new Dictionary<string, Vector3>();
        /// <summary>
        /// New frames ease linearly into the next frame unless Ease is set.
        /// </summary>
        public string Ease = "linear";
        public string BaseClip = "";

        public PoseFrame Clone()
        {
            // MemberwiseClone copies the vectors, floats and strings; the two dictionaries are
            // then replaced with new copies so the clone and the original do not share bone data.
            PoseFrame c = (PoseFrame)MemberwiseClone();
            c.Bones = new Dictionary<string, Vector3>(Bones);
            c.Moves = new Dictionary<string, Vector3>(Moves);
            return c;
        }
    }

    internal class PoseAnim
    {
        public bool Loop;
        public bool Enabled = true;
        public bool MicArm = true;
        public List<PoseFrame> Frames = new List<PoseFrame>();

        public float Length
        {
            // Length is the Time of the last frame in the list, which is the latest time only
            // after Sort has run; an empty animation has length 0.
            get { return Frames.Count > 0 ? Frames[Frames.Count - 1].Time : 0f; }
        }

        public void Sort()
        {
            // List.Sort is not stable, so two frames with the same Time may swap places.
            Frames.Sort((a, b) => a.Time.CompareTo(b.Time));
        }

        public PoseAnim Clone()
        {
            // Frames is replaced with a new list of cloned frames, so reordering or editing the
            // copy's frames does not change this animation.
            PoseAnim c = (PoseAnim)MemberwiseClone();
            c.Frames = new List<PoseFrame>();
            foreach (PoseFrame f in Frames)
                c.Frames.Add(f.Clone());
            return c;
        }
    }
}
