/*
 * Builds the plugin's in-game settings page with the PluginConfigurator library, using one field
 * per BepInEx config entry, grouped under headers in the order they are added. Each Add helper
 * binds its field to its entry in both directions: editing the field writes the entry, and changes
 * to the entry made elsewhere are copied back into the field. Each field's id comes from the
 * entry's section and key, so it is tied to that entry rather than to the label shown.
 */
using BepInEx.Configuration;
using UnityEngine;
using PluginConfig.API;
using PluginConfig.API.Fields;
using PluginConfig.API.Decorators;

namespace RapBattle
{
    internal static class ConfigMenu
    {
        internal const string PluginConfiguratorGuid = "com.eternalUnion.pluginConfigurator";

        /// <summary>
        /// The order of the calls sets the order on screen; the plugin GUID passed to Create
        /// identifies this page.
        /// </summary>
        internal static void Build()
        {
            PluginConfigurator cfg = PluginConfigurator.Create("FUNKIN' IS FUEL", RapBattlePlugin.Guid);
            ConfigPanel panel = cfg.rootPanel;

            // Headers are drawn at size 24 and start each group of fields.
            new ConfigHeader(panel, "Mic", 24);
            AddKey(panel, "Throw mic", RapBattlePlugin.MicKey);
            AddKey(panel, "Pose maker", RapBattlePlugin.PoseEditorKey);
            AddKey(panel, "Mic menu", RapBattlePlugin.MicMenuKey);
            AddBool(panel, "Show the mic on the HUD", RapBattlePlugin.ShowMicHud);
            AddString(panel, "Who raps for you (V1 / Boyfriend / Both)", RapBattlePlugin.PlayerCharacter);
            AddString(panel, "Sick/Good popups (Notes / Center / Off)", RapBattlePlugin.RatingsPosition);
            AddFloat(panel, "Boss intensity", RapBattlePlugin.BossIntensity, 0f, 2f);
            AddBool(panel, "Other enemies dance", RapBattlePlugin.CrowdDance);
            AddInt(panel, "Mics per level (0 = unlimited)", RapBattlePlugin.MicsPerLevel, 0, 20);

            new ConfigHeader(panel, "Songs", 24);
            AddString(panel, "FNF folder", RapBattlePlugin.FunkinPath);
            AddBool(panel, "Base game songs", RapBattlePlugin.IncludeBaseGame);
            AddBool(panel, "Mod songs", RapBattlePlugin.IncludeMods);
            AddString(panel, "Excluded song ids", RapBattlePlugin.ExcludedSongs);
            AddString(panel, "Difficulty (easy/normal/hard/erect/nightmare/random)", RapBattlePlugin.Difficulty);

            new ConfigHeader(panel, "Notes", 24);
            string[] lanes = { "Left", "Down", "Up", "Right" };
            // LaneKeys holds the four primary lane keys at 0 to 3 and their alternates at 4 to 7,
            // so it needs at least eight entries.
            for (int i = 0; i < 4; i++)
            {
                AddKey(panel, lanes[i], RapBattlePlugin.LaneKeys[i]);
            }
            for (int i = 0; i < 4; i++)
            {
                AddKey(panel, lanes[i] + " (alt)", RapBattlePlugin.LaneKeys[i + 4]);
            }
            AddKey(panel, "Parry (None = your punch bind)", RapBattlePlugin.ParryKey);
            AddKey(panel, "Dodge (None = your dash bind)", RapBattlePlugin.DodgeKey);
            AddBool(panel, "Ghost tapping", RapBattlePlugin.GhostTapping);
            AddBool(panel, "Downscroll", RapBattlePlugin.Downscroll);
            AddBool(panel, "Middlescroll", RapBattlePlugin.Middlescroll);
            AddFloat(panel, "Scroll speed multiplier", RapBattlePlugin.ScrollSpeedMultiplier, 0.5f, 3f);
            AddFloat(panel, "Audio offset (ms)", RapBattlePlugin.AudioOffsetMs, -300f, 300f);
            AddFloat(panel, "Song volume", RapBattlePlugin.SongVolume, 0f, 1f);

            new ConfigHeader(panel, "Battle", 24);
            AddInt(panel, "Damage when you lose (100 = death)", RapBattlePlugin.LoseDamage, 0, 200);
            AddFloat(panel, "Boss damage when you win (%)", RapBattlePlugin.BossWinDamagePercent, 0f, 100f);
            AddFloat(panel, "Enemy health drain per note", RapBattlePlugin.OpponentHealthDrain, 0f, 0.05f);
            AddFloat(panel, "Attacks per minute", RapBattlePlugin.AttacksPerMinute, 0f, 12f);
            AddBool(panel, "Song mechanics become attacks", RapBattlePlugin.ChartAttacks);
            AddFloat(panel, "Attack damage", RapBattlePlugin.AttackDamage, 0f, 2f);
            AddFloat(panel, "Parry heal", RapBattlePlugin.ParryHeal, 0f, 2f);
            AddFloat(panel, "Parry/dodge window (ms)", RapBattlePlugin.AttackWindowMs, 60f, 400f);

            new ConfigHeader(panel, "Multiplayer", 24);
            AddBool(panel, "Share and watch rap battles (Steam lobby)", RapBattlePlugin.Multiplayer);
            AddBool(panel, "Also with Steam friends in the same level", RapBattlePlugin.MultiplayerFriends);

            new ConfigHeader(panel, "Camera & events", 24);
            AddFloat(panel, "Battle FOV", RapBattlePlugin.BattleFov, 30f, 100f);
            AddFloat(panel, "Camera bop", RapBattlePlugin.CameraBopIntensity, 0f, 3f);
            AddBool(panel, "Remix events into every song", RapBattlePlugin.RemixEvents);
            AddBool(panel, "Screen flashes", RapBattlePlugin.ScreenFlashes);
            AddBool(panel, "Show V1 on stage", RapBattlePlugin.ShowV1);
            AddBool(panel, "Verbose log", RapBattlePlugin.DebugLog);
        }

        /// <summary>
        /// Lowercased "Section.Key", so two entries that differ only by letter case would get the
        /// same id.
        /// </summary>
        private static string FieldGuid(ConfigEntryBase entry)
        {
            return (entry.Definition.Section + "." + entry.Definition.Key).ToLowerInvariant();
        }

        private static void AddBool(ConfigPanel panel, string label, ConfigEntry<bool> entry)
        {
            // The field starts from the entry's current value.
            BoolField field = new BoolField(panel, label, FieldGuid(entry), entry.Value, false);
            field.postValueChangeEvent += delegate (bool value) { entry.Value = value; };
            // The comparison means an entry change that already matches the field doesn't write
            // the field again, so the two handlers don't keep setting each other.
            entry.SettingChanged += delegate { if (field.value != entry.Value) field.value = entry.Value; };
        }

        private static void AddFloat(ConfigPanel panel, string label, ConfigEntry<float> entry, float min, float max)
        {
            FloatField field = new FloatField(panel, label, FieldGuid(entry), entry.Value, min, max, true, false);
            field.postValueChangeEvent += delegate (float value) { entry.Value = value; };
            // Compares floats exactly, so any difference, however small, is copied into the field.
            entry.SettingChanged += delegate { if (field.value != entry.Value) field.value = entry.Value; };
        }

        private static void AddInt(ConfigPanel panel, string label, ConfigEntry<int> entry, int min, int max)
        {
            IntField field = new IntField(panel, label, FieldGuid(entry), entry.Value, min, max, true, false);
            field.postValueChangeEvent += delegate (int value) { entry.Value = value; };
            // Same two-way binding as AddBool, for whole numbers kept within min and max.
            entry.SettingChanged += delegate { if (field.value != entry.Value) field.value = entry.Value; };
        }

        private static void AddString(ConfigPanel panel, string label, ConfigEntry<string> entry)
        {
            StringField field = new StringField(panel, label, FieldGuid(entry), entry.Value, true, false);
            field.postValueChangeEvent += delegate (string value) { entry.Value = value; };
            // Strings are compared by value, so only real text changes are copied back.
            entry.SettingChanged += delegate { if (field.value != entry.Value) field.value = entry.Value; };
        }

        private static void AddKey(ConfigPanel panel, string label, ConfigEntry<KeyCode> entry)
        {
            KeyCodeField field = new KeyCodeField(panel, label, FieldGuid(entry), entry.Value, false);
            field.postValueChangeEvent += delegate (KeyCode value) { entry.Value = value; };
            // Key bindings follow the same two-way pattern; a KeyCode value is compared directly.
            entry.SettingChanged += delegate { if (field.value != entry.Value) field.value = entry.Value; };
        }
    }
}
