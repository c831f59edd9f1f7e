// Stand-in for the PluginConfigurator mod (PluginConfig.API): a settings page of fields under headers. Each field
// holds its value and raises postValueChangeEvent when the player changes it in the menu.
using System;
using System.Collections.Generic;
using PluginConfig.API.Fields;
using UnityEngine;

namespace PluginConfig.API
{
    public class PluginConfigurator
    {
        internal static readonly List<ConfigField> fields = new List<ConfigField>();

        // Host hook: the mod is installed, so BepInEx lists it.
        public static void Install()
            => BepInEx.Bootstrap.Chainloader.PluginInfos["com.eternalUnion.pluginConfigurator"] = new BepInEx.PluginInfo();

        // Host hook: what the settings page shows in a field; null when no field has this guid.
        public static object FieldValue(string guid) => fields.FindLast(f => f.guid == guid)?.Value;

        // Host hook: the player changes a field on the settings page. False when no field has this guid.
        public static bool Change(string guid, string value)
        {
            ConfigField field = fields.FindLast(f => f.guid == guid);
            if (field == null) return false;
            field.Change(value);
            return true;
        }

        public string displayName { get; }
        public string guid { get; }
        public ConfigPanel rootPanel { get; }
        PluginConfigurator(string displayName, string guid) { this.displayName = displayName; this.guid = guid; rootPanel = new ConfigPanel(); }
        public static PluginConfigurator Create(string displayName, string guid) => new PluginConfigurator(displayName, guid);
    }

    public class ConfigPanel
    {
        internal readonly List<object> children = new List<object>();
    }

    public abstract class ConfigField
    {
        public string displayName { get; }
        public string guid { get; }
        protected ConfigField(ConfigPanel parent, string displayName, string guid)
        {
            this.displayName = displayName; this.guid = guid;
            parent.children.Add(this);
            PluginConfigurator.fields.Add(this);
        }
        internal abstract void Change(string text);
        internal abstract object Value { get; }
    }
}

namespace PluginConfig.API.Decorators
{
    public class ConfigHeader
    {
        public string text { get; set; }
        public int textSize { get; set; }
        public ConfigHeader(PluginConfig.API.ConfigPanel parentPanel, string text, int textSize)
        {
            this.text = text; this.textSize = textSize;
            parentPanel.children.Add(this);
        }
    }
}

namespace PluginConfig.API.Fields
{
    public abstract class ValueField<T> : ConfigField
    {
        public T value { get; set; }
        public event Action<T> postValueChangeEvent;
        /// <summary>
        /// No field passes its saveToConfig argument on, so values last for this run only;
        /// PluginConfigurator keeps such fields between runs in its own config file.
        /// </summary>
        protected ValueField(ConfigPanel parent, string displayName, string guid, T defaultValue) : base(parent, displayName, guid) { value = defaultValue; }
        internal override object Value => value;
        internal override void Change(string text)
        {
            value = BepInEx.Configuration.ConfigEntryBase.Parse<T>(text);
            postValueChangeEvent?.Invoke(value);
        }
    }

    public class BoolField : ValueField<bool>
    {
        public BoolField(ConfigPanel parentPanel, string displayName, string guid, bool defaultValue, bool saveToConfig)
            : base(parentPanel, displayName, guid, defaultValue) { }
    }

    public class FloatField : ValueField<float>
    {
        /// <summary>
        /// Minimum, maximum and the invalid-input flag are ignored here and in IntField, so any
        /// parsed number is kept; PluginConfigurator checks menu input against that range.
        /// </summary>
        public FloatField(ConfigPanel parentPanel, string displayName, string guid, float defaultValue, float minimumValue, float maximumValue, bool setToNearestValidValueOnInvalidInput, bool saveToConfig)
            : base(parentPanel, displayName, guid, defaultValue) { }
    }

    public class IntField : ValueField<int>
    {
        public IntField(ConfigPanel parentPanel, string displayName, string guid, int defaultValue, int minimumValue, int maximumValue, bool setToNearestValidValueOnInvalidInput, bool saveToConfig)
            : base(parentPanel, displayName, guid, defaultValue) { }
    }

    public class StringField : ValueField<string>
    {
        public StringField(ConfigPanel parentPanel, string displayName, string guid, string defaultValue, bool allowEmptyValues, bool saveToConfig)
            : base(parentPanel, displayName, guid, defaultValue) { }
    }

    public class KeyCodeField : ValueField<KeyCode>
    {
        public KeyCodeField(ConfigPanel parentPanel, string displayName, string guid, KeyCode defaultValue, bool saveToConfig)
            : base(parentPanel, displayName, guid, defaultValue) { }
    }
}
