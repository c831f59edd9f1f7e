/*
 * BepInEx entry point that wires the mod together. Awake binds every setting into static
 * ConfigEntry fields that the rest of the mod reads, applies the Harmony patches and builds an
 * in-game settings page when the optional configurator plugin is loaded. It also reindexes songs
 * when a song setting changes, then starts the first index. Each frame, Update ticks networking,
 * the mic, the pose editor and mic menu keys, folder memory and the freeze watchdog, and OnGUI
 * draws the mic HUD. Both keep exceptions inside the frame and pass them to
 * MicController.ReportError.
 */
using System;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.InputSystem;

namespace RapBattle
{
    /// <summary>
    /// FUNKIN' IS FUEL. ULTRAKILL gets a rhythm mode: throw your mic at an
    /// enemy to start a rap battle against it.
    /// </summary>
    [BepInPlugin(Guid, "FUNKIN' IS FUEL", Version)]
    [BepInDependency(ConfigMenu.PluginConfiguratorGuid, BepInDependency.DependencyFlags.SoftDependency)]
    public class RapBattlePlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Guid is both the BepInEx plugin id, which BepInEx also uses to name this plugin's config
        /// file, and the Harmony id, so changing it loses saved settings.
        /// </summary>
        public const string Guid = "funkinisfuel.ultrakill";
        public const string Version = "1.0.2";

        /// <summary>
        /// Instance and Log are set at the very start of Awake, before any other setup code runs.
        /// </summary>
        internal static RapBattlePlugin Instance;
        internal static ManualLogSource Log;

        /// <summary>
        /// These entries are static so other classes can read .Value directly; they stay null until
        /// Awake binds them.
        /// </summary>
        internal static ConfigEntry<string> FunkinPath;
        internal static ConfigEntry<bool> IncludeBaseGame, IncludeMods;
        internal static ConfigEntry<string> ExcludedSongs;
        internal static ConfigEntry<string> Difficulty;

        internal static ConfigEntry<KeyCode> MicKey, PoseEditorKey, MicMenuKey;
        internal static ConfigEntry<int> MicsPerLevel;
        internal static ConfigEntry<bool> ShowMicHud;
        internal static ConfigEntry<string> PlayerCharacter, RatingsPosition;
        internal static ConfigEntry<float> BossIntensity;
        internal static ConfigEntry<bool> CrowdDance;

        /// <summary>
        /// Indices 0 to 3 hold the main keys for Left, Down, Up and Right, and 4 to 7 hold the
        /// second keys in the same order, so lane n is pressed by LaneKeys[n] or LaneKeys[n + 4];
        /// for example, LaneKeys[5] is DownAlt, DownArrow by default.
        /// </summary>
        internal static ConfigEntry<KeyCode>[] LaneKeys = new ConfigEntry<KeyCode>[8];
        internal static ConfigEntry<KeyCode> ParryKey, DodgeKey;
        internal static ConfigEntry<bool> GhostTapping, Downscroll, Middlescroll;
        internal static ConfigEntry<float> ScrollSpeedMultiplier, AudioOffsetMs, SongVolume,
            OpponentHealthDrain, BossWinDamagePercent;
        internal static ConfigEntry<int> LoseDamage;

        internal static ConfigEntry<float> AttacksPerMinute, AttackDamage, ParryHeal, AttackWindowMs,
            BattleFov, CameraBopIntensity;
        internal static ConfigEntry<bool> ChartAttacks, RemixEvents, ScreenFlashes, ShowV1;
        internal static ConfigEntry<bool> DebugLog;
        internal static ConfigEntry<bool> Multiplayer, MultiplayerFriends;

        /// <summary>
        /// Every setting is bound before the patches and the settings page, so any hook or menu
        /// built here already finds its entries.
        /// </summary>
        private void Awake()
        {
            Instance = this;
            Log = Logger;
            // Config.Bind returns the value saved in the config file when one exists; the default
            // given here only applies on first run or after the key is removed.
            FunkinPath = Config.Bind("Songs", "FunkinFolder", "",
                "Your Friday Night Funkin' (V-Slice) folder, the one with Funkin.exe. Its songs, charts, mods, note art and sounds are used. Empty = find it automatically.");
            IncludeBaseGame = Config.Bind("Songs", "IncludeBaseGameSongs", true, "Use the songs in the game's own assets folder.");
            IncludeMods = Config.Bind("Songs", "IncludeModSongs", true, "Use the songs from every folder in the FNF mods folder.");
            ExcludedSongs = Config.Bind("Songs", "ExcludedSongs", "test", "Comma-separated song ids that are never picked.");
            // AcceptableValueList limits the entry to the listed strings, so code reading
            // Difficulty only has to handle these six.
            Difficulty = Config.Bind("Songs", "Difficulty", "hard", new ConfigDescription(
                "Preferred chart difficulty (falls back to what the song has).",
                new AcceptableValueList<string>("easy", "normal", "hard", "erect", "nightmare", "random")));

            MicKey = Config.Bind("Mic", "ThrowKey", KeyCode.M, "Throws your mic. Hit an enemy with it to start a rap battle.");
            // The range keeps the count between 0 and 20; 0 has its own meaning, per the
            // description.
            MicsPerLevel = Config.Bind("Mic", "MicsPerLevel", 1, new ConfigDescription(
                "Mics you are handed per level. Winning a battle drops the mic. 0 = unlimited.",
                new AcceptableValueRange<int>(0, 20)));
            PoseEditorKey = Config.Bind("Mic", "PoseMakerKey", KeyCode.F8, "Opens the pose maker: aim at an enemy to make its animations, or anywhere else to make V1's.");
            MicMenuKey = Config.Bind("Mic", "MicMenuKey", KeyCode.N, "Opens the mic menu: pick the next song, difficulty, who sings for you, and battle options.");
            ShowMicHud = Config.Bind("Mic", "ShowMicHud", true, "Show the mic, mics left and keys on the HUD.");
            PlayerCharacter = Config.Bind("Battle", "PlayerCharacter", "V1", new ConfigDescription(
                "Who raps for you on stage: V1, Boyfriend (the FNF sprite), or Both.",
                new AcceptableValueList<string>("V1", "Boyfriend", "Both")));
            RatingsPosition = Config.Bind("Battle", "RatingsPosition", "Notes", new ConfigDescription(
                "Where Sick/Good/Bad/Shit and the combo pop up: Notes (small, between the arrows), Center, or Off.",
                new AcceptableValueList<string>("Notes", "Center", "Off")));
            BossIntensity = Config.Bind("Battle", "BossIntensity", 1f, new ConfigDescription(
                "How much harder rap battles against bosses are: faster, harder songs, more attacks and combos, health drain. 0 = same as normal enemies.",
                new AcceptableValueRange<float>(0f, 2f)));
            CrowdDance = Config.Bind("Battle", "CrowdDance", true, "Every other enemy around dances to the beat while you rap.");

            // The three arrays are parallel: entry i of each gives a lane's name, main default key
            // and second default key.
            string[] laneNames = { "Left", "Down", "Up", "Right" };
            KeyCode[] primary = { KeyCode.A, KeyCode.S, KeyCode.W, KeyCode.D };
            KeyCode[] secondary = { KeyCode.LeftArrow, KeyCode.DownArrow, KeyCode.UpArrow, KeyCode.RightArrow };
            for (int i = 0; i < 4; i++)
            {
                LaneKeys[i] = Config.Bind("Controls", laneNames[i], primary[i], laneNames[i] + " arrow.");
                // The second key is saved under the lane name plus "Alt", such as "LeftAlt", so
                // each lane has two separate entries in the Controls section.
                LaneKeys[i + 4] = Config.Bind("Controls", laneNames[i] + "Alt", secondary[i], "Second key for the " + laneNames[i].ToLowerInvariant() + " arrow.");
            }
            // KeyCode.None is the default that marks "use the game's own bind", as the description
            // says, rather than leaving the action without a key.
            ParryKey = Config.Bind("Controls", "ParryKey", KeyCode.None, "Key that parries blue attacks in a rap battle. None = your ULTRAKILL punch bind.");
            DodgeKey = Config.Bind("Controls", "DodgeKey", KeyCode.None, "Key that dodges attacks in a rap battle. None = your ULTRAKILL dash bind.");
            GhostTapping = Config.Bind("Controls", "GhostTapping", true, "Pressing an arrow with no note under it is not a miss.");

            Downscroll = Config.Bind("Battle", "Downscroll", false, "Notes scroll down instead of up.");
            Middlescroll = Config.Bind("Battle", "Middlescroll", false, "Your arrows in the middle; the enemy's are hidden.");
            ScrollSpeedMultiplier = Config.Bind("Battle", "ScrollSpeedMultiplier", 1f, new ConfigDescription(
                "Multiplies every chart's scroll speed.", new AcceptableValueRange<float>(0.5f, 3f)));
            AudioOffsetMs = Config.Bind("Battle", "AudioOffsetMs", 0f, new ConfigDescription(
                "Positive if notes feel late compared to the music.", new AcceptableValueRange<float>(-300f, 300f)));
            SongVolume = Config.Bind("Battle", "SongVolume", 0.9f, new ConfigDescription(
                "Volume of the battle music and vocals.", new AcceptableValueRange<float>(0f, 1f)));
            OpponentHealthDrain = Config.Bind("Battle", "OpponentHealthDrain", 0f, new ConfigDescription(
                "Health the enemy takes from you on each of its notes (0-2 health bar).", new AcceptableValueRange<float>(0f, 0.05f)));
            LoseDamage = Config.Bind("Battle", "LoseDamage", 100, new ConfigDescription(
                "Damage you take when you lose a rap battle. 100 kills you, like an FNF game over.", new AcceptableValueRange<int>(0, 200)));
            BossWinDamagePercent = Config.Bind("Battle", "BossWinDamagePercent", 50f, new ConfigDescription(
                "Bosses lose this share of their remaining health when you beat them (normal enemies die). 100 = bosses die too.",
                new AcceptableValueRange<float>(0f, 100f)));

            AttacksPerMinute = Config.Bind("Attacks", "AttacksPerMinute", 3f, new ConfigDescription(
                "How often the enemy attacks you mid-song (blue flash = parry with your punch key, yellow flash = dodge).",
                new AcceptableValueRange<float>(0f, 12f)));
            ChartAttacks = Config.Bind("Attacks", "ChartAttacks", true, "Turn songs' own dodge mechanics (QT sawblades, Mirror Fracture shatters) into attacks too.");
            AttackDamage = Config.Bind("Attacks", "AttackDamage", 0.4f, new ConfigDescription(
                "Health lost when an attack hits you (the bar holds 2).", new AcceptableValueRange<float>(0f, 2f)));
            ParryHeal = Config.Bind("Attacks", "ParryHeal", 0.25f, new ConfigDescription(
                "Health gained by parrying an attack back.", new AcceptableValueRange<float>(0f, 2f)));
            AttackWindowMs = Config.Bind("Attacks", "TimingWindowMs", 150f, new ConfigDescription(
                "How far, in ms, from the hit beat a parry or dodge still counts.", new AcceptableValueRange<float>(60f, 400f)));

            BattleFov = Config.Bind("Camera", "BattleFov", 55f, new ConfigDescription(
                "Field of view of the battle camera at zoom 1.", new AcceptableValueRange<float>(30f, 100f)));
            RemixEvents = Config.Bind("Camera", "RemixEvents", true,
                "Add extra events (flashes, shakes, zoom punches, strum sway, light pulses) to every song, and camera moves to songs that have none.");
            CameraBopIntensity = Config.Bind("Camera", "CameraBopIntensity", 1f, new ConfigDescription(
                "Strength of the on-beat camera bop.", new AcceptableValueRange<float>(0f, 3f)));
            ScreenFlashes = Config.Bind("Camera", "ScreenFlashes", true, "Allow full-screen flashes. Turn off if flashing lights bother you.");
            ShowV1 = Config.Bind("Camera", "ShowV1", true, "Put a posing V1 on stage across from the enemy for third-person shots.");

            DebugLog = Config.Bind("Debug", "VerboseLog", false, "Log each battle's pose clips, V1's bones and chart events that have no special effect.");
            Multiplayer = Config.Bind("Multiplayer", "ShareBattles", true,
                "In a multiplayer game (any mod that uses a Steam lobby: BLOODLINK, Polarite, Jaket...), other players who have FUNKIN' IS FUEL watch your rap battles live and you watch theirs; the level stops for everyone while one is on.");
            MultiplayerFriends = Config.Bind("Multiplayer", "FriendsInSameLevel", false,
                "Also link up with Steam friends playing the same level, for multiplayer mods that don't use a Steam lobby.");

            // Patches.Apply logs each failed hook and keeps going, so a game update that renames
            // one method disables only that hook.
            var harmony = new Harmony(Guid);
            Patches.Apply(harmony);

            // The configurator is a soft dependency; ConfigMenu.Build only runs when Chainloader
            // lists it, and a failure there is logged as a warning so it costs the settings page
            // and nothing else.
            if (Chainloader.PluginInfos.ContainsKey(ConfigMenu.PluginConfiguratorGuid))
            {
                try { ConfigMenu.Build(); }
                catch (Exception e) { Log.LogWarning("Could not add the in-game settings page: " + e); }
            }
            // Changing the folder skips the reindex while SongLibrary.SuppressReindex is set,
            // while the other three song settings always start a new index; the handlers are
            // attached before the first StartIndexing call below.
            FunkinPath.SettingChanged += (_, __) => { if (!SongLibrary.SuppressReindex) SongLibrary.StartIndexing(); };
            IncludeBaseGame.SettingChanged += (_, __) => SongLibrary.StartIndexing();
            IncludeMods.SettingChanged += (_, __) => SongLibrary.StartIndexing();
            ExcludedSongs.SettingChanged += (_, __) => SongLibrary.StartIndexing();
            SongLibrary.StartIndexing();

            string mode = "?";
            // Any exception from reading the input update mode is swallowed, and the log line
            // shows "?" instead.
            try { mode = InputSystem.settings.updateMode.ToString(); } catch { }
            Log.LogInfo("FUNKIN' IS FUEL " + Version + " loaded. Throw your mic with " + MicKey.Value + ". (input " + mode + ")");
        }

        /// <summary>
        /// One try covers every tick, so an exception in one skips the ticks after it for that
        /// frame only; the next frame starts again from Net.Tick. RememberFoundFolder is only
        /// called once SongLibrary reports Ready.
        /// </summary>
        private void Update()
        {
            // One bad frame must not silence rap battles until restart.
            try { Net.Tick(); MicController.Tick(); PoseEditor.TickKey(); MicMenu.TickKey(); if (SongLibrary.Ready) SongLibrary.RememberFoundFolder(); FreezeWatchdog.Tick(); }
            catch (Exception e) { MicController.ReportError(e); }
        }

        /// <summary>
        /// Unity can call OnGUI several times per frame, once per GUI event, so MicHud.Draw and its
        /// error report may run more than once a frame.
        /// </summary>
        private void OnGUI()
        {
            try { MicHud.Draw(); }
            catch (Exception e) { MicController.ReportError(e); }
        }

        internal static void Verbose(string message)
        {
            // DebugLog.Value is read on every call, so turning verbose logging on or off takes
            // effect at once without a restart.
            if (DebugLog.Value)
                Log.LogInfo(message);
        }
    }
}
