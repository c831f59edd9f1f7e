/*
 * Plays whole battles through the Battle and Game helpers, then checks the log, the HUD text,
 * health, score, combo and the state of the world. Each level-based test begins with
 * Game.NewLevel, so it gets a fresh level with the song scan finished. Tests that change a plugin
 * setting restore it in a finally block, because plugin configuration is shared across tests. The
 * event-maker test builds its chart in memory and needs no level.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Xunit;

namespace RapBattle.Tests
{
    // A whole rap battle (src/RapBattle.cs) and the rules it rests on.
    public class BattleTests
    {
        [Fact]
        public void AWonBattleFromTheMicHitToTheResult()
        {
            Game.NewLevel();
            // Taking the player down to 60 hp lets the test show that a win heals them back to
            // 100.
            NewMovement.Instance.GetHurt(40, false);
            EnemyIdentifier filth = Game.Filth;
            int mark = Game.Mark();
            RapBattle b = Battle.Start("warmup");
            // Time stays frozen while the battle runs, and the scale must return to 1 once it is
            // won.
            Assert.Equal(0f, Time.timeScale);
            Assert.NotNull(b.Stage.V1);
            Assert.Contains("Now playing: Warmup [hard] from Base game - 24 notes", Game.Since(mark));
            Battle.Finish(b);

            string log = Game.Since(mark);
            Assert.Contains("Rap battle won: score ", log);
            Assert.Contains(", 0 misses, accuracy 100.0%", log);
            Assert.Contains("[HUD] <color=#ffd84d>RAP BATTLE WON</color>   100.0%  FULL COMBO\nMIC DROP!", log);
            Assert.True(filth.dead);
            Assert.Equal(100, NewMovement.Instance.hp);
            Assert.Equal(300 + 700 + 500, StyleHUD.Instance.totalPoints);
            Assert.Equal(0, MicController.MicsLeft);
            Assert.Equal(1f, Time.timeScale);
            // After the battle, the camera offset is reset and player input is unlocked.
            Assert.Equal(Vector3.zero, CameraController.Instance.cam.transform.localPosition);
            Assert.False(GameStateManager.Instance.PlayerInputLocked);
        }

        [Fact]
        public void ABattleEndedWhileItsSongLoadsLetsGoOfTheAudio()
        {
            Game.NewLevel();
            AudioClip[] before = Resources.FindObjectsOfTypeAll<AudioClip>();
            SongLibrary.Queued = SongLibrary.All().Single(s => s.Id == "warmup" && s.Variation == "");
            Game.Key(KeyCode.M);
            // Only clips created after the before snapshot count, so an Inst clip left over from
            // an earlier test cannot satisfy the check.
            Func<bool> instLoaded = () => Resources.FindObjectsOfTypeAll<AudioClip>().Except(before).Any(c => c.name == "Inst");
            Assert.True(Game.Until(instLoaded, 2f));
            Assert.Null(RapBattle.Active.Chart);                     // the voices are still loading
            // Killing the player while the chart is still loading ends the battle. Two frames pass
            // before the test checks that the battle and its loaded Inst clip are both gone.
            NewMovement.Instance.GetHurt(100, false);
            Host.Step(Game.Frame);
            Host.Step(Game.Frame);
            Assert.Null(RapBattle.Active);
            Assert.False(instLoaded());
        }

        [Fact]
        public void RatingsByTimingChangeHealthScoreAndCombo()
        {
            Game.NewLevel();
            RapBattle b = Battle.Start("warmup");
            // The first four notes, 10, 65, 110 and 148 ms early.
            float[] early = { 10f, 65f, 110f, 148f };
            // Note i is in lane i at 1000 + 250·i ms. Playing stops early[i] ms before that time,
            // and the test then taps that lane.
            for (int i = 0; i < 4; i++)
            {
                Battle.Play(b, 1000f + 250f * i - early[i], false);
                Battle.Tap(Battle.Lane(i));
            }
            Assert.Equal(new[] { 1, 1, 1, 1 }, b.Judged);
            Assert.Equal(1f + 0.03f + 0.015f - 0.02f, b.Health, 3);
            // Each timing band pays less than the last: 350 + 200 + 100 + 50 = 700 points.
            Assert.Equal(350 + 200 + 100 + 50, b.Score);
            // By the terms shown, accuracy weighs the four ratings 1, 0.67, 0.34 and 0. That gives
            // about 0.5025.
            Assert.Equal((1f + 0.67f + 0.34f) / 4f, b.Accuracy, 3);
            // The combo ends at 0 with a best of 3, so the fourth, 148 ms hit breaks the run.
            Assert.Equal((0, 3), (b.Combo, b.MaxCombo));
        }

        [Fact]
        public void MissesGhostTapsAndHolds()
        {
            Game.NewLevel();
            RapBattle b = Battle.Start("warmup");
            Battle.Play(b, 300f, false);
            Battle.Tap(Battle.Lane(2));                       // nothing near: ghost tapping forgives it
            Assert.Equal(1f, b.Health);
            // With ghost tapping off, the same empty tap costs 0.04 health. The setting is turned
            // back on in the finally block.
            RapBattlePlugin.GhostTapping.Value = false;
            try
            {
                Battle.Tap(Battle.Lane(2));
                Assert.Equal(0.96f, b.Health, 3);
            }
            finally { RapBattlePlugin.GhostTapping.Value = true; }

            // Letting the 1000 ms note pass counts as a miss, costing 0.08 health and 10 points.
            Battle.Play(b, 1000f + 170f, false);              // the first note goes by
            Assert.Equal(1, b.Misses);
            Assert.Equal(0.96f - 0.08f, b.Health, 3);
            Assert.Equal(-10, b.Score);

            // A hold let go early is dropped; one held to its end is kept and pays while held.
            Battle.Play(b, 3090f);
            // The hold at 3100 ms is pressed just before it starts and released at 3200 ms, before
            // its end. That drops it and costs 0.04.
            NoteData dropped = b.Chart.Notes.Single(n => n.Time == 3100f);
            Host.Press(Battle.Lane(3));
            Battle.Play(b, 3200f);
            float before = b.Health;
            Host.Release(Battle.Lane(3));
            Host.Step(Battle.Step);
            Assert.True(dropped.Dropped);
            Assert.Equal(before - 0.04f, b.Health, 3);

            Battle.Play(b, 6495f);
            before = b.Health;
            Battle.Play(b, 7010f);
            NoteData kept = b.Chart.Notes.Single(n => n.Time == 6500f);
            Assert.True(kept.HoldDone && !kept.Dropped);
            // The bounds allow the 0.03 hit plus roughly half of a 0.15 payout for the 500 ms
            // hold, with 0.03 of slack at the top.
            Assert.InRange(b.Health - before, 0.03f + 0.15f * 0.45f, 0.03f + 0.15f * 0.55f + 0.03f);
        }

        [Fact]
        public void AvoidNotesHurtWhenHit()
        {
            Game.NewLevel();
            RapBattle b = Battle.Start("warmup");
            Battle.Play(b, 6995f);
            float before = b.Health;
            Battle.Tap(Battle.Lane(3));                       // "hurtNote"
            // The hurtNote costs 0.4.
            Assert.Equal(before - 0.4f, b.Health, 3);
            Battle.Play(b, 7245f);
            Battle.Tap(Battle.Lane(0));                       // "Death Note"
            // The Death Note costs 0.8 more. Neither tap counts as a miss.
            Assert.Equal(before - 1.2f, b.Health, 3);
            Assert.Equal(0, b.Misses);
        }

        [Fact]
        public void AttacksAreParriedDodgedOrHurt()
        {
            Game.NewLevel();
            RapBattle b = Battle.Start("overdrive");
            Assert.Contains("Now playing: Overdrive [normal] from Stand-in Mod - 18 notes, 3 chart events", Game.Log);

            Battle.Play(b, 1855f);                            // the blue one: parried with the punch key
            float before = b.Health;
            Battle.Tap(KeyCode.F);
            // Tapping the punch key on the blue attack heals by ParryHeal.
            Assert.Equal(before + RapBattlePlugin.ParryHeal.Value, b.Health, 3);
            Battle.Play(b, 1900f);
            Assert.Contains("PARRY", Host.ScreenText);

            Battle.Play(b, 3355f);                            // the sawblade: dodged with the dash key
            before = b.Health;
            int score = b.Score;
            Battle.Tap(KeyCode.LeftShift);
            Assert.Equal(before, b.Health);
            // A dodge leaves health unchanged and adds 250 to the score.
            Assert.Equal(score + 250, b.Score);

            Battle.Play(b, 4800f);                            // the last one, unanswered
            before = b.Health;
            Battle.Play(b, 4815f);
            // An attack nobody answers takes AttackDamage off the battle's health.
            Assert.Equal(before - RapBattlePlugin.AttackDamage.Value, b.Health, 3);
            Assert.Contains("HIT!", Host.ScreenText);
        }

        [Fact]
        public void LosingCostsTheLoseDamage()
        {
            Game.NewLevel();
            // LoseDamage is lowered to 30 so the player survives the loss. It is reset to 100 in
            // the finally block.
            RapBattlePlugin.LoseDamage.Value = 30;
            try
            {
                int mark = Game.Mark();
                RapBattle b = Battle.Start("warmup");
                // Passing false sends no key presses, so every note is missed and the battle is
                // lost.
                Battle.Finish(b, false);
                Assert.Contains("Rap battle lost at ", Game.Since(mark));
                Assert.Equal(70, NewMovement.Instance.hp);
                Assert.False(Game.Filth.dead);
                // A lost battle does not use up the mic, unlike the win where MicsLeft drops to 0.
                Assert.Equal(1, MicController.MicsLeft);
                Assert.Equal(1f, Time.timeScale);
            }
            finally { RapBattlePlugin.LoseDamage.Value = 100; }
        }

        [Fact]
        public void ABossLosesItsShareOfHealth()
        {
            Game.NewLevel();
            EnemyIdentifier filth = Game.Filth;
            filth.isBoss = true;
            float health = filth.health;
            RapBattle b = Battle.Start("echo");
            Battle.Finish(b);
            Assert.False(filth.dead);
            // A boss is not killed by the win. It keeps exactly half of its health instead.
            Assert.Equal(health * 0.5f, filth.health, 3);
        }

        [Fact]
        public void APauseHoldsTheSongStill()
        {
            Game.NewLevel();
            RapBattle b = Battle.Start("warmup");
            Battle.Play(b, 1500f);
            OptionsManager.Instance.Pause();
            Game.Seconds(0.5f);
            // Half a second into the pause the song position is read. Another half second must
            // leave it unchanged, with no audio source playing.
            float at = b.SongPos;
            Game.Seconds(0.5f);
            Assert.Equal(at, b.SongPos);
            Assert.DoesNotContain(b.GetComponents<AudioSource>(), s => s.isPlaying);
            OptionsManager.Instance.UnPause();
            Battle.Play(b, at + 500f);
            Assert.Equal(0, b.Misses);
            // After unpausing, the battle resumes with no misses, and the time scale goes back to
            // the battle's frozen 0.
            Assert.Equal(0f, Time.timeScale);
        }

        [Fact]
        public void ChartEventsChangeScrollSpeedCameraAndHud()
        {
            Game.NewLevel();
            // "Both" brings in the Boyfriend sprite as well as V1. The setting is put back to V1
            // whichever way Start returns.
            RapBattlePlugin.PlayerCharacter.Value = "Both";
            RapBattle b;
            try { b = Battle.Start("warmup"); }
            finally { RapBattlePlugin.PlayerCharacter.Value = "V1"; }
            Assert.NotNull(b.Bf);
            Assert.NotNull(b.Stage.V1);
            Battle.Play(b, 2100f);
            Assert.Contains("STAND-IN LYRICS", Host.ScreenText);
            // By 2100 ms the chart's events have shown lyrics and set the scroll speed to 2.1. By
            // 3050 ms it has risen by 1.5 times.
            Assert.Equal(2.1f, b.ScrollSpeed, 3);
            Battle.Play(b, 3050f);
            Assert.Equal(2.1f * 1.5f, b.ScrollSpeed, 3);
            Assert.Equal(1f, b.Stage.ZoomTarget);
            Battle.Play(b, 4050f);
            Assert.Equal(1.2f, b.Stage.ZoomTarget);
        }

        [Fact]
        public void EventMakerAddsCameraFocusAndRemixPresets()
        {
            // A single tempo of 120 bpm: each beat is 500 ms, so beat 16 falls at 8000 ms.
            var chart = new ChartData { Conductor = new Conductor(new List<float> { 0f }, new List<float> { 120f }) };
            // 64 beats: the player sings the first 16, the enemy the next 16, then mostly the player.
            for (int beat = 0; beat < 64; beat++)
                chart.Notes.Add(new NoteData { Time = beat * 500f, Player = beat < 16 || beat >= 32 && beat % 4 != 3 });
            var events = new List<EventData>();
            // Without remix, focus events appear only where the singer changes: player (0) at 0
            // ms, enemy (1) at beat 16, and player again at beat 32.
            EventMaker.AddGenerated(chart, events, new System.Random(3), false, 32000f);
            Assert.Equal(new[] { (0f, 0), (8000f, 1), (16000f, 0) }, events.Select(e => (e.Time, (int)e.Value["char"])));
            Assert.All(events, e => Assert.Equal("FocusCamera", e.Name));

            // The chart's own focus events win; remix adds presets on bars with notes.
            chart.EventNames.Add("FocusCamera");
            var remixed = new List<EventData>();
            // Ten seeds make it all but certain that at least one remix preset lands on a bar with
            // notes.
            for (int seed = 0; seed < 10; seed++) EventMaker.AddGenerated(chart, remixed, new System.Random(seed), true, 32000f);
            Assert.DoesNotContain(remixed, e => e.Name == "FocusCamera");
            Assert.Contains(remixed, e => e.Name != "FocusCamera");
            Assert.All(remixed, e => Assert.InRange(e.Time, 8000f, 32000f));
        }
    }
}
