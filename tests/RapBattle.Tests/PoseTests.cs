/*
 * Checks the F8 pose maker and the JSON pose files. The editor poses a bone of the Filth enemy and
 * saves that character's file under PoseSet.Folder, and a later battle plays the saved pose on the
 * matching note. PoseTheLeftArm builds the shared starting point, and Close asserts that the
 * editor has gone. Further tests cover undo, redo, mirroring, copying to V1, a JSON round trip and
 * turning an animation off.
 */
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Xunit;

namespace RapBattle.Tests
{
    // The pose maker (src/PoseEditor.cs) and the pose files (src/PoseSet.cs) battles play.
    public class PoseTests
    {
        /// <summary>
        /// Each character's pose file is named after it, for example Filth.json.
        /// </summary>
        static string FileOf(string character) => Path.Combine(PoseSet.Folder, character + ".json");

        static void Click(string text, int nth = 1) { Host.Click(text, nth); Host.Step(Game.Frame); }

        /// <summary>
        /// Searches inactive children as well. Single throws unless exactly one bone is named
        /// upper_arm.L.
        /// </summary>
        static Transform LeftArm() => Game.Filth.GetComponentsInChildren<Transform>(true).Single(t => t.name == "upper_arm.L");

        // F8 on the Filth, then its Left slot started from the idle pose with the left arm turned 60 degrees.
        static Quaternion PoseTheLeftArm()
        {
            Game.NewLevel();
            Directory.CreateDirectory(PoseSet.Folder);
            // Deleting the file and then reloading each character drops poses left by an earlier
            // test, both on disk and in memory.
            foreach (string c in new[] { "Filth", "V1" }) { File.Delete(FileOf(c)); PoseSet.Reload(c); }
            Game.Key(KeyCode.F8);
            Assert.NotNull(PoseEditor.Active);
            Click("Start from the idle pose");
            Click("L arm");
            // Field 8 holds an angle for the selected bone, and 60 turns the arm.
            Host.Type(8, "60");
            // A short run of game time lets the typed angle reach the bone before its rotation is
            // read.
            Game.Seconds(0.05f);
            Assert.Contains("Selected: upper_arm.L", Host.ScreenText);
            Assert.Contains("{field 8: 60}", Host.ScreenText);
            return LeftArm().localRotation;
        }

        static void Close()
        {
            Click("Close");
            Assert.Null(PoseEditor.Active);
        }

        [Fact]
        public void APoseMadeForTheFilthPlaysInItsNextBattle()
        {
            Game.NewLevel();
            // rest is the arm's rotation before any editing, kept to compare with later rotations.
            Quaternion rest = LeftArm().localRotation;
            Game.Key(KeyCode.F8);
            // Opening the editor shows the character's name and freezes the game.
            Assert.StartsWith("POSE MAKER  -  Filth", Host.ScreenText);
            Assert.Equal(0f, Time.timeScale);
            Close();
            Quaternion posed = PoseTheLeftArm();
            Assert.True(Quaternion.Angle(rest, posed) > 30f);
            // After saving, the left animation is enabled, and exactly one bone in its first frame
            // has a nonzero value: the left arm.
            Click("Save *");
            JObject left = (JObject)JObject.Parse(File.ReadAllText(FileOf("Filth")))["animations"]["left"];
            Assert.True((bool)left["enabled"]);
            Assert.Contains("upper_arm.L", ((JObject)left["frames"][0]["bones"]).Properties().Single(p => p.Value.Any(v => (float)v != 0f)).Name);
            Close();
            // Closing the editor returns the arm to rest and unfreezes the game.
            Assert.True(Quaternion.Angle(rest, LeftArm().localRotation) < 0.5f);
            Assert.Equal(1f, Time.timeScale);

            RapBattle b = Battle.Start("warmup");
            Battle.Play(b, 1150f);                                // the enemy's first note is a left one, at 1125
            // Being within a degree of the edited pose shows that the battle played the saved left
            // animation.
            Assert.True(Quaternion.Angle(posed, LeftArm().localRotation) < 1f);
        }

        [Fact]
        public void UndoRedoAndMirror()
        {
            Quaternion posed = PoseTheLeftArm();
            try
            {
                // Undo puts the angle field back to 0, and Ctrl+Y redoes it to 60 and the posed
                // rotation.
                Click("Undo");
                Assert.Contains("{field 8: 0}", Host.ScreenText);
                Host.Press(KeyCode.LeftControl);
                Game.Key(KeyCode.Y);
                Host.Release(KeyCode.LeftControl);
                Host.Step(Game.Frame);
                Assert.Contains("{field 8: 60}", Host.ScreenText);
                Assert.True(Quaternion.Angle(posed, LeftArm().localRotation) < 0.5f);

                // Mirroring fills the right animation with the right arm turned and leaves the
                // left arm at zero.
                Click("Mirror this into Right");
                Click("Save *");
                JObject right = (JObject)JObject.Parse(File.ReadAllText(FileOf("Filth")))["animations"]["right"];
                var bones = (JObject)right["frames"][0]["bones"];
                Assert.Contains(bones.Properties(), p => p.Name.EndsWith("upper_arm.R") && p.Value.Any(v => (float)v != 0f));
                Assert.DoesNotContain(bones.Properties(), p => p.Name.EndsWith("upper_arm.L") && p.Value.Any(v => (float)v != 0f));
            }
            finally { Close(); }
        }

        [Fact]
        public void CopyingToAnotherCharacterFitsTheAnimationToItsRig()
        {
            PoseTheLeftArm();
            try
            {
                Click("+ Copy or move this animation to another slot or character");
                // > steps the target character to V1, and Left picks the slot.
                Click(">");
                Assert.Contains("To\n[<]\nV1\n[>]", Host.ScreenText);
                Click("Left");
                Click("Copy there");
                PoseSet v1 = PoseSet.For("V1");
                PoseFrame frame = v1.Get("left").Frames[0];
                // On V1's rig the copied left-arm angle still has a magnitude over 30, and V1's
                // file is written.
                Vector3 arm = frame.Bones.Single(p => p.Key.EndsWith("upper_arm.L")).Value;
                Assert.True(arm.magnitude > 30f);
                Assert.True(File.Exists(FileOf("V1")));
            }
            finally { Close(); }
        }

        [Fact]
        public void PoseFilesReadBackEqual()
        {
            // Gives a non-default value to each field of the set, the animation and the frame, so
            // the round trip covers all of them.
            var set = new PoseSet { Character = "Stray", FacingYaw = 12.5f, MicLeftHand = true };
            PoseAnim anim = set.GetOrCreate("hey");
            anim.Loop = true;
            anim.MicArm = false;
            var frame = new PoseFrame { Time = 0.25f, Ease = "quadOut", BaseClip = "Idle", BaseTime = 0.5f, RootPos = new Vector3(0f, 0.5f, 0f), RootRot = new Vector3(0f, 15f, 0f) };
            frame.Bones["Armature/spine"] = new Vector3(10f, -20f, 30f);
            frame.Moves["Armature/spine"] = new Vector3(0f, 0.1f, 0f);
            anim.Frames.Add(frame);
            set.GetOrCreate("left").Enabled = false;                 // no frames: left out
            string json = set.ToJson(false);
            PoseSet back = PoseSet.FromJson("Stray", json);
            // Writing, reading back and writing again must give the same JSON text, and hey is the
            // only animation left.
            Assert.Equal(json, back.ToJson(false));
            Assert.Equal(new[] { "hey" }, back.Anims.Keys);
            Assert.True(back.MicLeftHand);
        }

        [Fact]
        public void ADisabledAnimationLeavesTheAutomaticPose()
        {
            Quaternion posed = PoseTheLeftArm();
            // Use in battles switches the slot off, and the saved file records enabled as false.
            Click("Use in battles");
            Click("Save *");
            Close();
            Assert.False((bool)JObject.Parse(File.ReadAllText(FileOf("Filth")))["animations"]["left"]["enabled"]);
            RapBattle b = Battle.Start("warmup");
            // A disabled animation is not returned, so the battle uses its automatic pose and the
            // arm ends up far from the edited angle.
            Assert.Null(b.EnemyPoser.Custom.Get("left"));
            Battle.Play(b, 1150f);
            Assert.True(Quaternion.Angle(posed, LeftArm().localRotation) > 30f);
            // V1's placeholder has three playable clips: each of the four lanes still gets a pose of its own.
            var auto = new AutoClips(b.V1Poser.Rig.Clips, "V1");
            // Pairs each lane's clip name with its time in that clip. Four distinct pairs from
            // three clips means at least two lanes share a clip at different times.
            Assert.Equal(4, Enumerable.Range(0, 4).Select(n => auto.Sing[n].name + "@" + auto.SingAt[n]).Distinct().Count());
        }
    }
}
