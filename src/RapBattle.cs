/*
 * Runs a four-lane rhythm battle against one enemy as a Unity component, from song loading to the
 * final result. The static Begin creates a single instance and Setup builds its world freeze,
 * stage and cast. LoadRoutine then parses a chart on a worker thread while the audio clips load,
 * and StartSong splits the notes into player lanes and an enemy list. Each Update moves SongPos in
 * milliseconds, keeps it in step with the instrumental's sample position, runs chart events and
 * judges key presses and orb attacks. Win, Lose and Abort all lead to End, which restores the
 * world before applying the result. With multiplayer on, the host broadcasts start, song, sync,
 * note, attack and end messages, and another player runs the same class in watching mode,
 * rebuilding the chart from those messages and seeking to the host's position when it drifts.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace RapBattle
{
    /// <summary>
    /// A Friday Night Funkin'-style rap battle against an enemy: song, chart, notes, hit windows,
    /// voices, attacks and animations, shared with other players when multiplayer is on.
    /// </summary>
    class RapBattle : MonoBehaviour
    {
        /// <summary>
        /// The numeric order matters: the phase is sent as a byte in sync messages, and RemoteTick
        /// checks a remote phase with byte comparisons against Countdown and Playing.
        /// </summary>
        enum Phase { Loading, Countdown, Playing, Ending, Done }

        // --- Wiring ---
        internal static RapBattle Active;
        /// <summary>
        /// The key handed to every WorldFreeze this class creates, for local and for watched
        /// battles alike.
        /// </summary>
        const string StateKey = "funkinisfuel-battle";
        /// <summary>
        /// Milliseconds on either side of a note's time in which a press can still hit it.
        /// CheckMisses judges a note as missed once it is more than this far behind SongPos, and
        /// Seek uses the same bound to pass over skipped notes.
        /// </summary>
        const float HitWindow = 160f;
        /// <summary>
        /// Health lost for each missed note. The same value is also passed as the second
        /// Stage.Shake argument when a boss's note lands.
        /// </summary>
        const float MissPenalty = 0.08f;
        /// <summary>
        /// Health gained per second while a hold note stays down. UpdateAttacks also multiplies it
        /// by the boss intensity to shorten the attack window: a 200 ms window at intensity 1
        /// becomes 200 × (1 − 0.15) = 170 ms.
        /// </summary>
        const float HoldBonusPerSecond = 0.15f;
        /// <summary>
        /// Spawned objects, each paired with the unscaled time at which Update destroys it.
        /// RestoreWorld destroys any that are still listed.
        /// </summary>
        readonly List<KeyValuePair<GameObject, float>> temporary = new List<KeyValuePair<GameObject, float>>();
        /// <summary>
        /// Posers for nearby enemies, filled by GatherCrowd. They are ticked and bopped every frame
        /// and restored when the world is restored.
        /// </summary>
        readonly List<Poser> crowd = new List<Poser>();
        internal string EnemyName = "ENEMY";
        /// <summary>
        /// Progress text while loading. LoadRoutine and RemoteLoadRoutine overwrite it at each
        /// loading step.
        /// </summary>
        internal string Status = "Picking a song...";

        // --- Audio ---
        readonly List<AudioSource> playerVox = new List<AudioSource>();
        /// <summary>
        /// Opponent voice sources. EnemyNotes raises them to full volume whenever the enemy sings a
        /// note.
        /// </summary>
        readonly List<AudioSource> oppVox = new List<AudioSource>();
        /// <summary>
        /// Every clip loaded for this battle, including failed (null) loads, so that RestoreWorld
        /// or OnDestroy can destroy them all afterwards.
        /// </summary>
        readonly List<AudioClip> clips = new List<AudioClip>();
        /// <summary>
        /// The last audio-derived position that AdvanceSong used. It starts as NaN and Seek resets
        /// it to NaN, because NaN never equals a real reading, so the next sample always counts as
        /// new.
        /// </summary>
        float lastRaw = float.NaN;

        // --- Beats ---
        int lastBeat = int.MinValue;
        /// <summary>
        /// Starts at −5, one step per beat of the five-beat lead-in, and is raised towards 0 by
        /// CountdownCues. Seek resets it when the position jumps.
        /// </summary>
        int countdownStep = -5;

        /// <summary>
        /// Recomputed each gameplay frame from scrollTween, so chart events change it only through
        /// SetScrollSpeed.
        /// </summary>
        internal float ScrollSpeed = 1f;
        /// <summary>
        /// Display names read from KeyInput in Setup. The actual punch and dodge presses are read
        /// through KeyInput.PunchPressed and DodgePressed.
        /// </summary>
        internal string PunchKey = "F";
        internal string DodgeKey = "SHIFT";

        // --- Notes and lane state ---
        readonly List<NoteData>[] lanes = { new List<NoteData>(), new List<NoteData>(), new List<NoteData>(), new List<NoteData>() };
        /// <summary>
        /// The index of the first note in each lane that may still be unjudged. Only TryHit
        /// advances it, skipping notes already hit or missed, so later scans start past the
        /// finished part of the lane.
        /// </summary>
        readonly int[] laneStart = new int[4];
        /// <summary>
        /// Non-player notes in chart order, consumed front to back through enemyIndex.
        /// </summary>
        readonly List<NoteData> enemyNotes = new List<NoteData>();
        /// <summary>
        /// The hold note being sustained in each lane, or null. ShowHit sets it for notes with a
        /// length, and PlayerInput or a remote message clears it.
        /// </summary>
        readonly NoteData[] holding = new NoteData[4];
        /// <summary>
        /// Lane i answers to both keys[i] and keys[i + 4], as filled from the eight configured lane
        /// keys.
        /// </summary>
        readonly KeyCode[] keys = new KeyCode[8];

        // --- Timeline events ---
        readonly List<EventData> events = new List<EventData>();
        /// <summary>
        /// Planned orb attacks, sorted by HitAt. An attack's index in this list identifies it in
        /// multiplayer messages, so watchers copy the host's list instead of planning their own.
        /// </summary>
        readonly List<Attack> attacks = new List<Attack>();
        /// <summary>
        /// The camera and HUD bop every this many beats. Zero or less switches the bops off,
        /// because Beats requires it to be above zero.
        /// </summary>
        int bopRate = 4;
        float bopIntensity = 1f;
        /// <summary>
        /// Names of events that have already been logged once, so LogUnknownEvent reports each
        /// unknown name a single time.
        /// </summary>
        readonly HashSet<string> unknownEvents = new HashSet<string>();
        /// <summary>
        /// The source of seeds for chart parsing, generated events and attack planning on the host.
        /// </summary>
        System.Random rng = new System.Random();

        /// <summary>
        /// The upper bounds of ratings 0 to 2 in milliseconds of timing error. Anything else inside
        /// HitWindow is rating 3. For example, a press 100 ms off gets rating 2: no health change,
        /// 100 points and 0.34 accuracy.
        /// </summary>
        static readonly float[] RatingWindows = { 45f, 90f, 135f };
        /// <summary>
        /// Indexed by rating. Only rating 3 costs health, taking 0.02.
        /// </summary>
        static readonly float[] RatingHealth = { 0.03f, 0.015f, 0f, -0.02f };
        static readonly int[] RatingScore = { 350, 200, 100, 50 };
        /// <summary>
        /// Accuracy credit per rating. A miss adds nothing to the sum but still raises
        /// AccuracyCount, so it pulls the average down.
        /// </summary>
        static readonly float[] RatingAccuracy = { 1f, 0.67f, 0.34f, 0f };

        // --- Chart events whose effect lasts, so they are replayed when seeking forward ---
        static readonly HashSet<string> LastingEvents = new HashSet<string>
        {
            "FocusCamera", "ZoomCamera", "SetCameraBop", "ScrollSpeed", "SetTargetBopSpeed",
            "MFHud", "MFStrumFX", "MFStrumSwap", "MFScrollFlip", "MFLights",
            "sserafimDark", "sserafimLights", "sserafimPulseLights", "HazierGarcelloVignetteEvent",
            "MFCharAlpha", "MFHealthDrain"
        };

        // --- Where things stand on screen ---
        internal float Health = 1f;
        /// <summary>
        /// Hit counts per rating, 0 to 3. Watchers copy the host's counts every gameplay frame.
        /// </summary>
        internal readonly int[] Judged = new int[4];
        /// <summary>
        /// The scroll speed worked out in StartSong. On watchers it comes from the host.
        /// </summary>
        float scrollBase = 1f;
        /// <summary>
        /// Renderers that watching mode switched off. RemoteCleanup re-enables them.
        /// </summary>
        readonly List<Renderer> hiddenRenderers = new List<Renderer>();
        /// <summary>
        /// Replaced with the watched player's name, cut to 18 characters, in SetupRemote.
        /// </summary>
        internal string PlayerLabel = "V1";

        EnemyIdentifier eid;
        NewMovement nm;
        CameraController cc;
        WorldFreeze freeze;
        /// <summary>
        /// Set once by RestoreWorld, or by OnDestroy during an unload. After that, KeepFrozen,
        /// ApplyCamera and OnGUI do nothing.
        /// </summary>
        bool restored;
        internal BattleStage Stage;
        Poser enemyPoser, v1Poser;
        BfSprite bf;


        // Boss battles are more intense: faster, more attacks, more bopping.
        bool boss;
        float bossIntensity;                              // 0..1 - how intense the boss effects are
        internal BattleHud Hud;

        // --- Main game state ---
        Phase phase = Phase.Loading;
        /// <summary>
        /// Null until a song is ready. The Crochet and Step properties and Beats fall back to fixed
        /// values while it is null.
        /// </summary>
        internal ChartData Chart;
        AudioSource inst, sfx;
        /// <summary>
        /// Negative throughout the countdown, then rising with the song.
        /// </summary>
        internal float SongPos;                           // ms
        /// <summary>
        /// Set once the song sources have been told to play. Seek clears it when jumping back into
        /// the countdown, so that StartAudio can run again.
        /// </summary>
        bool audioStarted;
        /// <summary>
        /// The pause state last applied to the audio, so that sources are paused or resumed only
        /// when it changes.
        /// </summary>
        bool wasPaused;
        /// <summary>
        /// Song length in milliseconds. Notes and the win check are measured against it.
        /// </summary>
        float songLength;
        /// <summary>
        /// The fractional beat from the conductor. During loading it comes from unscaled time
        /// instead.
        /// </summary>
        float beatF;
        /// <summary>
        /// Seconds left in the Ending phase before End is called with outcome: 1 for a win, 2 for a
        /// loss.
        /// </summary>
        float endTimer;
        int outcome;
        /// <summary>
        /// Eases scroll speed changes over song time. Gameplay samples it at SongPos each frame.
        /// </summary>
        FloatTween scrollTween;
        /// <summary>
        /// Cursors into enemyNotes and events. Each only moves forward, so every enemy note and
        /// every event is handled once.
        /// </summary>
        int enemyIndex, eventIndex;
        /// <summary>
        /// whiffUntil is an unscaled time that locks out attack presses after an early press.
        /// drainPerNote and drainFloor come from SetDrain. gremlinRate is health per second,
        /// drained until gremlinUntil in song milliseconds.
        /// </summary>
        float whiffUntil, drainPerNote, drainFloor, gremlinRate, gremlinUntil;
        /// <summary>
        /// Makes sure a failing HUD draw is logged once, not every frame.
        /// </summary>
        bool hudErrorLogged;

        internal int Misses, Combo, MaxCombo;
        /// <summary>
        /// score is kept as a float because holds add fractional points each frame. Score rounds it
        /// for display.
        /// </summary>
        float score, accuracySum;
        internal int AccuracyCount;

        internal BfSprite Bf { get { return bf; } }
        internal int Score { get { return Mathf.RoundToInt(score); } }
        /// <summary>
        /// Returns 1 when nothing has been judged yet. For example, three rating-0 hits and one
        /// miss give 3 / 4 = 0.75.
        /// </summary>
        internal float Accuracy { get { return AccuracyCount > 0 ? accuracySum / AccuracyCount : 1f; } }
        internal bool Loading { get { return phase == Phase.Loading; } }
        /// <summary>
        /// Milliseconds per beat at the current position. Without a chart it is 500, one beat at
        /// 120 BPM.
        /// </summary>
        internal float Crochet { get { return Chart != null ? Chart.Conductor.CrochetAt(SongPos) : 500f; } }
        /// <summary>
        /// Milliseconds per step at the current position, falling back to 125 without a chart.
        /// </summary>
        float Step { get { return Chart != null ? Chart.Conductor.StepAt(SongPos) : 125f; } }

        // --- Multiplayer ---
        int netId;
        /// <summary>
        /// Whether this battle broadcasts messages. It is set from the multiplayer setting and
        /// switched off for good if building or sending the start or song message fails.
        /// </summary>
        bool sharing;
        /// <summary>
        /// Guarantees ShareEnd sends its final sync and end message only once, even though End and
        /// OnDestroy both call it.
        /// </summary>
        bool endShared;
        /// <summary>
        /// The unscaled time of the next periodic sync. ShareTick spaces sync messages 0.1 s apart.
        /// </summary>
        float nextSync;
        int syncSeq;
        /// <summary>
        /// Bit i is set while lane i is down. It is rebuilt in PlayerInput and sent as one byte in
        /// every sync message.
        /// </summary>
        int heldMask;
        // The start and song messages are built once, broadcast, and re-sent to players who join later.
        byte[] startPacket, songPacket;
        /// <summary>
        /// Maps each note to its position in Chart.Notes. That position is what note messages
        /// carry, so watchers can find the same note in their copy.
        /// </summary>
        Dictionary<NoteData, int> noteIndex;
        /// <summary>
        /// Non-null only when watching another player's battle. Most branches between host and
        /// watcher behaviour test it.
        /// </summary>
        RemoteBattle remote;
        /// <summary>
        /// The earliest unscaled time at which RemoteTick may seek again, so catch-up jumps happen
        /// at most once a second.
        /// </summary>
        float nextSeek;

        internal bool IsHolding(int lane) { return holding[lane] != null; }

        // --- Attacks ---
        internal Attack CurrentAttack
        {
            // Attack states are 0 planned, 1 in flight and 2 resolved. This returns the first
            // in-flight attack in list order, which is the earliest HitAt.
            get
            {
                foreach (Attack a in attacks) if (a.State == 1) return a;
                return null;
            }
        }

        /// <summary>
        /// Entry point for a local battle. Active is set before Setup runs, so any other call to
        /// Begin made in the meantime is refused. If Setup throws, Abort ends the battle through
        /// End, which clears Active again.
        /// </summary>
        internal static void Begin(EnemyIdentifier target, NewMovement player)
        {
            // Only ever one battle at a time.
            if (Active != null || target == null || target.dead || player == null || player.dead) return;

            GameObject go = new GameObject("Rap Battle");
            RapBattle b = go.AddComponent<RapBattle>();
            Active = b;
            try { b.Setup(target, player); }
            catch (Exception e)
            {
                RapBattlePlugin.Log.LogError("Rap battle setup failed: " + e);
                b.Abort("setup failed");
            }
        }

        /// <summary>
        /// The order here matters. The world freeze comes before the stage, which uses its camera.
        /// The enemy poser comes before the stage that takes it. SetupCast must run before
        /// ShareStart, because BuildStart reads the stage layout and both posers' custom poses.
        /// Loading starts last.
        /// </summary>
        void Setup(EnemyIdentifier target, NewMovement player)
        {
            eid = target; nm = player; cc = MonoSingleton<CameraController>.Instance;
            EnemyName = NameOf(eid);
            RapBattlePlugin.Log.LogInfo("Rap battle vs " + EnemyName + "!");

            freeze = new WorldFreeze(gameObject, StateKey, false);
            Animator ea = Poser.BestAnimator(eid.gameObject);
            enemyPoser = new Poser(EnemyName, ea != null ? ea.transform : eid.transform, ea, eid.transform,
                                   Poser.KeyFor(eid), false, null, null);
            Stage = new BattleStage(eid, nm, freeze.Cam, enemyPoser);
            // The boss flag needs both a boss enemy and a setting above 0.01. The intensity is
            // then taken straight from the setting.
            boss = eid.isBoss && RapBattlePlugin.BossIntensity.Value > 0.01f;
            bossIntensity = boss ? RapBattlePlugin.BossIntensity.Value : 0f;
            SetupCast(null);
            // Lane keys are read once per battle, so changing them in the settings takes effect at
            // the next battle.
            for (int i = 0; i < 8; i++) keys[i] = RapBattlePlugin.LaneKeys[i].Value;
            PunchKey = KeyInput.PunchName();
            DodgeKey = KeyInput.DodgeName();
            // Sends the start message as soon as the stage exists, so other players see the battle
            // before its song has loaded.
            ShareStart();

            StartCoroutine(LoadRoutine());
        }

        /// <summary>The player's and enemy's posers, sound and HUD - shared by local and watched battles.</summary>
        void SetupCast(PoseSet v1Poses)
        {
            // Without a V1 model on the stage there is no V1 poser. Every later use of v1Poser
            // checks for null.
            if (Stage.V1 != null)
            {
                v1Poser = new Poser("V1", Stage.V1.Model, Stage.V1.Animator, Stage.V1.Root.transform,
                                    "V1", false, v1Poses, Stage.V1.MicBone) { LeanScale = 1.2f };
            }

            // The enemy sways with her voice too. Bigger enemies lean less, so the sway stays graceful.
            enemyPoser.LeanScale = Mathf.Lerp(1f, 0.5f, Mathf.InverseLerp(4f, 30f, Stage.EnemyHeight));

            // The stage's sprite may be null, and every use of bf checks for that. Lean example:
            // an enemy height of 17 gives InverseLerp(4, 30, 17) = 0.5, so the lean is Lerp(1,
            // 0.5, 0.5) = 0.75.
            bf = Stage.Bf;
            if (boss)
            {
                // A boss's lean is scaled up, so 0.75 at intensity 1 becomes 0.75 × 1.4 = 1.05.
                // The boss also bops every beat, and harder.
                enemyPoser.LeanScale *= 1f + 0.4f * bossIntensity;
                bopRate = 1;
                bopIntensity = 1f + 0.3f * bossIntensity;
                RapBattlePlugin.Log.LogInfo("Boss battle (intensity " + bossIntensity.ToString("0.0") + ").");
            }

            // The crowd is optional. A failure here is logged as a warning and the battle
            // continues without dancers.
            if (RapBattlePlugin.CrowdDance.Value)
            {
                try { GatherCrowd(); }
                catch (Exception e) { RapBattlePlugin.Log.LogWarning("Crowd setup failed: " + e.Message); }
            }

            // The first AudioSource on this object, used for one-shot sounds. Lose stops every
            // other source but this one, so the loss sound can play.
            sfx = gameObject.AddComponent<AudioSource>();
            Configure(sfx);

            // The HUD is created after the boss flag is final, because it copies that flag.
            Hud = new BattleHud(this) { Boss = boss };
            // Notes and countdown live on the sprite atlases, so make sure they are ready.
            FnfAssets.EnsureTextures();
        }

        /// <summary>
        /// Other live enemies close to the action dance to the music, nearest first, up to 30 of them.
        /// The battle's own enemy and anything attached to it are skipped.
        /// </summary>
        void GatherCrowd()
        {
            // Candidates must lie within 160 units of the midpoint between the enemy and V1. The
            // distance is compared squared to avoid a square root.
            Vector3 center = (Stage.EnemyPoint + Stage.V1Point) * 0.5f;
            List<EnemyIdentifier> found = new List<EnemyIdentifier>();
            foreach (EnemyIdentifier e in UnityEngine.Object.FindObjectsOfType<EnemyIdentifier>())
            {
                if (e == null || e == eid || e.dead || !e.gameObject.activeInHierarchy) continue;
                // Skips any enemy that is part of the battle enemy's hierarchy, or that contains
                // it.
                if (eid != null && (e.transform.IsChildOf(eid.transform) || eid.transform.IsChildOf(e.transform))) continue;
                if ((e.transform.position - center).sqrMagnitude > 160f * 160f) continue;
                found.Add(e);
            }
            // Sorted nearest first, so the 30-member cap keeps the closest enemies.
            found.Sort((a, b) =>
            {
                Vector3 da = a.transform.position - center, db = b.transform.position - center;
                return da.sqrMagnitude.CompareTo(db.sqrMagnitude);
            });
            // The loop ends once 30 posers exist. Because i counts candidates, not successful
            // posers, candidates 0, 3, 6 and so on dance every beat and the rest every two beats,
            // even when some are skipped.
            for (int i = 0; i < found.Count && crowd.Count < 30; i++)
            {
                try
                {
                    EnemyIdentifier e = found[i];
                    Animator a = Poser.BestAnimator(e.gameObject);
                    Poser p = new Poser(NameOf(e), a != null ? a.transform : e.transform, a,
                                        e.transform, Poser.KeyFor(e), true, null, null);
                    p.DanceEvery = i % 3 == 0 ? 1f : 2f;
                    p.LeanScale = 0.6f;
                    crowd.Add(p);
                }
                catch (Exception e) { RapBattlePlugin.Verbose("Crowd member skipped: " + e.Message); }
            }
            if (crowd.Count > 0) RapBattlePlugin.Log.LogInfo(crowd.Count + " other enemies are dancing.");
        }

        /// <summary>
        /// Falls back to the enemy type's name when FullName throws or is empty, and returns the
        /// result in upper case for the HUD.
        /// </summary>
        static string NameOf(EnemyIdentifier e)
        {
            string n = null;
            try { n = e.FullName; }
            catch (Exception) { }
            if (string.IsNullOrEmpty(n)) n = e.enemyType.ToString();
            return n.ToUpperInvariant();
        }

        /// <summary>
        /// Spatial blend 0 makes the source non-positional and priority 0 is Unity's highest. With
        /// effects bypassed and no mixer group, the song plays at the configured volume whatever
        /// the scene's mixer does.
        /// </summary>
        void Configure(AudioSource s)
        {
            s.playOnAwake = false; s.spatialBlend = 0f; s.priority = 0;
            s.bypassEffects = true; s.bypassListenerEffects = true; s.bypassReverbZones = true;
            s.outputAudioMixerGroup = null;
            s.volume = RapBattlePlugin.SongVolume.Value;
        }

        /// <summary>
        /// Does nothing after the world is restored, so late calls cannot re-freeze it.
        /// </summary>
        internal void KeepFrozen()
        {
            if (!restored && freeze != null) freeze.KeepFrozen();
        }

        // =====================================================================
        // LOADING: song, chart, notes
        // =====================================================================

        IEnumerator LoadRoutine()
        {
            // Wait for the song library scan to finish before picking.
            Status = "Looking for FNF songs...";
            // The wait uses unscaled time, so the 60-second limit still runs out whatever
            // Time.timeScale is.
            float waitStart = Time.unscaledTime;
            while (!SongLibrary.Ready)
            {
                if (Time.unscaledTime - waitStart > 60f)
                {
                    Fail("Song scan timed out.");
                    yield break;
                }
                yield return null;
            }
            // A finished scan with no songs cancels the battle and points the player to the folder
            // setting.
            if (SongLibrary.Count == 0)
            {
                Fail("Friday Night Funkin' wasn't found. Set its folder in the mic menu (" + RapBattlePlugin.MicMenuKey.Value + ").");
                yield break;
            }

            // Textures are loaded without waiting, while the countdown sounds are awaited before
            // any song is picked.
            FnfAssets.EnsureTextures();
            // The countdown needs its sounds up front, or "3" arrives a beat late and out of time.
            yield return FnfAssets.EnsureSounds();

            // Try a few songs in case one can't be parsed.
            HashSet<string> tried = new HashSet<string>();
            // Up to five songs are tried. Each picked key goes into tried, which is handed to the
            // pickers with the next attempt.
            for (int attempt = 0; attempt < 5; attempt++)
            {
                // A song queued from the jukebox goes first; otherwise pick at random,
                // with bosses getting an intense song.
                SongEntry pick = null;
                // A queued song is used only on the first attempt and is cleared straight away, so
                // it is tried at most once.
                if (attempt == 0 && SongLibrary.Queued != null)
                {
                    pick = SongLibrary.Queued;
                    SongLibrary.Queued = null;
                }
                if (pick == null) pick = boss ? SongLibrary.PickIntense(tried) : SongLibrary.Pick(tried);
                // When no song is left to pick, the loop stops and the Fail below cancels the
                // battle.
                if (pick == null) break;
                tried.Add(pick.Key);
                Status = "Loading \"" + pick.SongName + "\" (" + pick.Source + ")...";

                ChartData parsed = null;
                string error = null;
                bool parsedDone = false;
                // Bosses ask for the "hardest" difficulty whatever the difficulty setting says.
                string diff = boss ? "hardest" : RapBattlePlugin.Difficulty.Value;
                // The worker gets its own Random seeded from rng, because System.Random is not
                // thread-safe.
                System.Random r = new System.Random(rng.Next());
                // Parsing runs on a thread-pool thread while the clips load in this coroutine. The
                // captured parsed, error and parsedDone locals are written there and read here
                // only after parsedDone turns true.
                System.Threading.ThreadPool.QueueUserWorkItem(_ =>
                {
                    try { parsed = ChartLoader.Load(pick, diff, r, out error); }
                    catch (Exception e) { error = e.Message; }
                    parsedDone = true;
                });

                AudioClip instClip = null;
                List<AudioClip> pv = new List<AudioClip>(), ov = new List<AudioClip>();
                // The instrumental is added to clips even when its load fails, and cleanup skips
                // nulls. The voice callbacks add only clips that loaded.
                yield return FnfAssets.LoadClip(pick.InstPath, true, c => { instClip = c; clips.Add(c); });
                foreach (string p in pick.PlayerVoices) yield return FnfAssets.LoadClip(p, true, c => { if (c != null) { pv.Add(c); clips.Add(c); } });
                foreach (string p in pick.OpponentVoices) yield return FnfAssets.LoadClip(p, true, c => { if (c != null) { ov.Add(c); clips.Add(c); } });

                while (!parsedDone) yield return null;

                // A song is skipped when either the chart or the instrumental failed. Its loaded
                // clips are destroyed and the next attempt begins.
                if (parsed == null || instClip == null)
                {
                    RapBattlePlugin.Log.LogWarning("Skipping " + pick.Key + ": " + (instClip == null ? "instrumental did not load" : error));
                    if (instClip != null) Destroy(instClip);
                    foreach (AudioClip a in pv) Destroy(a);
                    foreach (AudioClip a in ov) Destroy(a);
                    continue;
                }

                // Chart must be set before StartSong, which reads its song, notes and conductor.
                Chart = parsed;
                StartSong(instClip, pv, ov);
                yield break;
            }
            Fail("Couldn't load any FNF song. Check the FunkinFolder setting.");
        }

        void Fail(string message)
        {
            RapBattlePlugin.Log.LogWarning(message);
            MicController.Hud("RAP BATTLE CANCELLED\n" + message);
            Abort(message);
        }

        /// <summary>
        /// Each clip gets its own AudioSource on this object, so the GetComponents calls in
        /// SetAudioPaused, Lose and RestoreWorld reach every one of them.
        /// </summary>
        AudioSource NewSource(AudioClip clip)
        {
            AudioSource a = gameObject.AddComponent<AudioSource>();
            Configure(a);
            a.clip = clip;
            return a;
        }

        /// <summary>
        /// Shared by the host and watchers. Wherever remote is set, the host's figures replace
        /// local ones, because a watcher's clip may be missing or differ.
        /// </summary>
        void StartSong(AudioClip instClip, List<AudioClip> pv, List<AudioClip> ov)
        {
            SongEntry e = Chart.Song;
            if (instClip != null) inst = NewSource(instClip);
            foreach (AudioClip c in pv) playerVox.Add(NewSource(c));
            foreach (AudioClip c in ov) oppVox.Add(NewSource(c));

            // A watcher may have no instrumental, so it takes the host's song length. On the host,
            // instClip is never null here, because LoadRoutine skips songs without it.
            songLength = remote != null ? remote.SongLength : instClip.length * 1000f;
            foreach (NoteData n in Chart.Notes)
            {
                // Notes more than 500 ms past the end of the song are dropped entirely.
                if (n.Time > songLength + 500f) continue;
                if (n.Player) lanes[n.Lane].Add(n);
                else enemyNotes.Add(n);
            }
            // Example: a chart speed of 2.0 with multiplier 1 at boss intensity 1 gives 2.0 × 1 ×
            // 1.1 = 2.2.
            scrollBase = remote != null ? remote.ScrollBase
                : Chart.ScrollSpeed * RapBattlePlugin.ScrollSpeedMultiplier.Value * (1f + 0.1f * bossIntensity);
            ScrollSpeed = scrollBase;
            // Speed changes glide instead of snapping.
            scrollTween = new FloatTween(ScrollSpeed);

            // Timeline events: the chart's own, plus generated ones.
            if (remote != null)
            {
                // Watchers copy the host's events and attacks so that attack indices in messages
                // line up. The host builds its own with BuildEvents and then PlanAttacks, which
                // reads songLength set just above.
                events.AddRange(remote.Events);
                attacks.AddRange(remote.Attacks);
            }
            else { BuildEvents(); PlanAttacks(); }

            // Five beats of countdown before the song begins, so the countdown reads as part of the music.
            SongPos = -Chart.Conductor.CrochetAt(0f) * 5f;
            // Example for the lead-in: at 100 BPM the crochet is 600 ms, so SongPos starts at
            // −3000 ms.
            phase = Phase.Countdown;

            string diff = Chart.Difficulty.ToUpperInvariant();
            if (boss) Hud.Banner("BOSS BATTLE", new Color(1f, 0.15f, 0.2f), 2.5f);
            // The info line reads artist (when there is one), then difficulty in brackets, then
            // source.
            Hud.SongInfo(e.SongName, (e.Artist.Length > 0 ? e.Artist + "   " : "") + "[" + diff + "]   " + e.Source);

            RapBattlePlugin.Log.LogInfo("Now playing: " + e.SongName + " [" + Chart.Difficulty + "] from " + e.Source +
                                        " - " + Chart.PlayerNoteCount + " notes, " + Chart.Events.Count + " chart events, " +
                                        events.Count + " events in total, " + attacks.Count + " attacks.");

            // Only the host shares the song, and only after events and attacks exist, because the
            // song message includes both.
            if (remote == null) ShareSong();
        }

        // =====================================================================
        // UPDATE LOOP
        // =====================================================================

        void Update()
        {
            // Nothing runs once the battle is Done. Any exception below aborts the whole battle
            // instead of repeating every frame.
            if (phase == Phase.Done) return;
            try
            {
                // Watchers may have no enemy at all, so only the player and camera are checked
                // here.
                if (remote != null)
                {
                    if (nm == null || cc == null) { Abort("the player is gone"); return; }
                    // RemoteTick returns false after aborting, so this frame stops.
                    if (!RemoteTick()) return;
                }
                else
                {
                    if (eid == null || nm == null || nm.dead || cc == null) { Abort("the enemy or player is gone"); return; }
                }

                // ShareTick runs before the pause returns, so watchers keep getting sync messages
                // that carry the paused flag.
                bool gamePaused = IsPaused();
                ShareTick(gamePaused);
                bool paused = gamePaused || RemotePaused;
                // Audio follows the game's pause and the watched player's pause. Sources are
                // paused or resumed only when that state changes.
                if (paused != wasPaused)
                {
                    SetAudioPaused(paused);
                    wasPaused = paused;
                }
                if (gamePaused) return;                    // the game's pause menu is open
                KeepFrozen();
                // While only the remote battle is paused, the world is still kept frozen but the
                // song does not move.
                if (paused) return;

                // dt is capped at 0.1 s, so a long frame moves the song at most 100 ms.
                // AdvanceSong's resync corrects any remaining gap once audio plays.
                float dt = Mathf.Min(Time.unscaledDeltaTime, 0.1f);

                switch (phase)
                {
                    // The countdown has no audio to follow, so SongPos advances by frame time
                    // alone. Reaching 0 calls StartAudio, which switches to Playing.
                    case Phase.Countdown:
                        SongPos += dt * 1000f;
                        CountdownCues();
                        if (SongPos >= 0f) StartAudio();
                        Gameplay(dt);
                        break;
                    case Phase.Playing:
                        AdvanceSong(dt);
                        Gameplay(dt);
                        break;
                    // The Ending phase only lets time pass. When endTimer runs out, End applies
                    // the stored outcome.
                    case Phase.Ending:
                        SongPos += dt * 1000f;
                        endTimer -= dt;
                        if (endTimer <= 0f) { End(outcome); return; }
                        break;
                }

                // These visual updates run in every phase but Done. During Loading there is no
                // chart, so Beats counts from unscaled time.
                Beats();
                Stage.Tick(SongPos, dt);
                enemyPoser.Tick(SongPos, beatF, dt);
                if (v1Poser != null) v1Poser.Tick(SongPos, beatF, dt);
                foreach (Poser c in crowd) c.Tick(SongPos, beatF, dt);
                if (bf != null) bf.Tick(SongPos, freeze.Cam, Stage.EnemyPoint);
                // The mic follows the arm he is singing with.
                if (Stage.V1 != null && v1Poser != null)
                    Stage.V1.PlaceMic(v1Poser.MicArmUp,
                        v1Poser.Custom.MicLeftHand, Quaternion.AngleAxis(v1Poser.Custom.FacingYaw, Vector3.up) * Stage.Fwd);
                // Runs after every gameplay change this frame, so the HUD draws the latest state.
                Hud.Tick(dt);

                // Walks backwards so that RemoveAt does not shift entries that are still to be
                // checked.
                for (int i = temporary.Count - 1; i >= 0; i--)
                {
                    if (Time.unscaledTime >= temporary[i].Value)
                    {
                        if (temporary[i].Key != null) Destroy(temporary[i].Key);
                        temporary.RemoveAt(i);
                    }
                }
            }
            catch (Exception e)
            {
                RapBattlePlugin.Log.LogError("Rap battle error: " + e);
                Abort("error");
            }
        }

        static bool IsPaused()
        {
            OptionsManager om = MonoSingleton<OptionsManager>.Instance;
            return om != null && om.paused;
        }

        /// <summary>
        /// Covers every source on this object, including the effects source, so one-shot sounds
        /// also stop while paused.
        /// </summary>
        void SetAudioPaused(bool pause)
        {
            foreach (AudioSource s in gameObject.GetComponents<AudioSource>())
            {
                if (pause) s.Pause(); else s.UnPause();
            }
        }

        /// <summary>
        /// Example with a 500 ms crochet: SongPos starts at −2500. At −2000 the step reaches −4 and
        /// plays sound 0 with no HUD cue. At −1500, −1000 and −500 sounds 1 to 3 play with HUD cues
        /// 0 to 2. At 0 the step becomes 0 and nothing plays.
        /// </summary>
        void CountdownCues()
        {
            // Step through each cue the instant it comes due, so a slow frame can't swallow a beat.
            float crochet = Chart.Conductor.CrochetAt(0f);
            int target = Mathf.FloorToInt(SongPos / crochet);
            // The loop never passes step 0, so once the countdown is over this does nothing.
            while (countdownStep < target && countdownStep < 0)
            {
                countdownStep++;
                if (countdownStep >= 0) return;
                int snd = countdownStep + 4;                   // three, two, one, go
                if (snd >= 0 && snd < 4)
                {
                    AudioClip clip = FnfAssets.CountdownSounds[snd];
                    if (clip != null) sfx.PlayOneShot(clip, 0.8f);
                    // The first sound has no HUD image. The next three map to HUD cues 0, 1 and 2.
                    if (snd >= 1) Hud.Countdown(snd - 1);
                }
            }
        }

        /// <summary>
        /// Guarded by audioStarted, so it runs once per start. Seek clears the flag when going back
        /// into the countdown.
        /// </summary>
        void StartAudio()
        {
            if (audioStarted) return;
            audioStarted = true;
            if (inst != null) inst.Play();
            foreach (AudioSource a in playerVox) a.Play();
            foreach (AudioSource a in oppVox) a.Play();
            phase = Phase.Playing;
        }

        /// <summary>
        /// SongPos first moves by frame time, then is pulled towards the instrumental's own
        /// position. Example: SongPos 10 000 and raw 10 040 give 10 020. A raw value of 10 100,
        /// which is more than 60 ms away, makes SongPos jump straight to it.
        /// </summary>
        void AdvanceSong(float dt)
        {
            SongPos += dt * 1000f;
            // Without a playing instrumental, frame time alone drives the song.
            if (inst == null || inst.clip == null || !inst.isPlaying) return;
            float raw = (float)inst.timeSamples / inst.clip.frequency * 1000f + RapBattlePlugin.AudioOffsetMs.Value;
            // The sample position only changes when the audio advances, so a repeated reading is
            // ignored instead of pulling SongPos back each frame.
            if (raw != lastRaw)
            {
                lastRaw = raw;
                if (Mathf.Abs(SongPos - raw) > 60f) SongPos = raw;    // seeks and pauses resync hard
                else SongPos += (raw - SongPos) * 0.5f;               // otherwise nudge towards the audio
            }
        }

        /// <summary>
        /// Runs its work once per change of whole beat. A jump of several beats fires only once,
        /// for the new beat.
        /// </summary>
        void Beats()
        {
            beatF = Chart != null ? Chart.Conductor.BeatAt(SongPos) : Time.unscaledTime * 2f;
            int b = Mathf.FloorToInt(beatF);
            if (b == lastBeat) return;
            lastBeat = b;
            Hud.Beat(b);

            // Camera and HUD bops need a running song, SongPos at 0 or more and a positive
            // bopRate. Poser bops happen in every phase.
            bool playing = phase == Phase.Playing || phase == Phase.Countdown;

            // Gentle camera and HUD pulses on the beat, every bopRate beats.
            if (playing && SongPos >= 0f && bopRate > 0 && b % bopRate == 0)
            {
                // Example: boss intensity 1 gives bopIntensity 1.3. With a camera setting of 1 the
                // stage bops by 0.0195 and the HUD by 0.039.
                float ki = bopIntensity * RapBattlePlugin.CameraBopIntensity.Value;
                Stage.Bop(0.015f * ki);
                Hud.HudBop += 0.03f * ki;
            }

            // DanceEvery is rounded and kept at least 1, so a value of 2 bops on even beats. In
            // C#, negative beats keep this test working: −4 % 2 is 0.
            if (b % Mathf.Max(1, Mathf.RoundToInt(enemyPoser.DanceEvery)) == 0) enemyPoser.Bop();
            if (v1Poser != null && b % Mathf.Max(1, Mathf.RoundToInt(v1Poser.DanceEvery)) == 0) v1Poser.Bop();
            if (bf != null) bf.Beat(b, SongPos);
            foreach (Poser c in crowd)
                if (b % Mathf.Max(1, Mathf.RoundToInt(c.DanceEvery)) == 0) c.Bop();
        }

        internal Poser EnemyPoser { get { return enemyPoser; } }
        internal Poser V1Poser { get { return v1Poser; } }
        /// <summary>How long one step lasts right now, in milliseconds.</summary>
        internal float StepMs { get { return Step; } }
        /// <summary>How the camera and HUD are bumped, as the chart asked for them.</summary>
        internal void SetCameraBop(int rate, float intensity) { bopRate = rate; bopIntensity = intensity; }

        /// <summary>Ease the scroll speed towards a new value over a number of milliseconds.</summary>
        internal void SetScrollSpeed(float target, float durationMs, System.Func<float, float> ease)
        {
            // A duration of zero or less sets the speed at once. Otherwise the tween runs from the
            // current song position.
            if (durationMs <= 0f) scrollTween.Set(target);
            else scrollTween.To(target, SongPos, durationMs, ease);
        }

        /// <summary>The scroll speed this version of the chart was written for.</summary>
        internal float ChartScrollSpeed { get { return scrollBase; } }

        // =====================================================================
        // EVENTS AND ATTACKS
        // =====================================================================

        void BuildEvents()
        {
            // The chart's events come first, then generated ones up to the earlier of the last
            // note and the end of the song.
            events.AddRange(Chart.Events);
            EventMaker.AddGenerated(Chart, events, rng, RapBattlePlugin.RemixEvents.Value,
                                    Mathf.Min(Chart.LastNoteTime, songLength));
            // RunEvents walks this list with one cursor and stops at the first future event, so it
            // must be in time order.
            events.Sort((a, b) => a.Time.CompareTo(b.Time));
        }

        /// <summary>
        /// Every event due by now runs in this frame, each only once. An event that throws is
        /// logged and skipped, so later events still run.
        /// </summary>
        void RunEvents()
        {
            while (eventIndex < events.Count && events[eventIndex].Time <= SongPos)
            {
                EventData e = events[eventIndex++];
                try { EventRunner.Run(this, e); }
                catch (Exception ex) { RapBattlePlugin.Log.LogWarning("Event " + e.Name + " failed: " + ex.Message); }
            }
        }

        internal void SetDrain(float perNote, float floor) { drainPerNote = perNote; drainFloor = floor; }
        /// <summary>
        /// Example: an amount of 0.5 over 2 s drains 0.25 health per second for 2000 ms of song
        /// time. The seconds are floored at 0.1 to avoid dividing by zero.
        /// </summary>
        internal void Gremlin(float amount, float seconds)
        {
            gremlinRate = amount / Mathf.Max(0.1f, seconds);
            gremlinUntil = SongPos + seconds * 1000f;
        }
        internal void LogUnknownEvent(string name)
        {
            if (unknownEvents.Add(name))
                RapBattlePlugin.Verbose("Event '" + name + "' has no special effect here; using a generic camera kick.");
        }

        // =====================================================================
        // GAMEPLAY: input, note hits and misses
        // =====================================================================

        void Gameplay(float dt)
        {
            // The order is fixed: scroll speed, chart events, enemy notes, then player input,
            // misses and attacks. This way an event at a note's time applies before that note is
            // judged.
            ScrollSpeed = scrollTween.Value(SongPos);
            RunEvents();
            EnemyNotes();
            // Watchers stop here. Input, misses, attacks, drain and the win check belong to the
            // host, whose result arrives through RemoteTick.
            if (remote != null) { RemoteGameplay(dt); return; }
            PlayerInput(dt);
            CheckMisses();
            UpdateAttacks();
            // Gremlin drain runs per real second of frame time until gremlinUntil. Health is then
            // clamped between 0 and 2, starting from 1.
            if (gremlinUntil > SongPos) Health -= gremlinRate * dt;
            Health = Mathf.Clamp(Health, 0f, 2f);

            if (Health <= 0f) { Lose(); return; }

            if (phase == Phase.Playing && audioStarted)
            {
                // The song is over when the instrumental stops (or there is none) or its length has passed.
                bool noMusic = inst == null || (!inst.isPlaying && SongPos > 1000f);
                // The 1000 ms guard keeps a stopped instrumental from ending the song right after
                // it starts. Otherwise the song is won 250 ms past its length.
                if (noMusic || SongPos > songLength + 250f) Win();
            }
        }

        /// <summary>
        /// Enemy notes play themselves at their time. Watchers get the same singing and volume, and
        /// only the health effects are limited to the host.
        /// </summary>
        void EnemyNotes()
        {
            while (enemyIndex < enemyNotes.Count && enemyNotes[enemyIndex].Time <= SongPos)
            {
                NoteData n = enemyNotes[enemyIndex++];
                if (n.Avoid) { n.Missed = true; continue; }     // the enemy dodges these herself

                n.Hit = true;
                enemyPoser.Sing(n.Lane, SongPos, n.Length, Step);
                // A boss's notes shake the ground.
                if (boss) Stage.Shake(0.0025f * bossIntensity, MissPenalty);
                // The HUD is told of the note even during a boss shake, before the voice volume is
                // raised.
                Hud.EnemyHit(n);
                // Opponent voices go to full volume on every enemy note that is sung.
                SetVolume(oppVox, 1f);
                // Example of the drain: with 0.02 per note and a floor of 0.5, health 0.51 drops
                // only to 0.5. The opponent drain below applies only above 0.1, so one step can
                // still take health just under 0.1.
                if (remote == null)
                {
                    // Enemy notes may wear the player's health down, down to a floor.
                    if (drainPerNote > 0f && Health > drainFloor) Health = Mathf.Max(drainFloor, Health - drainPerNote);
                    float opp = RapBattlePlugin.OpponentHealthDrain.Value;
                    if (opp > 0f && Health > 0.1f) Health -= opp;

                    // During a boss the fight grinds you down slowly, stopping at 25%.
                    if (boss && Health > 0.25f)
                        Health = Mathf.Max(0.25f, Health - 0.008f * bossIntensity);
                }
            }
        }

        /// <summary>
        /// Input is read for all four lanes every frame, even during Ending, so the HUD keys still
        /// light up. Presses are not judged in that phase.
        /// </summary>
        void PlayerInput(float dt)
        {
            // Rebuilt from scratch each frame, so released lanes drop out of the next sync
            // message.
            heldMask = 0;
            for (int i = 0; i < 4; i++)
            {
                // Each lane has two keys.
                bool pressed = KeyInput.Pressed(keys[i]) || KeyInput.Pressed(keys[i + 4]);
                // A press counts as down in the same frame, so a hold note hit by this press is
                // not dropped at once below.
                bool down = pressed || KeyInput.Held(keys[i]) || KeyInput.Held(keys[i + 4]);
                Hud.SetHeld(i, down);
                if (down) heldMask |= 1 << i;
                // TryHit runs before the hold check, so a hold started by this press is sustained
                // in the same frame.
                if (pressed && phase != Phase.Ending) TryHit(i);

                // Holding notes: stay on the strumline until the end, or let go too early and lose it.
                NoteData held = holding[i];
                if (held != null)
                {
                    // Example: a hold running from 1000 to 1500. Releasing at 1430 leaves 70 ms,
                    // within the 80 ms grace, so it completes. Releasing at 1400 drops it, costing
                    // 0.04 health and the combo.
                    float end = held.Time + held.Length;
                    if (SongPos >= end || (!down && end - SongPos <= 80f))
                    {
                        held.Holding = false; held.HoldDone = true; holding[i] = null;
                        ShareNote(2, held, i);
                    }
                    else if (!down)
                    {
                        held.Holding = false; held.Dropped = true; holding[i] = null;
                        Health -= 0.04f; Combo = 0;
                        ShowDrop(i);
                        ShareNote(3, held, i);
                    }
                    else
                    {
                        // While the key is held, health rises by 0.15 and score by 250 per second
                        // of frame time.
                        Health += HoldBonusPerSecond * dt;
                        score += 250f * dt;
                        if (v1Poser != null) v1Poser.Hold(i, SongPos, Step);
                        if (bf != null) bf.Hold(i, SongPos, Step);
                    }
                }
            }
        }

        /// <summary>
        /// Picks the note a press in this lane belongs to. The forward scan relies on each lane
        /// being in time order, because it stops at the first note beyond the window.
        /// </summary>
        void TryHit(int lane)
        {
            List<NoteData> list = lanes[lane];
            while (laneStart[lane] < list.Count && (list[laneStart[lane]].Hit || list[laneStart[lane]].Missed)) laneStart[lane]++;

            // The earliest regular note within ±160 ms wins. An avoid note is chosen only when no
            // regular note is reached first, and avoid notes after the chosen note are never
            // looked at.
            NoteData best = null, avoid = null;
            for (int i = laneStart[lane]; i < list.Count; i++)
            {
                NoteData n = list[i];
                if (n.Hit || n.Missed) continue;
                float d = n.Time - SongPos;
                if (d > HitWindow) break;
                // Notes already past the window are left for CheckMisses, and the scan moves on.
                if (d < -HitWindow) continue;

                if (n.Avoid) { if (avoid == null) avoid = n; continue; }   // these punish a hit, not a pass
                best = n;
                break;
            }
            // The timing error is absolute, so early and late presses rate the same.
            if (best != null) { HitNote(best, Mathf.Abs(best.Time - SongPos)); return; }
            if (avoid != null) { HitAvoidNote(avoid); return; }

            // Pressing with nothing nearby: with ghost tapping on, it costs nothing.
            Hud.Press(lane);
            // With ghost tapping off, an empty press costs 0.04 health, resets the combo and plays
            // a miss sound.
            bool countIt = !RapBattlePlugin.GhostTapping.Value;
            if (countIt)
            {
                Health -= 0.04f; Combo = 0;
                PlayMiss();
            }
            // Kind 5 carries the lane in place of a note index. A rating of 1 tells watchers the
            // press counted, so they play the miss sound too.
            ShareNote(5, null, lane, countIt ? (byte)1 : (byte)0);
        }

        /// <summary>
        /// Example: 30 ms off gives rating 0, earning 0.03 health, 350 points and full accuracy,
        /// and the combo grows. 150 ms off gives rating 3, which costs 0.02 health and resets the
        /// combo.
        /// </summary>
        void HitNote(NoteData n, float absDiff)
        {
            int rating = 3;
            for (int i = 0; i < RatingWindows.Length; i++)
            {
                if (absDiff <= RatingWindows[i]) { rating = i; break; }
            }
            Judged[rating]++;
            Health += RatingHealth[rating];
            score += RatingScore[rating];
            accuracySum += RatingAccuracy[rating];
            AccuracyCount++;

            if (rating == 3) Combo = 0;
            else { Combo++; MaxCombo = Mathf.Max(MaxCombo, Combo); }

            ShowHit(n, rating);
            ShareNote(0, n, n.Lane, (byte)rating);
        }

        /// <summary>
        /// Shared by the host and watchers. A note with a length becomes that lane's hold, which
        /// PlayerInput or remote messages then finish or drop.
        /// </summary>
        void ShowHit(NoteData n, int rating)
        {
            n.Hit = true;
            SetVolume(playerVox, 1f);
            if (v1Poser != null) v1Poser.Sing(n.Lane, SongPos, n.Length, Step);
            if (bf != null) bf.Sing(n.Lane, SongPos, n.Length, Step);

            Hud.PlayerHit(n, rating);
            if (n.Length > 0f) { n.Holding = true; holding[n.Lane] = n; }
        }

        /// <summary>
        /// Mutes the player's voice tracks. The instrumental keeps playing.
        /// </summary>
        void ShowDrop(int lane)
        {
            SetVolume(playerVox, 0f);
            PlayMiss();
            if (v1Poser != null) v1Poser.Miss(lane, SongPos, Step);
            if (bf != null) bf.Miss(lane, SongPos, Step);
        }

        /// <summary>
        /// Any kind containing "death", in any case, costs 0.8 health and other kinds cost 0.4. At
        /// full health 1.0, a death note leaves 0.2.
        /// </summary>
        void HitAvoidNote(NoteData n)
        {
            bool deadly = (n.Kind ?? "").ToLowerInvariant().Contains("death");
            Health -= deadly ? 0.8f : 0.4f;
            Combo = 0;
            ShowAvoidHit(n);
            ShareNote(4, n, n.Lane);
        }

        void ShowAvoidHit(NoteData n)
        {
            bool deadly = (n.Kind ?? "").ToLowerInvariant().Contains("death");
            n.Hit = true;
            PlayMiss();
            Hud.Flash(new Color(1f, 0.1f, 0.1f), 0.4f, 0.35f);
            Hud.Message(deadly ? "DEATH NOTE!" : "OUCH!", new Color(1f, 0.25f, 0.25f), 560f, 300f, 40);
            Stage.Shake(0.01f, 0.25f);
            if (v1Poser != null) v1Poser.Hurt(SongPos, Step * 6f);
            if (bf != null) bf.Hurt(SongPos, Step * 6f);
        }

        /// <summary>
        /// Each lane is scanned from laneStart until the first note still inside the window. A
        /// missed note costs 0.08 health, resets the combo, lowers accuracy and takes 10 points.
        /// </summary>
        void CheckMisses()
        {
            // Every unjudged note that has left the hit window counts as missed.
            for (int i = 0; i < 4; i++)
            {
                List<NoteData> list = lanes[i];
                for (int j = laneStart[i]; j < list.Count; j++)
                {
                    NoteData n = list[j];
                    if (n.Time - SongPos > -HitWindow) break;
                    if (n.Hit || n.Missed) continue;
                    n.Missed = true;
                    // The message goes out before the avoid check, so watchers also mark passed
                    // avoid notes as missed.
                    ShareNote(1, n, n.Lane);

                    if (n.Avoid) continue;      // passing one of these is what you wanted
                    Health -= MissPenalty;
                    Misses++;
                    Combo = 0;
                    AccuracyCount++;
                    score -= 10f;
                    ShowMiss(n);
                }
            }
        }

        void ShowMiss(NoteData n)
        {
            SetVolume(playerVox, 0f);
            PlayMiss();
            Hud.Miss();
            if (v1Poser != null) v1Poser.Miss(n.Lane, SongPos, Step);
            if (bf != null) bf.Miss(n.Lane, SongPos, Step);
        }

        /// <summary>
        /// Unity's integer Random.Range excludes its upper bound, so one of the first three miss
        /// sounds is picked.
        /// </summary>
        void PlayMiss()
        {
            AudioClip miss = FnfAssets.MissSounds[UnityEngine.Random.Range(0, 3)];
            if (miss != null) sfx.PlayOneShot(miss, UnityEngine.Random.Range(0.35f, 0.5f));
        }

        /// <summary>
        /// Volume is scaled by the song volume setting, so 0 mutes the given sources and 1 sets
        /// them to the configured level.
        /// </summary>
        static void SetVolume(List<AudioSource> sources, float v)
        {
            float vol = v * RapBattlePlugin.SongVolume.Value;
            foreach (AudioSource a in sources) a.volume = vol;
        }

        // =====================================================================
        // ATTACKS (orbs thrown by the enemy)
        // =====================================================================

        void PlanAttacks()
        {
            // Attacks come from two sources: chart events when chart attacks are enabled, and
            // randomly planned orbs. They are sorted by hit time and then thinned so that separate
            // attacks do not overlap.
            Conductor c = Chart.Conductor;
            List<Attack> planned = new List<Attack>();

            if (RapBattlePlugin.ChartAttacks.Value)
            {
                foreach (EventData e in Chart.Events)
                {
                    if (e.Name == "sawKB")
                    {
                        // The blade count is a word or a number clamped to 1–3. Each blade warns
                        // on its own beat and hits two beats later, or three beats later for three
                        // blades. Example: two blades at beat 40 warn at 40 and 41 and hit at 42
                        // and 43. Blades cannot be parried.
                        string num = SongLibrary.Str(Get(e.Value, "num_sawblades"), "1");
                        int count = num == "Double" ? 2 : num == "Triple" ? 3 : num == "Single" ? 1 : Mathf.Clamp((int)SongLibrary.Num(Get(e.Value, "num_sawblades"), 1), 1, 3);
                        float start = c.BeatAt(e.Time);
                        for (int k = 0; k < count; k++)
                            planned.Add(NewAttack(false, c.MsAtBeat(start + k), c.MsAtBeat(start + 2f + k + (count == 3 ? 1f : 0f))));
                    }
                    else if (e.Name == "MFShatter")
                    {
                        // An orb that allows no dodge is parryable. It warns at the event and hits
                        // the given number of beats later, at least one.
                        bool dodge = SongLibrary.Bool(Get(e.Value, "dodge"), true);
                        float beats = Mathf.Max(1f, SongLibrary.Num(Get(e.Value, "beats"), 2f));
                        planned.Add(NewAttack(!dodge, e.Time, c.MsAtBeat(c.BeatAt(e.Time) + beats)));
                    }
                }
            }

            // Extra orbs between notes, so the punch/dodge keys get used outside of the main strumline.
            // A boss throws more, sometimes in bursts.
            float rate = RapBattlePlugin.AttacksPerMinute.Value * (1f + 1.5f * bossIntensity);
            // Random orbs are planned only when the per-minute rate, scaled by 1 + 1.5 × boss
            // intensity, is above zero.
            if (rate > 0f)
            {
                // Random orbs are considered from beat 16 in four-beat blocks, stopping six beats
                // before the last note or the end of the song.
                float endBeat = c.BeatAt(Mathf.Min(Chart.LastNoteTime, songLength)) - 6f;
                for (float b = 16f; b + 4f < endBeat; b += 4f)
                {
                    // Each block gets an orb with probability rate × span / 60000. Example: 4 per
                    // minute and a 2000 ms block at 120 BPM give 4 × 2000 / 60000 ≈ 0.13.
                    float span = c.MsAtBeat(b + 4f) - c.MsAtBeat(b);
                    if (rng.NextDouble() >= rate * span / 60000f) continue;
                    // The orb hits on the block's third or fourth beat and warns two beats
                    // earlier. Whether it can be parried is a coin flip.
                    float t = b + 2f + rng.Next(2);
                    planned.Add(NewAttack(rng.Next(2) == 0, c.MsAtBeat(t - 2f), c.MsAtBeat(t)));
                    // Some of a boss's come in a rapid burst.
                    if (boss && rng.NextDouble() < 0.4 * bossIntensity)
                    {
                        // A burst adds one or two orbs, each hitting one beat after the last. They
                        // are marked Combo so the spacing filter keeps them, and the next block is
                        // skipped.
                        int extra = 1 + rng.Next(2);
                        for (int i = 1; i <= extra; i++)
                        {
                            Attack burst = NewAttack(rng.Next(2) == 0, c.MsAtBeat(t + i - 2f), c.MsAtBeat(t + i));
                            burst.Combo = true;
                            planned.Add(burst);
                        }
                        b += 4f;
                    }
                }
            }

            // Sorting by hit time makes the list order match the order attacks arrive, which
            // CurrentAttack and UpdateAttacks rely on.
            planned.Sort((a, b) => a.HitAt.CompareTo(b.HitAt));
            // Separate attacks by a little, unless they are part of a burst (which is meant to chase).
            float lastHit = float.MinValue;
            foreach (Attack a in planned)
            {
                if (!a.Combo && a.Warn < lastHit + 150f) continue;
                attacks.Add(a);
                lastHit = a.HitAt;
            }
        }

        /// <summary>
        /// Moves the warning earlier if needed, so every attack is announced at least 200 ms before
        /// it hits.
        /// </summary>
        static Attack NewAttack(bool parry, float warn, float hit)
        {
            return new Attack { Parry = parry, Warn = Mathf.Min(warn, hit - 200f), HitAt = hit };
        }

        /// <summary>
        /// Runs on the host only. It launches due attacks, lets overdue ones hit, and answers at
        /// most one attack per frame from this frame's punch or dodge press.
        /// </summary>
        void UpdateAttacks()
        {
            // A boss gives less time to react.
            float window = RapBattlePlugin.AttackWindowMs.Value * (1f - HoldBonusPerSecond * bossIntensity);
            // Presses are read once here, so a single key press can answer only one attack.
            bool punch = KeyInput.PunchPressed();
            bool dodge = KeyInput.DodgePressed();

            Attack incoming = null;
            bool anyShot = false;
            foreach (Attack a in attacks)
            {
                // Orbs launch when SongPos reaches their warning time, but not once the battle is
                // ending.
                if (a.State == 0 && SongPos >= a.Warn && phase != Phase.Ending) LaunchAttack(a);
                if (a.State == 1)
                {
                    if (incoming == null) incoming = a;
                    // Left unanswered past the window: it hits.
                    if (SongPos > a.HitAt + window) ResolveAttack(a, false, false);
                }
                // Both launched and resolved orbs are moved, so their flight back, onward or their
                // removal plays out.
                if (a.State >= 1) MoveOrb(a);
                // The stage's attack flag stays on while an orb is in flight and for 350 ms after
                // it resolves.
                if (a.State == 1 || (a.State == 2 && SongPos < a.ResolvedAt + 350f)) anyShot = true;
            }

            Stage.AttackShot = anyShot;

            // Nothing is answered without an in-flight attack, without a press, or during the
            // lockout after an early press.
            if (incoming == null || (!punch && !dodge) || Time.unscaledTime < whiffUntil) return;

            // Inside the window, a dodge always succeeds. A punch succeeds only on a parryable orb
            // and then counts as a parry. Punching an orb that cannot be parried fails with
            // parried set, which shows "UNPARRYABLE!" and deals damage. A press before the window
            // locks out presses for 0.3 s.
            float d = SongPos - incoming.HitAt;
            if (Mathf.Abs(d) <= window)
            {
                if (dodge) ResolveAttack(incoming, true, false);
                else ResolveAttack(incoming, incoming.Parry, true);
            }
            else if (d < -window)
            {
                // Too early: lock out further presses for a moment.
                whiffUntil = Time.unscaledTime + 0.3f;
            }
        }

        /// <summary>
        /// The orb starts on the near side of the enemy. The enemy's attack pose lasts until 100 ms
        /// after the hit time, and the stage sprite's scared pose lasts until the hit.
        /// </summary>
        void LaunchAttack(Attack a)
        {
            a.State = 1;
            a.From = Stage.EnemyPoint + Stage.Fwd * (-Stage.EnemyRadius * 0.6f);
            Color color = a.Parry ? new Color(0.35f, 0.85f, 1f) : new Color(1f, 0.75f, 0.1f);
            float orbSize = Mathf.Max(0.5f, Stage.V1Height * 0.18f);
            a.Orb = MakeOrb(color, orbSize);
            a.Orb.transform.position = a.From;
            SpawnFlash(a.Parry, a.From);
            enemyPoser.Attack(SongPos, a.HitAt - SongPos + 100f);
            if (bf != null) bf.Scared(SongPos, a.HitAt - SongPos);
        }

        /// <summary>
        /// The collider is removed at once with DestroyImmediate, because Destroy would leave it in
        /// place until the end of the frame. The orb's light reaches 14 times its size.
        /// </summary>
        GameObject MakeOrb(Color color, float size)
        {
            GameObject o = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            Collider col = o.GetComponent<Collider>();
            if (col != null) DestroyImmediate(col);
            o.name = "Rap Battle Attack";
            o.transform.localScale = Vector3.one * size;
            o.GetComponent<Renderer>().sharedMaterial = MicModel.Unlit(color);    // glows regardless of lighting

            // A light source that travels with the orb.
            GameObject lightObj = new GameObject("Glow");
            lightObj.transform.SetParent(o.transform, false);
            Light l = lightObj.AddComponent<Light>();
            l.type = LightType.Point;
            l.color = color;
            l.range = size * 14f;
            l.intensity = 3f;
            return o;
        }

        /// <summary>
        /// Takes the parryable or unparryable flash from the game's reference manager and does
        /// nothing when none is found. Example: an enemy height of 9 scales the flash by 3, within
        /// the clamp of 1 to 6. The flash is destroyed 0.45 s later.
        /// </summary>
        void SpawnFlash(bool parryable, Vector3 at)
        {
            GameObject prefab = null;
            try
            {
                DefaultReferenceManager refs = MonoSingleton<DefaultReferenceManager>.Instance;
                if (refs != null) prefab = parryable ? refs.parryableFlash : refs.unparryableFlash;
            }
            catch (Exception) { }
            if (prefab == null) return;

            GameObject go = Instantiate(prefab, at, Quaternion.LookRotation(Stage.V1Point - at));
            // The flash scales with the enemy's size.
            go.transform.localScale *= Mathf.Clamp(Stage.EnemyHeight / 3f, 1f, 6f);

            // Route the prefab's audio to the default output so it is heard.
            foreach (AudioSource s in go.GetComponentsInChildren<AudioSource>(true))
            {
                s.outputAudioMixerGroup = null;
                if (!s.isPlaying) s.Play();
            }
            // Keep it playing even while time is stopped.
            foreach (ParticleSystem p in go.GetComponentsInChildren<ParticleSystem>(true))
            {
                ParticleSystem.MainModule m = p.main;
                m.useUnscaledTime = true;
            }
            temporary.Add(new KeyValuePair<GameObject, float>(go, Time.unscaledTime + 0.45f));
        }

        /// <summary>
        /// Before resolution the orb stays at its start for the first 35% of the warn-to-hit time,
        /// then travels to the player. Example: a warning at 1000 and a hit at 2000 give 1350. At
        /// 1675, k = 0.5, which puts the orb halfway. The orb pulses by ±15% in size.
        /// </summary>
        void MoveOrb(Attack a)
        {
            if (a.Orb == null) return;
            Vector3 target = Stage.PointFor(0);                 // heading for the player
            float hitMs = a.Warn + (a.HitAt - a.Warn) * 0.35f;
            float pulse = 1f + 0.15f * Mathf.Sin(Time.unscaledTime * 30f);
            a.Orb.transform.localScale = Vector3.one * Mathf.Max(0.5f, Stage.V1Height * 0.18f) * pulse;

            if (a.State == 1)
            {
                float k = Mathf.Clamp01((SongPos - hitMs) / Mathf.Max(1f, a.HitAt - hitMs));
                float eased = k * k * (3f - 2f * k);
                a.Orb.transform.position = Vector3.LerpUnclamped(a.From, target, eased * 0.15f + k * 0.85f);
                return;
            }

            // After resolution, a parried orb flies back over 250 ms, then hurts the enemy and
            // shakes the stage. A dodged orb flies on past the player at 0.03 units per
            // millisecond for 400 ms. An orb that hit is removed at once.
            float t = SongPos - a.ResolvedAt;
            if (a.Parried)
            {
                float k = Mathf.Clamp01(t / 250f);
                a.Orb.transform.position = Vector3.Lerp(target, Stage.EnemyPoint, k);
                if (k >= 1f)
                {
                    Destroy(a.Orb);
                    a.Orb = null;
                    enemyPoser.Hurt(SongPos, Step * 6f);    // she feels it land
                    Stage.Shake(0.006f, 0.2f);
                }
            }
            else if (a.Success)
            {
                // Flies on past the player.
                Vector3 dir = target - a.From;
                a.Orb.transform.position = target + dir.normalized * t * 0.03f;
                if (t > 400f) { Destroy(a.Orb); a.Orb = null; }
            }
            else
            {
                Destroy(a.Orb);
                a.Orb = null;
            }
        }

        /// <summary>
        /// ShowAttackResult must run first, because it sets a.Parried, which the scoring reads. A
        /// parry heals and gives 500 points and a dodge gives 250. A hit deals the configured
        /// damage × (1 + 0.25 × intensity), so 0.3 becomes 0.375 at intensity 1.
        /// </summary>
        void ResolveAttack(Attack a, bool success, bool parried)
        {
            ShowAttackResult(a, success, parried);
            if (a.Parried) { Health += RapBattlePlugin.ParryHeal.Value; score += 500f; }
            else if (success) score += 250f;
            else { Health -= RapBattlePlugin.AttackDamage.Value * (1f + 0.25f * bossIntensity); Combo = 0; }
            ShareAttack(a);
        }

        /// <summary>
        /// Shared by the host and watchers. Parried is true only for a successful punch, so a
        /// failed punch shows as a hit.
        /// </summary>
        void ShowAttackResult(Attack a, bool success, bool parried)
        {
            a.State = 2;
            a.Success = success;
            a.Parried = success && parried;
            a.ResolvedAt = SongPos;

            if (a.Parried)
            {
                PlayParrySound();
                Hud.Flash(Color.white, 0.25f, 0.45f);
                Hud.Banner("PARRY", new Color(0.4f, 0.9f, 1f), 0.8f);
                if (v1Poser != null) v1Poser.Attack(SongPos, Step * 6f);    // strikes the parry pose
                if (bf != null) bf.Attack(SongPos, Step * 6f);
            }
            else if (success)
            {
                Stage.Dodge();
                Hud.Banner("DODGED", new Color(1f, 0.85f, 0.3f), 0.7f);
                if (v1Poser != null) v1Poser.Special(SongPos, Step * 4f);
                if (bf != null) bf.Dodge(SongPos, Step * 4f);
            }
            else
            {
                if (bf != null) bf.Hurt(SongPos, Step * 6f);
                PlayMiss();
                Hud.Flash(new Color(1f, 0.05f, 0.05f), 0.5f, 0.45f);
                Hud.Banner(parried ? "UNPARRYABLE!" : "HIT!", new Color(1f, 0.25f, 0.25f), 0.8f);
                Stage.Shake(0.02f, 0.35f);
                if (v1Poser != null) v1Poser.Hurt(SongPos, Step * 6f);    // recoils from the hit
            }
        }

        /// <summary>
        /// Uses the current punch's special hit sound when there is one, and otherwise the fourth
        /// countdown sound at 0.6 volume.
        /// </summary>
        void PlayParrySound()
        {
            try
            {
                FistControl fc = MonoSingleton<FistControl>.Instance;
                Punch p = fc != null ? fc.currentPunch : null;
                if (p != null && p.specialHit != null && p.specialHit.clip != null)
                {
                    sfx.PlayOneShot(p.specialHit.clip, 1f);
                    return;
                }
            }
            catch (Exception) { }
            if (FnfAssets.CountdownSounds[3] != null) sfx.PlayOneShot(FnfAssets.CountdownSounds[3], 0.6f);
        }

        /// <summary>
        /// Returns null for any value that is not a JSON object, so lookups fall back to their
        /// defaults.
        /// </summary>
        static JToken Get(JToken v, string key)
        {
            JObject o = v as JObject;
            return o != null ? o[key] : null;
        }

        // =====================================================================

        void Win()
        {
            // The phase check keeps Win from running twice. Win sets outcome 1 and allows 2.4 s
            // before End. Voices stop, the instrumental plays on, and orbs still in flight are
            // removed.
            if (phase == Phase.Ending) return;
            phase = Phase.Ending;
            outcome = 1;
            endTimer = 2.4f;
            Hud.Result(true);
            Hud.Flash(Color.white, 0.6f, 0.5f);
            foreach (AudioSource s in playerVox) s.Stop();
            foreach (AudioSource s in oppVox) s.Stop();
            if (v1Poser != null) v1Poser.Special(SongPos, 3000f);
            if (bf != null) bf.Hey(SongPos, 3000f);
            foreach (Poser c in crowd) c.Hey(SongPos, 2500f);
            enemyPoser.Hurt(SongPos, 600f);
            foreach (Attack a in attacks)
            {
                if (a.State < 2 && a.Orb != null) { Destroy(a.Orb); a.Orb = null; }
            }
            RapBattlePlugin.Log.LogInfo((remote != null ? remote.Who + " won their rap battle" : "Rap battle won") +
                                        ": score " + Score + ", " + Misses + " misses, accuracy " +
                                        (Accuracy * 100f).ToString("0.0") + "%, max combo " + MaxCombo);
            ShareEnd(1);
        }

        /// <summary>
        /// The phase check keeps Lose from running twice. Lose stops every source except the
        /// effects source, so the loss sound plays, fades the HUD over 600 ms, sets outcome 2 and
        /// allows 2.6 s before End.
        /// </summary>
        void Lose()
        {
            if (phase == Phase.Ending) return;
            phase = Phase.Ending;
            outcome = 2;
            endTimer = 2.6f;
            foreach (AudioSource s in gameObject.GetComponents<AudioSource>()) if (s != sfx) s.Stop();
            if (FnfAssets.LossSound != null) sfx.PlayOneShot(FnfAssets.LossSound, 0.9f);
            Hud.Result(false);
            Hud.Flash(new Color(0.6f, 0f, 0f), 1f, 0.6f);
            Hud.HudAlpha.To(0f, SongPos, 600f, Ease.Linear);
            if (v1Poser != null) v1Poser.Hurt(SongPos, 3000f);
            if (bf != null) bf.Die();
            enemyPoser.Special(SongPos, 3000f);
            foreach (Attack a in attacks)
            {
                if (a.Orb != null) { Destroy(a.Orb); a.Orb = null; }
            }
            RapBattlePlugin.Log.LogInfo((remote != null ? remote.Who + " lost their rap battle" : "Rap battle lost") +
                                        " at " + (SongPos / 1000f).ToString("0.0") + "s.");
            ShareEnd(2);
        }

        /// <summary>
        /// Logs the reason and ends with result 0, which applies neither a win nor a loss.
        /// </summary>
        internal void Abort(string reason)
        {
            if (phase == Phase.Done) return;
            RapBattlePlugin.Log.LogInfo((remote != null ? "Stopped watching: " : "Rap battle ended early: ") + reason);
            End(0);
        }

        /// <summary>
        /// The phase becomes Done first, so calls to End, Abort or Update that come later do
        /// nothing. The enemy and player are saved before RestoreWorld, the world is restored
        /// before any result is applied, and destroying this object then finds restored already set
        /// in OnDestroy.
        /// </summary>
        void End(int result)
        {
            if (phase == Phase.Done) return;
            phase = Phase.Done;
            ShareEnd(result);

            EnemyIdentifier target = eid;
            NewMovement player = nm;

            // Restore the world before applying the result.
            RestoreWorld();

            if (remote != null)
            {
                // We were only watching. Nothing is ours to win or lose.
                try { FinishWatching(result); }
                catch (Exception e) { RapBattlePlugin.Log.LogError("Could not finish watching: " + e); }
                Destroy(gameObject);
                return;
            }

            // Only a local battle reports to the mic controller. Watchers returned above.
            MicController.OnBattleOver(result == 1);

            try
            {
                if (result == 1) ApplyWin(target, player);
                else if (result == 2) ApplyLoss(player);
            }
            catch (Exception e) { RapBattlePlugin.Log.LogError("Could not apply the battle result: " + e); }

            Destroy(gameObject);
        }

        /// <summary>
        /// Heals the player and adds style points: 300 + accuracy × 700, so 0.9 gives 930, plus 500
        /// with no misses. An ArgumentException while registering a style item is ignored, and the
        /// points are still added.
        /// </summary>
        void ApplyWin(EnemyIdentifier target, NewMovement player)
        {
            MicController.Hud("<color=#ffd84d>RAP BATTLE WON</color>   " + (Accuracy * 100f).ToString("0.0") + "%" +
                              (Misses == 0 ? "  FULL COMBO" : "") + (RapBattlePlugin.MicsPerLevel.Value > 0 ? "\nMIC DROP!" : ""));

            if (player != null && !player.dead) player.GetHealth(100, false, false, true);

            try
            {
                StyleHUD sh = MonoSingleton<StyleHUD>.Instance;
                if (sh != null)
                {
                    try { sh.RegisterStyleItem("funkinisfuel.win", "<color=#ff5ec4>RAP BATTLE</color>"); }
                    catch (ArgumentException) { }
                    try { sh.RegisterStyleItem("funkinisfuel.fc", "<color=#ffd84d>FULL COMBO</color>"); }
                    catch (ArgumentException) { }
                    sh.AddPoints(300 + Mathf.RoundToInt(Accuracy * 700f), "funkinisfuel.win", null, target, -1, "", "");
                    if (Misses == 0) sh.AddPoints(500, "funkinisfuel.fc", null, target, -1, "", "");
                }
            }
            catch (Exception e) { RapBattlePlugin.Log.LogWarning("Style points failed: " + e.Message); }

            // Non-bosses are killed outright. A boss takes the given share of its current health
            // while the setting is below 100, so 25% of 8000 is 2000. At 100 or more a boss is
            // killed too.
            if (target == null || target.dead) return;
            float bossDmg = RapBattlePlugin.BossWinDamagePercent.Value;
            if (target.isBoss && bossDmg < 100f)
            {
                // Bosses take a share of their health instead of dying outright; 0% leaves them untouched.
                if (bossDmg > 0f) target.SimpleDamage(target.health * bossDmg / 100f);
            }
            else target.InstaKill();
        }

        /// <summary>
        /// Hurts the player by the configured amount only when that amount is above zero and the
        /// player is alive.
        /// </summary>
        void ApplyLoss(NewMovement player)
        {
            MicController.Hud("<color=#ff4d4d>YOU LOST THE RAP BATTLE</color>");
            int dmg = RapBattlePlugin.LoseDamage.Value;
            if (player != null && !player.dead && dmg > 0)
                player.GetHurt(dmg, true, 1f, false, false, 0.35f, true);
        }

        void RestoreWorld()
        {
            if (restored) return;
            restored = true;
            if (Active == this) Active = null;
            StopAllCoroutines();
            foreach (AudioSource s in gameObject.GetComponents<AudioSource>()) if (s != null) s.Stop();
            foreach (Attack a in attacks) if (a.Orb != null) Destroy(a.Orb);
            foreach (KeyValuePair<GameObject, float> kv in temporary) if (kv.Key != null) Destroy(kv.Key);
            temporary.Clear();
            try { if (enemyPoser != null) enemyPoser.Restore(); } catch (Exception) { }
            foreach (Poser c in crowd) { try { c.Restore(); } catch (Exception) { } }
            crowd.Clear();
            try { if (Stage != null) Stage.Destroy(); } catch (Exception) { }
            try { RemoteCleanup(); } catch (Exception) { }
            if (freeze != null) freeze.Restore();
            foreach (AudioClip c in clips) if (c != null) Destroy(c);
            clips.Clear();
        }

        /// <summary>
        /// Reaching here unrestored means the object was destroyed by something other than End. A
        /// loaded scene gets the full restore. During an unload, only the freeze's unload path and
        /// clip cleanup run. Either way the time scale is reset to 1.
        /// </summary>
        void OnDestroy()
        {
            if (!restored)
            {
                // Destroyed from outside (level restart, return to menu, scene unload).
                try { ShareEnd(0); } catch (Exception) { }
                if (gameObject.scene.isLoaded) RestoreWorld();
                else
                {
                    restored = true;
                    if (freeze != null) freeze.RestoreForUnload();
                    foreach (AudioClip c in clips) if (c != null) Destroy(c);
                }
                Time.timeScale = 1f;
            }
            if (Active == this) Active = null;
        }

        /// <summary>Called from CameraController.Update's postfix, after the game's own aiming.</summary>
        internal void ApplyCamera(CameraController controller)
        {
            // Places the battle camera only while the stage and freeze exist and the world is not
            // yet restored.
            if (restored || Stage == null || freeze == null) return;
            freeze.SetCamera(Stage.CamPos, Stage.CamRot, Stage.CamFov);
        }

        /// <summary>
        /// Draws only on Repaint events and not while the freeze reports a pause. After an error,
        /// GUI.matrix is reset so that a transform left over from a partial draw does not affect
        /// other GUI code.
        /// </summary>
        void OnGUI()
        {
            if (restored || Hud == null) return;
            if (Event.current.type != EventType.Repaint) return;
            if (IsPausedSafe()) return;
            try { Hud.Draw(); }
            catch (Exception e)
            {
                if (!hudErrorLogged) RapBattlePlugin.Log.LogError("HUD error: " + e);
                hudErrorLogged = true;
                GUI.matrix = Matrix4x4.identity;
            }
        }

        static bool IsPausedSafe() { return WorldFreeze.Paused; }

        // =====================================================================
        // MULTIPLAYER - sharing a battle, and watching someone else's
        // =====================================================================
        // The battle runs for real on the host; other players rebuild it from the start and song
        // messages, then follow it through periodic sync messages plus note, attack and end messages.

        internal bool IsRemote { get { return remote != null; } }
        /// <summary>Has the other player paused the battle being watched?</summary>
        internal bool RemotePaused { get { return remote != null && remote.Paused && phase != Phase.Loading; } }

        // --- host side ---

        static byte[] Packet(MemoryStream ms, BinaryWriter w) { w.Flush(); return ms.ToArray(); }

        /// <summary>
        /// A random id between 1 and int.MaxValue − 1 tags every message from this battle. A start
        /// message over 900 000 bytes is rebuilt without poses. Any failure switches sharing off
        /// for the rest of the battle.
        /// </summary>
        void ShareStart()
        {
            netId = UnityEngine.Random.Range(1, int.MaxValue);
            sharing = RapBattlePlugin.Multiplayer.Value;
            if (!sharing) return;
            try
            {
                startPacket = BuildStart(true);
                if (startPacket.Length > 900000) startPacket = BuildStart(false);   // poses are optional; the start isn't
                Net.Broadcast(startPacket, true);
            }
            catch (Exception e) { sharing = false; RapBattlePlugin.Log.LogWarning("Multiplayer: couldn't share this rap battle: " + e.Message); }
        }

        /// <summary>
        /// The write order here is the message format. Empty pose strings mean no poses, which
        /// RemotePoses turns into null.
        /// </summary>
        byte[] BuildStart(bool poses)
        {
            MemoryStream ms; BinaryWriter w = Net.Begin(Net.Msg.Start, out ms);
            w.Write(netId);
            w.Write(Net.Scene);
            w.Write((int)eid.enemyType);
            w.Write(EnemyName);
            w.Write(Poser.KeyFor(eid));
            w.Write(boss); w.Write(bossIntensity);
            NetIO.Write(w, eid.transform.position);
            NetIO.Write(w, eid.transform.rotation);
            NetIO.Write(w, nm.transform.position);
            Stage.Layout().Write(w);
            w.Write(poses && v1Poser != null ? v1Poser.Custom.ToJson(false) : "");
            w.Write(poses ? enemyPoser.Custom.ToJson(false) : "");
            return Packet(ms, w);
        }

        /// <summary>
        /// noteIndex is filled before the song is sent, so every note message after this can name
        /// its note.
        /// </summary>
        void ShareSong()
        {
            if (!sharing) return;
            try
            {
                noteIndex = new Dictionary<NoteData, int>();
                for (int i = 0; i < Chart.Notes.Count; i++) noteIndex[Chart.Notes[i]] = i;
                songPacket = BuildSong();
                Net.Broadcast(songPacket, true);
            }
            catch (Exception e) { sharing = false; RapBattlePlugin.Log.LogWarning("Multiplayer: couldn't share the song: " + e.Message); }
        }

        /// <summary>
        /// The note flags byte uses bit 0 for player and bit 1 for avoid, so a player's avoid note
        /// writes 3. The attack byte uses bit 0 for parry and bit 1 for burst. Events and attacks
        /// are sent as already built, so watchers never regenerate them.
        /// </summary>
        byte[] BuildSong()
        {
            MemoryStream ms; BinaryWriter w = Net.Begin(Net.Msg.Song, out ms);
            w.Write(netId);
            SongEntry s = Chart.Song;
            w.Write(s.Key); w.Write(s.Id ?? ""); w.Write(s.Variation ?? ""); w.Write(s.Source ?? "");
            w.Write(s.SongName ?? ""); w.Write(s.Artist ?? "");
            w.Write(Chart.Difficulty ?? "");
            w.Write(Chart.ScrollSpeed);
            w.Write(scrollBase);
            w.Write(songLength);
            w.Write(Chart.LastNoteTime);
            w.Write(Chart.PlayerNoteCount);
            NetIO.Write(w, s.BpmTimes);
            NetIO.Write(w, s.Bpms);
            w.Write(Chart.Notes.Count);
            foreach (NoteData n in Chart.Notes)
            {
                w.Write(n.Time); w.Write(n.Length); w.Write((byte)n.Lane);
                w.Write((byte)((n.Player ? 1 : 0) | (n.Avoid ? 2 : 0)));
                w.Write(n.Kind ?? "");
            }
            w.Write(events.Count);
            foreach (EventData e in events) { w.Write(e.Time); w.Write(e.Name ?? ""); w.Write(NetIO.Json(e.Value)); }
            w.Write(attacks.Count);
            foreach (Attack a in attacks) { w.Write(a.Warn); w.Write(a.HitAt); w.Write((byte)((a.Parry ? 1 : 0) | (a.Combo ? 2 : 0))); }
            return Packet(ms, w);
        }

        /// <summary>A player joining mid-battle gets the start and song messages they missed.</summary>
        internal void SendStateTo(ulong to)
        {
            // Catch-up goes only from a sharing host that has a start message and is not ending.
            // The song message follows once it exists.
            if (!sharing || remote != null || startPacket == null || phase == Phase.Ending || phase == Phase.Done) return;
            try
            {
                Net.Send(to, startPacket, true);
                if (songPacket != null) Net.Send(to, songPacket, true);
            }
            catch (Exception e) { RapBattlePlugin.Verbose("Multiplayer: catch-up failed: " + e.Message); }
        }

        /// <summary>
        /// At most one sync message per 0.1 s. It passes false where every other message passes
        /// true, and it still runs while paused, so the paused flag reaches watchers.
        /// </summary>
        void ShareTick(bool paused)
        {
            if (!sharing || Time.unscaledTime < nextSync) return;
            nextSync = Time.unscaledTime + 0.1f;
            Net.Broadcast(BuildSync(paused), false);
        }

        /// <summary>
        /// syncSeq rises by one with each sync message. Health, score and the judgement counts are
        /// sent raw, and watchers copy them.
        /// </summary>
        byte[] BuildSync(bool paused)
        {
            MemoryStream ms; BinaryWriter w = Net.Begin(Net.Msg.Sync, out ms);
            w.Write(netId);
            w.Write(++syncSeq);
            w.Write((byte)phase);
            w.Write(SongPos);                                // in the host's timeline
            w.Write(paused);
            w.Write(Health); w.Write(score);
            w.Write(Combo); w.Write(MaxCombo); w.Write(Misses);
            for (int i = 0; i < 4; i++) w.Write(Judged[i]);
            w.Write(accuracySum); w.Write(AccuracyCount);
            w.Write((byte)heldMask);
            return Packet(ms, w);
        }

        /// <summary>
        /// Kinds are 0 hit, 1 missed, 2 hold finished, 3 hold dropped, 4 avoid note hit and 5 empty
        /// press. For a note, the index is its position in Chart.Notes, and a note not found there
        /// sends nothing. For kind 5 it is the lane. The combo is sent as it stands after the
        /// change.
        /// </summary>
        void ShareNote(byte kind, NoteData n, int lane, byte rating = 0)
        {
            if (!sharing) return;
            int idx = lane;
            if (n != null && (noteIndex == null || !noteIndex.TryGetValue(n, out idx))) return;
            try
            {
                MemoryStream ms; BinaryWriter w = Net.Begin(Net.Msg.Note, out ms);
                w.Write(netId); w.Write(kind); w.Write(idx); w.Write(rating); w.Write(Combo);
                Net.Broadcast(Packet(ms, w), true);
            }
            catch (Exception e) { RapBattlePlugin.Verbose("Multiplayer: " + e.Message); }
        }

        /// <summary>
        /// The attack is named by its index in attacks. The flags byte uses bit 0 for success and
        /// bit 1 for parried.
        /// </summary>
        void ShareAttack(Attack a)
        {
            if (!sharing) return;
            int idx = attacks.IndexOf(a);
            if (idx < 0) return;
            try
            {
                MemoryStream ms; BinaryWriter w = Net.Begin(Net.Msg.Attack, out ms);
                w.Write(netId); w.Write(idx);
                w.Write((byte)((a.Success ? 1 : 0) | (a.Parried ? 2 : 0)));
                Net.Broadcast(Packet(ms, w), true);
            }
            catch (Exception e) { RapBattlePlugin.Verbose("Multiplayer: " + e.Message); }
        }

        /// <summary>
        /// Sends a final sync and then the result byte: 1 win, 2 loss, 0 neither. endShared stops
        /// repeats from End and OnDestroy.
        /// </summary>
        void ShareEnd(int result)
        {
            if (!sharing || endShared) return;
            endShared = true;
            try
            {
                Net.Broadcast(BuildSync(false), true);       // the final state, sent reliably
                MemoryStream ms; BinaryWriter w = Net.Begin(Net.Msg.End, out ms);
                w.Write(netId); w.Write((byte)result);
                Net.Broadcast(Packet(ms, w), true);
            }
            catch (Exception e) { RapBattlePlugin.Verbose("Multiplayer: " + e.Message); }
        }

        // --- guest side ---

        /// <summary>Shows someone else's rap battle: their enemy, their song, their notes.</summary>
        internal static void Watch(RemoteBattle rb, NewMovement player)
        {
            // Same single-battle rule as Begin. Only the player is checked here, because a watched
            // battle may have no local enemy.
            if (Active != null || rb == null || player == null || player.dead) return;
            GameObject go = new GameObject("Rap Battle (watching)");
            RapBattle b = go.AddComponent<RapBattle>();
            Active = b;
            try { b.SetupRemote(rb, player); }
            catch (Exception e) { RapBattlePlugin.Log.LogError("Couldn't show " + rb.Who + "'s rap battle: " + e); b.Abort("setup failed"); }
        }

        void SetupRemote(RemoteBattle rb, NewMovement player)
        {
            remote = rb;
            nm = player;
            cc = MonoSingleton<CameraController>.Instance;
            EnemyName = rb.EnemyName;
            // Example: a 25-character name keeps its first 18 characters as the HUD label.
            string who = rb.Who.ToUpperInvariant();
            PlayerLabel = who.Length > 18 ? who.Substring(0, 18) : who;
            RapBattlePlugin.Log.LogInfo("Watching " + rb.Who + "'s rap battle vs " + EnemyName + ".");

            freeze = new WorldFreeze(gameObject, StateKey, false);
            // Hide the other player's own figure where they stood when the battle began.
            HidePuppet(rb.PlayerPos);

            // Use the matching enemy in this level if it is close to where theirs was;
            // otherwise spawn a stand-in.
            eid = FindRealEnemy(rb);
            // A matching enemy counts as usable only within 3 units of where the host's enemy
            // stood. FindRealEnemy searches as far as 15 units.
            PoseSet ePoses = RemotePoses(rb.EnemyKey, rb.EnemyPoses);
            bool usable = eid != null && (eid.transform.position - rb.EnemyPos).sqrMagnitude < 3f * 3f;

            if (!usable && rb.EnemyType >= 0)
            {
                try { dummy = EnemyDummy.Create((EnemyType)rb.EnemyType, rb.EnemyPos, rb.EnemyRot * Vector3.forward); }
                catch (Exception e) { RapBattlePlugin.Verbose("No stand-in for " + EnemyName + ": " + e.Message); }
            }

            if (dummy != null)
            {
                FitDummy(dummy, rb.Layout);
                // The real enemy stays where it is, just hidden while the stand-in performs.
                if (eid != null) HideRenderers(eid.gameObject);
                enemyPoser = new Poser(EnemyName, dummy.Animator != null ? dummy.Animator.transform : dummy.Model,
                                       dummy.Animator, dummy.Root.transform, rb.EnemyKey, false, ePoses, null);
            }
            else if (eid != null)
            {
                Animator a = Poser.BestAnimator(eid.gameObject);
                enemyPoser = new Poser(EnemyName, a != null ? a.transform : eid.transform, a,
                                       eid.transform, rb.EnemyKey, false, ePoses, null);
            }
            else
            {
                standIn = new GameObject("FUNKIN' IS FUEL stand-in");
                standIn.transform.position = rb.Layout.EnemyPoint;
                enemyPoser = new Poser(EnemyName, standIn.transform, null, standIn.transform, rb.EnemyKey, false, ePoses, null);
            }

            // The stage is built from the host's layout rather than the local enemy, so both
            // players see the same arrangement.
            Stage = new BattleStage(rb.Layout, freeze.Cam);
            boss = rb.Boss;
            bossIntensity = rb.BossIntensity;
            SetupCast(RemotePoses("V1", rb.V1Poses));
            StartCoroutine(RemoteLoadRoutine());
        }

        /// <summary>
        /// An empty string means no poses. Unreadable poses are logged and treated as none.
        /// </summary>
        static PoseSet RemotePoses(string key, string json)
        {
            if (string.IsNullOrEmpty(json)) return null;
            try { return PoseSet.FromJson(key, json); }
            catch (Exception e) { RapBattlePlugin.Log.LogWarning("Multiplayer: couldn't read the other player's " + key + " poses: " + e.Message); return null; }
        }

        /// <summary>
        /// Returns the nearest live enemy of the host's type within 15 units of the host's enemy
        /// position, or null.
        /// </summary>
        static EnemyIdentifier FindRealEnemy(RemoteBattle rb)
        {
            EnemyIdentifier best = null;
            float bestD = 15f * 15f;
            foreach (EnemyIdentifier e in UnityEngine.Object.FindObjectsOfType<EnemyIdentifier>())
            {
                if (e == null || e.dead || (int)e.enemyType != rb.EnemyType) continue;
                float d = (e.transform.position - rb.EnemyPos).sqrMagnitude;
                if (d < bestD) { bestD = d; best = e; }
            }
            return best;
        }

        /// <summary>
        /// Size a stand-in from the other player's stage layout and stand it where their enemy stood.
        /// </summary>
        static void FitDummy(EnemyDummy d, StageLayout l)
        {
            float scale = Mathf.Clamp(l.EnemyHeight / Mathf.Max(0.1f, d.Height), 0.2f, 8f);
            if (Mathf.Abs(scale - 1f) > 0.05f) d.Root.transform.localScale = Vector3.one * scale;
            Bounds b;
            if (EnemyDummy.Measure(d.Root, out b))
                d.Root.transform.position += l.EnemyPoint - b.center;
        }

        /// <summary>
        /// Only renderers that were enabled are recorded, so cleanup switches back on exactly those
        /// it switched off.
        /// </summary>
        void HideRenderers(GameObject go)
        {
            foreach (Renderer r in go.GetComponentsInChildren<Renderer>(false))
            {
                if (r == null || !r.enabled) continue;
                r.enabled = false;
                hiddenRenderers.Add(r);
            }
        }

        /// <summary>
        /// Hides skinned meshes standing close to a point - other than enemies, the local player,
        /// the camera and the battle's own objects.
        /// </summary>
        void HidePuppet(Vector3 at)
        {
            // Hides enabled skinned meshes whose centre lies within 3 units horizontally and 4
            // vertically of the point. Roots named with "FUNKIN" or "Rap Battle" match this
            // battle's own objects and are kept.
            foreach (SkinnedMeshRenderer s in FindObjectsOfType<SkinnedMeshRenderer>())
            {
                if (s == null || !s.enabled) continue;
                Vector3 d = s.bounds.center - at;
                if (d.x * d.x + d.z * d.z > 3f * 3f || Mathf.Abs(d.y) > 4f) continue;
                if (s.GetComponentInParent<EnemyIdentifier>() != null) continue;
                if (nm != null && s.transform.IsChildOf(nm.transform)) continue;
                if (cc != null && s.transform.IsChildOf(cc.transform)) continue;
                string n = s.transform.root.name;
                if (n.Contains("FUNKIN") || n.Contains("Rap Battle")) continue;
                s.enabled = false;
                hiddenRenderers.Add(s);
            }
        }

        /// <summary>A spawned stand-in for the other player's enemy.</summary>
        EnemyDummy dummy;
        GameObject standIn;

        /// <summary>Put their enemy back the way they found it.</summary>
        void RemoteCleanup()
        {
            foreach (Renderer r in hiddenRenderers) if (r != null) r.enabled = true;
            hiddenRenderers.Clear();
            if (dummy != null) { dummy.Destroy(); }
            dummy = null;
            if (standIn != null) Destroy(standIn);
            standIn = null;
        }

        /// <summary>
        /// Waits with no time limit for the host's song message. RemoteTick can still abort
        /// meanwhile, after 10 s of silence. The local song scan gets at most 20 s.
        /// </summary>
        IEnumerator RemoteLoadRoutine()
        {
            Status = "Waiting for " + remote.Who + "'s song...";

            // Wait for the song message, then give the local song scan a little time to finish.
            while (!remote.HasSong) yield return null;

            // Sounds are loaded only when the library found songs. Without them the countdown
            // plays silently.
            float start = Time.unscaledTime;
            while (!SongLibrary.Ready && Time.unscaledTime - start < 20f) yield return null;
            if (SongLibrary.Count > 0)
            {
                FnfAssets.EnsureTextures();
                yield return FnfAssets.EnsureSounds();      // a countdown that lands late is worse than one that doesn't
            }
            // A missing local song means no clips are loaded, and the battle plays without music.
            SongEntry sharedSong = FindLocalSong(remote);

            AudioClip instClip = null;
            List<AudioClip> pv = new List<AudioClip>(), ov = new List<AudioClip>();
            if (sharedSong != null)
            {
                Status = "Loading \"" + remote.SongName + "\"...";
                yield return FnfAssets.LoadClip(sharedSong.InstPath, true, c => { instClip = c; clips.Add(c); });
                if (instClip != null)
                {
                    foreach (string p in sharedSong.PlayerVoices) yield return FnfAssets.LoadClip(p, true, c => { if (c != null) { pv.Add(c); clips.Add(c); } });
                    foreach (string p in sharedSong.OpponentVoices) yield return FnfAssets.LoadClip(p, true, c => { if (c != null) { ov.Add(c); clips.Add(c); } });
                }
            }

            if (instClip == null)
                RapBattlePlugin.Log.LogInfo("Multiplayer: \"" + remote.SongName + "\" (" + remote.Source + ") isn't in your FNF songs, so " +
                                            remote.Who + "'s battle plays without music.");

            // If the battle ended during loading, the phase has left Loading. Anything loaded is
            // destroyed and the chart is never set.
            if (phase != Phase.Loading)
            {
                // It ended while we were still loading.
                if (instClip != null) Destroy(instClip);
                foreach (AudioClip c in pv) Destroy(c);
                foreach (AudioClip c in ov) Destroy(c);
                yield break;
            }

            // After starting, the watcher seeks to the host's position when the host is past
            // Loading. Queued note and attack reports are then applied quietly, with no sounds or
            // effects.
            Chart = RemoteChart(sharedSong);
            StartSong(instClip, pv, ov);

            // Catch up with a battle that is already under way.
            if (remote.Synced && remote.Phase >= 1) Seek(remote.SongPos);
            while (remote.NoteEvents.Count > 0) ApplyRemoteNote(remote.NoteEvents.Dequeue(), true);
            while (remote.AttackEvents.Count > 0) ApplyRemoteAttack(remote.AttackEvents.Dequeue(), true);
        }

        /// <summary>
        /// An exact key match wins. Otherwise the first song with the same id and variation is
        /// used, with a null variation counting as empty.
        /// </summary>
        static SongEntry FindLocalSong(RemoteBattle rb)
        {
            if (!SongLibrary.Ready) return null;
            SongEntry byId = null;
            foreach (SongEntry s in SongLibrary.All())
            {
                if (s.Key == rb.SongKey) return s;
                if (byId == null && s.Id == rb.SongId && (s.Variation ?? "") == rb.Variation) byId = s;
            }
            return byId;
        }

        /// <summary>
        /// Builds a chart from the host's data alone, using the local song entry only for its audio
        /// paths. When that is missing, a bare entry made from the host's details is used.
        /// </summary>
        ChartData RemoteChart(SongEntry local)
        {
            ChartData c = new ChartData();
            c.Song = local ?? new SongEntry { Id = remote.SongId, Variation = remote.Variation, Source = remote.Source, SongName = remote.SongName, Artist = remote.Artist };
            c.Difficulty = remote.Difficulty;
            c.ScrollSpeed = remote.ChartScroll;
            c.Notes = remote.Notes;
            c.Events = remote.Events;
            c.Conductor = new Conductor(remote.BpmTimes, remote.Bpms);
            c.LastNoteTime = remote.LastNoteTime;
            c.PlayerNoteCount = remote.PlayerNoteCount;
            foreach (EventData e in remote.Events) c.EventNames.Add(e.Name);
            return c;
        }

        /// <summary>
        /// Going forward, skipped enemy notes and unjudged player notes are marked hit, lasting
        /// events are replayed, and planned attacks already 300 ms past their hit are resolved.
        /// Going back un-judges nothing.
        /// </summary>
        void Seek(float pos)
        {
            if (Chart == null || float.IsNaN(pos)) return;
            float was = SongPos;
            SongPos = pos;
            lastRaw = float.NaN;

            if (pos > was)
            {
                // Notes skipped over count as passed; lasting chart events are replayed up to the new position.
                while (enemyIndex < enemyNotes.Count && enemyNotes[enemyIndex].Time < pos - 30f) enemyNotes[enemyIndex++].Hit = true;
                // Notes earlier than pos − HitWindow are marked hit with the hold done, so they
                // show neither as pending nor as held.
                for (int i = 0; i < 4; i++)
                    foreach (NoteData n in lanes[i])
                    {
                        if (n.Time >= pos - HitWindow) break;
                        if (n.Hit || n.Missed) continue;
                        n.Hit = true; n.HoldDone = true;
                    }
                while (eventIndex < events.Count && events[eventIndex].Time <= pos)
                {
                    EventData e = events[eventIndex++];
                    if (!LastingEvents.Contains(e.Name)) continue;
                    // SongPos is set to each event's time while it runs, so tweens it starts begin
                    // at that point. SongPos is restored to pos afterwards.
                    SongPos = e.Time;
                    try { EventRunner.Run(this, e); } catch (Exception) { }
                }
                SongPos = pos;
                // Attacks skipped this way are resolved without an orb and count neither as a hit
                // nor as a dodge.
                foreach (Attack a in attacks)
                    if (a.State == 0 && a.HitAt < pos - 300f) { a.State = 2; a.ResolvedAt = a.HitAt; }
            }

            if (pos < 0f)
            {
                // Example: pos −1200 with a 500 ms crochet gives floor(−2.4) − 1 = −4, so the next
                // CountdownCues call plays beat −3's cue straight away.
                countdownStep = Mathf.Max(-5, Mathf.FloorToInt(pos / Chart.Conductor.CrochetAt(0f)) - 1);
                if (audioStarted)
                {
                    // Back in the countdown - stop anything already playing, and let StartAudio run
                    // again at the real moment.
                    audioStarted = false;
                    foreach (AudioSource s in SongSources()) s.Stop();
                }
                if (phase == Phase.Playing) phase = Phase.Countdown;
                return;
            }

            // At or after zero the countdown is over. The audio is started if needed and moved to
            // the new position.
            countdownStep = 0;
            if (!audioStarted) StartAudio();
            SeekAudio(pos);
        }

        /// <summary>
        /// The instrumental first, then the player's and the opponent's voices, skipping a missing
        /// instrumental.
        /// </summary>
        IEnumerable<AudioSource> SongSources()
        {
            if (inst != null) yield return inst;
            foreach (AudioSource s in playerVox) yield return s;
            foreach (AudioSource s in oppVox) yield return s;
        }

        /// <summary>
        /// The audio offset is subtracted here because AdvanceSong adds it. Example: with a 20 ms
        /// offset, position 5000 plays from 4.98 s. Sources within 50 ms of their end are stopped.
        /// </summary>
        void SeekAudio(float ms)
        {
            float secs = (ms - RapBattlePlugin.AudioOffsetMs.Value) / 1000f;
            foreach (AudioSource s in SongSources())
            {
                if (s == null || s.clip == null) continue;
                if (secs >= s.clip.length - 0.05f) { s.Stop(); continue; }
                if (!s.isPlaying) s.Play();
                s.time = Mathf.Max(0f, secs);
            }
        }

        /// <summary>
        /// One frame while following someone else's battle: end it when they do, and stay in step with them.
        /// </summary>
        bool RemoteTick()
        {
            // Leaves when the host is gone, when the host reports the battle ended with result 0,
            // or after 10 s without any message.
            if (remote.Gone) { Abort(remote.Who + " left"); return false; }
            if (remote.Result == 0) { Abort(remote.Who + "'s battle was called off"); return false; }
            if (Time.unscaledTime - remote.LastHeard > 10f) { Abort("lost touch with " + remote.Who); return false; }

            // A reported win or loss runs the local Win or Lose once. The phase check stops it
            // repeating.
            if (remote.Result > 0 && phase != Phase.Ending)
            {
                if (remote.Result == 1) Win(); else Lose();
                return true;
            }

            // Catch up if we joined late or drifted behind.
            if (Chart != null && remote.Synced && remote.Phase >= (byte)Phase.Countdown &&
                remote.Phase <= (byte)Phase.Playing && !remote.Paused && !IsPaused())
            {
                // Only while both sides are counting down or playing, and neither is paused. A gap
                // of more than 250 ms triggers a seek, with at most one seek per second.
                if ((phase == Phase.Countdown || phase == Phase.Playing) && Time.unscaledTime >= nextSeek)
                {
                    float target = remote.SongPos;
                    if (Mathf.Abs(target - SongPos) > 250f)
                    {
                        nextSeek = Time.unscaledTime + 1f;
                        RapBattlePlugin.Verbose("Multiplayer: caught up with " + remote.Who + " (" + (target - SongPos).ToString("0") + " ms).");
                        Seek(target);
                    }
                }
            }
            return true;
        }

        void RemoteGameplay(float dt)
        {
            // Show their notes and attacks as they arrive.
            while (remote.NoteEvents.Count > 0) ApplyRemoteNote(remote.NoteEvents.Dequeue(), false);
            while (remote.AttackEvents.Count > 0) ApplyRemoteAttack(remote.AttackEvents.Dequeue(), false);

            // The lanes they are holding right now.
            for (int i = 0; i < 4; i++)
            {
                // Lit lanes follow the host's held mask. A hold whose end was not reported is
                // released 300 ms after it should have ended.
                Hud.SetHeld(i, (remote.HeldMask & (1 << i)) != 0);
                NoteData held = holding[i];
                if (held == null) continue;
                if (SongPos >= held.Time + held.Length + 300f)
                {
                    // The hold's end was never reported in time.
                    held.Holding = false; held.HoldDone = true; holding[i] = null;
                    continue;
                }
                if (v1Poser != null) v1Poser.Hold(i, SongPos, Step);
                if (bf != null) bf.Hold(i, SongPos, Step);
            }

            // Orbs fade if we never saw them resolve.
            bool anyShot = false;
            foreach (Attack a in attacks)
            {
                if (a.State == 0 && SongPos >= a.Warn && phase != Phase.Ending) LaunchAttack(a);
                if (a.State == 1 && SongPos > a.HitAt + 2000f) { a.State = 2; a.ResolvedAt = SongPos; }
                if (a.State >= 1) MoveOrb(a);
                if (a.State == 1 || (a.State == 2 && SongPos < a.ResolvedAt + 350f)) anyShot = true;
            }
            Stage.AttackShot = anyShot;

            // Their health, smoothed a little so the bar doesn't stutter.
            Health = Mathf.Lerp(Health, remote.Health, 1f - Mathf.Exp(-10f * dt));
            // Health eases towards the host's value: at 60 frames a second it closes about 15% of
            // the gap each frame. Score, misses, max combo and the judgement counts are copied as
            // they are, while the combo comes from note messages.
            score = remote.Score;
            Misses = remote.Misses;
            MaxCombo = remote.MaxCombo;
            for (int i = 0; i < 4; i++) Judged[i] = remote.Judged[i];
            accuracySum = remote.AccSum;
            AccuracyCount = remote.AccCount;
        }

        /// <summary>
        /// quiet is used when catching up after loading. It records the outcome without sounds,
        /// poses or HUD effects.
        /// </summary>
        void ApplyRemoteNote(RemoteNote e, bool quiet)
        {
            if (Chart == null) return;

            if (e.Kind == 5)                                 // a press with no note
            {
                if (quiet) return;
                // The low two bits of the index give the lane. A rating of 1 means the press
                // counted against the host, so the miss sound plays.
                Hud.Press(e.Index & 3);
                if (e.Rating == 1) PlayMiss();
                return;
            }
            // Indices outside this chart are ignored.
            if (e.Index < 0 || e.Index >= Chart.Notes.Count) return;
            NoteData n = Chart.Notes[e.Index];

            switch (e.Kind)
            {
                case 0:                                      // hit
                    Combo = e.Combo;
                    if (quiet) { n.Hit = true; n.HoldDone = n.Length > 0f; }
                    else ShowHit(n, Mathf.Clamp(e.Rating, 0, 3));
                    break;
                case 1:                                      // missed
                    n.Missed = true;
                    if (!n.Avoid) { Combo = 0; if (!quiet) ShowMiss(n); }
                    break;
                case 2:                                      // hold finished
                    n.Holding = false; n.HoldDone = true;
                    if (holding[n.Lane] == n) holding[n.Lane] = null;
                    break;
                case 3:                                      // hold dropped
                    n.Holding = false; n.Dropped = true;
                    if (holding[n.Lane] == n) holding[n.Lane] = null;
                    Combo = 0;
                    if (!quiet) ShowDrop(n.Lane);
                    break;
                case 4:                                      // hit a note meant to be avoided
                    n.Hit = true; Combo = 0;
                    if (!quiet) ShowAvoidHit(n);
                    break;
            }
        }

        void ApplyRemoteAttack(RemoteAttack e, bool quiet)
        {
            // Indices outside the list and attacks already resolved are ignored.
            if (e.Index < 0 || e.Index >= attacks.Count) return;
            Attack a = attacks[e.Index];
            if (a.State == 2) return;                        // already resolved

            // Quiet reports resolve the attack silently and remove any orb.
            if (quiet)
            {
                if (a.Orb != null) { Destroy(a.Orb); a.Orb = null; }
                a.State = 2; a.ResolvedAt = SongPos;
                return;
            }
            // An attack reported before it launched here is launched first, so its result has an
            // orb to show.
            if (a.State == 0) LaunchAttack(a);
            ShowAttackResult(a, e.Success, e.Parried);
        }

        void FinishWatching(int result)
        {
            if (result == 1)
            {
                MicController.Hud("<color=#ffd84d>" + remote.Who + " WON THE RAP BATTLE</color>");
                // Only a real, live, non-boss enemy is killed here.
                if (eid != null && !eid.dead && !eid.isBoss)
                {
                    try { eid.InstaKill(); }
                    catch (Exception e) { RapBattlePlugin.Verbose("Multiplayer: " + e.Message); }
                }
            }
            else if (result == 2)
            {
                MicController.Hud("<color=#ff4d4d>" + remote.Who + " LOST THE RAP BATTLE</color>");
            }
        }
    }
}
