using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

namespace RapBattle.Tests
{
    // Plays rap battles in the stand-in level with a fine frame step, pressing keys on the chart's notes.
    internal static class Battle
    {
        /// <summary>
        /// 5 ms steps, so a key goes down within 5 ms of its note.
        /// </summary>
        internal const float Step = 0.005f;

        // The mic thrown at the Filth, with this song queued (else what the menu queued or a random one), up to the countdown.
        internal static RapBattle Start(string id = null, string variation = "")
        {
            if (id != null) SongLibrary.Queued = SongLibrary.All().Single(s => s.Id == id && s.Variation == variation);
            int mark = Game.Mark();
            Game.Key(KeyCode.M);
            // The chart is parsed on a worker thread: give it real time too.
            for (int i = 0; i < 1000 && (RapBattle.Active == null || RapBattle.Active.Chart == null); i++) { Host.Step(Game.Frame); System.Threading.Thread.Sleep(2); }
            Assert.True(RapBattle.Active != null && RapBattle.Active.Chart != null, Game.Since(mark));
            return RapBattle.Active;
        }

        internal static KeyCode Lane(int lane) => RapBattlePlugin.LaneKeys[lane].Value;

        internal static void Tap(KeyCode key) { Host.Press(key); Host.Step(Step); Host.Release(key); }

        // Plays on until the song reaches ms, hitting every player note (not the avoid notes) on time.
        internal static void Play(RapBattle b, float ms, bool notes = true)
        {
            var pending = notes ? b.Chart.Notes.Where(n => n.Player && !n.Avoid && !n.Hit && !n.Missed).OrderBy(n => n.Time).ToList() : new List<NoteData>();
            var releases = new List<(float at, KeyCode key)>();
            // The cast compares references, leaving out Unity's == on objects. The loop ends when
            // this battle is over or another one takes its place.
            for (int frames = 0; (object)RapBattle.Active == b && b.SongPos < ms; frames++)
            {
                // Guards against a stalled song and reports the last 3000 characters of the log.
                Assert.True(frames < 20000, "The song stopped at " + b.SongPos + " ms: " + Game.Log.Substring(Math.Max(0, Game.Log.Length - 3000)));
                float next = b.SongPos + Step * 1000f;
                // Presses every note due before the next step, so the key is already down when the
                // song reaches it.
                while (pending.Count > 0 && pending[0].Time <= next && pending[0].Time <= ms)
                {
                    Host.Press(Lane(pending[0].Lane));
                    // A note with no length is let go after the step that reaches it.
                    releases.Add((pending[0].Time + pending[0].Length, Lane(pending[0].Lane)));
                    pending.RemoveAt(0);
                }
                Host.Step(Step);
                foreach (var r in releases.Where(r => r.at <= b.SongPos).ToList()) { Host.Release(r.key); releases.Remove(r); }
            }
            // Lets go of any held keys so the next test starts with them up.
            foreach (var r in releases) Host.Release(r.key);
        }

        // Plays the song through and waits for the battle to be over.
        internal static void Finish(RapBattle b, bool notes = true)
        {
            Play(b, float.MaxValue, notes);
            Assert.True(Game.Until(() => RapBattle.Active == null, 6f));
        }
    }
}
