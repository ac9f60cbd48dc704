using UnityEngine;
using Xunit;

namespace Skate.Tests
{
    /// <summary>Jobs 5 and 12: the music player and the skate sounds, heard through `sounds`.</summary>
    public class AudioTests : World
    {
        static AudioClip Track => MusicPlayer.Instance.Current;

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
    }
}
