using System.Globalization;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

namespace Skate.Tests
{
    /// <summary>The music player and the skate sounds, heard through `sounds`.</summary>
    public class AudioTests : World
    {
        static AudioClip Track => MusicPlayer.Instance.Current;

        /// <summary>The first number a pattern's group catches in what `sounds` printed.</summary>
        static float Num(string sounds, string pattern) =>
            float.Parse(Regex.Match(sounds, pattern).Groups[1].Value, CultureInfo.InvariantCulture);

        [Fact]
        public void MusicPausesSkipsMovesOnFollowsVolumeAndHoldsInQuickPause()
        {
            StartGame();
            MusicPlayer.Split(Track, out string artist, out string title);
            string screen = Screen();
            Assert.Contains(title, screen);
            Assert.Contains(artist, screen);
            Assert.Contains("playing " + Track.name + " volume 0.40", Send("sounds"));

            // The bar's pause button, then its skip button.
            var first = Track;
            Send("click 940 645");
            Assert.True(MusicPlayer.Instance.ManualPaused);
            Engine.StepSeconds(4f);
            Assert.DoesNotContain("Placeholder", Send("sounds"));
            Send("click 940 645");
            Assert.Same(first, Track);
            Assert.Contains("playing " + first.name, Send("sounds"));
            Send("click 980 645");
            Assert.NotSame(first, Track);

            // A 3-second track ends and another follows.
            var skipped = Track;
            Engine.StepSeconds(3.5f);
            Assert.NotSame(skipped, Track);

            Send("click " + At("Settings"), "click 640 359");
            Assert.Contains("volume 0.25", Send("sounds"));
            Send("click " + At("Back"));
            Send("click " + At("Credits"));
            Assert.Contains("Night Rail  -  Placeholder C", Screen());
            Send("click " + At("Back"));

            // In a map the quick pause holds the track; resuming goes on with it.
            Send("tap enter");
            var held = Track;
            Send("click 1182 33");
            Engine.StepSeconds(4f);
            Assert.DoesNotContain("Placeholder", Send("sounds"));
            Send("click 1182 33");
            Assert.Same(held, Track);
            Assert.Contains("playing " + held.name, Send("sounds"));
        }

        [Fact]
        public void SkateSoundsFollowDropPushSpeedGrindBailAndPause()
        {
            StartGame();
            Send("tap enter");
            string s = Send("sounds");
            Assert.Single(Regex.Matches(s, "playing roll"));
            Assert.Contains("playing roll volume 0.00 pitch 0.70", s);
            GameSettings.SfxVolume = 0.5f;

            // A plain ollie, then a charged one that drops further: its landing is louder.
            Send("tap space");
            Engine.StepSeconds(1.5f);
            float small = Num(Send("sounds"), "one-shot land volume (\\S+)");
            Send("down space");
            Engine.StepSeconds(0.8f);
            Send("up space");
            Engine.StepSeconds(2f);
            Assert.True(Num(Send("sounds"), "one-shot land volume (\\S+)") > small);

            // Back at the start, a push along the line: Rail A is on the right of it.
            Send("tap r", "down w");
            Engine.StepSeconds(1.5f);
            s = Send("sounds");
            Assert.Contains("one-shot push volume 0.28", s);
            Assert.InRange(Num(s, "roll volume (\\S+)"), 0.05f, 0.1f);
            Assert.True(Num(s, "roll volume \\S+ pitch (\\S+)") > 1f);

            Send("down leftShift");
            Engine.StepSeconds(0.4f);
            s = Send("sounds");
            Assert.Contains("one-shot grindEnd", s);
            Assert.Contains("playing grind volume 0.20", s);

            // Back at the start, a kickflip too late to finish before landing.
            Send("up leftShift", "up w", "tap r", "tap space");
            Engine.StepSeconds(0.5f);
            Send("tap j");
            Engine.StepSeconds(1.5f);
            Assert.Contains("one-shot bail volume 0.50", Send("sounds"));

            Send("tap escape", "down w", "tap space");
            Engine.StepSeconds(1f);
            s = Send("sounds");
            Assert.DoesNotContain("one-shot", s);
            Assert.Contains("playing roll volume 0.00", s);
        }
    }
}
