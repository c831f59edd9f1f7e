/*
 * Checks that the settings page and the plug-in's config entries stay in step in both directions.
 * A field changed on the page updates the setting and the config file, and a setting changed in
 * code shows in its field. Fields are addressed by ids of the form section.key.
 */
using System.IO;
using PluginConfig.API;
using UnityEngine;
using Xunit;

namespace RapBattle.Tests
{
    // The in-game settings page (src/ConfigMenu.cs) on the PluginConfigurator stand-in.
    public class SettingsPageTests
    {
        [Fact]
        public void AFieldChangedOnThePageChangesTheSetting()
        {
            Game.NewLevel();
            Assert.Equal("hard", PluginConfigurator.FieldValue("songs.difficulty"));
            Assert.Equal(true, PluginConfigurator.FieldValue("multiplayer.sharebattles"));
            try
            {
                // Change returns true when the field takes the value. After the rebind to K,
                // pressing M no longer throws the mic and pressing K does.
                Assert.True(PluginConfigurator.Change("mic.throwkey", "K"));
                Assert.Equal(KeyCode.K, RapBattlePlugin.MicKey.Value);
                Assert.Contains("ThrowKey = K", File.ReadAllText(Path.Combine(BepInEx.Paths.ConfigPath, RapBattlePlugin.Guid + ".cfg")));
                Game.Key(KeyCode.M);
                Assert.False(MicController.Thrown);
                Game.Key(KeyCode.K);
                Assert.True(MicController.Thrown);
            }
            finally { RapBattlePlugin.MicKey.Value = KeyCode.M; }
        }

        [Fact]
        public void ASettingChangedElsewhereShowsInItsField()
        {
            Game.NewLevel();
            try
            {
                // The config entry is set directly, and the page field reads 4 without going
                // through the page.
                RapBattlePlugin.MicsPerLevel.Value = 4;
                Assert.Equal(4, PluginConfigurator.FieldValue("mic.micsperlevel"));
                Assert.Equal(KeyCode.M, PluginConfigurator.FieldValue("mic.throwkey"));
            }
            finally { RapBattlePlugin.MicsPerLevel.Value = 1; }
        }
    }
}
