/*
 * Drives the menus and the HUD through World's console commands, then checks the printed screen,
 * the loaded scene and the saved settings. Each test begins with StartGame. Buttons are found by
 * their label through At, and raw coordinates are used where no label is clicked.
 */
using UnityEngine;
using Xunit;

namespace Skate.Tests
{
    /// <summary>The menus and the HUD, driven as a person at the console would.</summary>
    public class MenuTests : World
    {
        [Fact]
        public void ChooseMapIsRememberedAndPlayShowsTheHud()
        {
            StartGame();
            string screen = Screen();
            Assert.Contains("Hello Game", screen);
            Assert.Contains("Nanjing Jiulonghu", screen);
            Assert.Contains("Play  Hello Game", screen);

            // Each of these switches the chosen map: the right key, the pad's d-pad left, and the
            // mouse resting on the left or right half of the menu. The Play line always names the
            // current choice.
            Assert.Contains("Play  Nanjing Jiulonghu", Send("tap right", "screen"));
            Assert.Contains("Play  Hello Game", Send("pad dpadLeft 1", "screen"));
            Send("pad dpadLeft 0", "move 400 300");
            Assert.Contains("Play  Hello Game", Screen());
            Send("move 800 300");
            Assert.Contains("Play  Nanjing Jiulonghu", Screen());

            Send("tap enter");
            // The map chosen on the menu is loaded and kept in MapCatalog.Selected, so going back
            // to the main menu still offers it.
            Assert.Equal("Nanjing", Scene);
            Assert.Equal("nanjing", MapCatalog.Selected);
            screen = Screen();
            Assert.Contains("SCORE", screen);
            Assert.Contains("2:00", screen);
            Assert.Contains("kickflip", screen);

            Send("tap escape");
            Send("click " + At("Main menu"));
            Assert.Equal("MainMenu", Scene);
            Assert.Contains("Play  Nanjing Jiulonghu", Screen());
        }

        [Fact]
        public void SettingsToggleHintsVolumesAndName()
        {
            StartGame();
            Send("click " + At("Settings"));
            Assert.Contains("SETTINGS", Screen());

            Send("click " + At("Show key hints"));
            // The fallback of 1 means this passes only if the click really saved 0.
            Assert.Equal(0, PlayerPrefs.GetInt("skate.hudkeys", 1));
            // Dragging left along row 289 takes the sound-effects slider to zero, which the panel
            // shows as Off.
            Send("drag 600 289 470 289");
            Assert.Contains("Off", Screen());
            Assert.Equal(0f, GameSettings.SfxVolume);

            Send("click " + At(SettingsPanel.PlayerName()));
            Send("type Zed, the Great Skater!!");
            // Punctuation is dropped and the name is cut to 15 characters.
            Assert.Equal("Zed the Great S", PlayerPrefs.GetString("skate.name"));
            Send("click 100 100", "click 640 434", "click 100 100");
            Assert.Contains("Zed the Great S", Screen());

            Send("click " + At("Back"));
            Send("tap enter");
            // With key hints off, the HUD loses the "kickflip" hint seen in the first test.
            Assert.DoesNotContain("kickflip", Screen());
        }

        [Fact]
        public void CreditsLinksOpenAndBackCloses()
        {
            StartGame();
            Send("click " + At("Credits"));
            Assert.Contains("SOUNDTRACK", Screen());
            Send("click " + At("Quaternius  -  quaternius.com"));
            Assert.Contains("https://quaternius.com", Engine.OpenedUrls);
            Send("click " + At("Back"));
            Assert.Contains("Play  Hello Game", Screen());
        }

        [Fact]
        public void QuitFromMenuAndFromPause()
        {
            StartGame();
            Send("click " + At("Quit"));
            Assert.True(Engine.QuitRequested);

            // The game is reset and started again, so the second quit goes through the pause
            // menu's q key instead.
            Engine.Reset();
            StartGame();
            Send("tap enter", "tap escape");
            Send("tap q");
            Assert.True(Engine.QuitRequested);
        }
    }
}
