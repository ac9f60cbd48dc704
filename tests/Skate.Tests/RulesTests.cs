/*
 * Checks the score rules of ScoreSystem and the encode and decode round trips of WorldState lines
 * and MotionPacket bytes. Each score test adds a fresh ScoreSystem to a new GameObject and steps
 * one frame before driving it. Each decode test reads back its own encoded output, then cuts the
 * last comma-separated field or swaps in a bad value and expects a refusal.
 */
using Skate.Motion;
using Skate.Online;
using UnityEngine;
using Xunit;

namespace Skate.Tests
{
    /// <summary>The score rules, and the two wire formats.</summary>
    public class RulesTests : World
    {
        ScoreSystem NewScore()
        {
            var score = new GameObject("Score").AddComponent<ScoreSystem>();
            // Lets the new component run one frame before the test calls into it.
            Engine.Step();
            return score;
        }

        [Fact]
        public void RepeatPaysAFifthButBigAirAndGrabAreSkipped()
        {
            var s = NewScore();
            s.Hold(true);
            s.AddTrick("Kickflip", 200);
            s.AddTrick("Grab", 50);
            s.AddTrick("Kickflip", 200);   // repeats the Kickflip across the Grab: 40
            s.AddTrick("Big Air", 100);
            s.AddTrick("Heelflip", 200);
            // 590 in all: only the second Kickflip drops to a fifth (200 / 5 = 40), yet all five
            // tricks count toward ComboCount.
            Assert.Equal(200 + 50 + 40 + 100 + 200, s.ComboPoints);
            Assert.Equal(5, s.ComboCount);
        }

        [Fact]
        public void ComboBanksAfterIdleDelayButNotWhileHeld()
        {
            var s = NewScore();
            s.Hold(true);
            s.AddTrick("Kickflip", 200);
            // Held past the bank delay, the combo still has not banked.
            Engine.StepSeconds(s.bankDelay + 0.5f);
            Assert.Equal(0, s.Total);
            s.Hold(false);
            // Half the delay after release is too soon; a further full delay (1.5 delays in all)
            // banks the 200.
            Engine.StepSeconds(s.bankDelay * 0.5f);
            Assert.Equal(0, s.Total);
            Engine.StepSeconds(s.bankDelay);
            Assert.Equal(200, s.Total);
            Assert.False(s.ComboLive);
        }

        [Fact]
        public void WorldStateRoundTripsAndRefusesBadLines()
        {
            var st = new WorldState { name = "Zed, the\nskater", pos = new Vector3(1.5f, 2f, -3f), rot = Quaternion.Euler(0, 90, 0), score = 1234, paused = true };
            string line = st.Encode();
            Assert.True(WorldState.TryDecode(line, out var back));
            // The comma and newline are dropped from the name, leaving "Zed theskater".
            Assert.Equal("Zed theskater", back.name);
            Assert.Equal(1.5f, back.pos.x, 3);
            Assert.Equal(1234, back.score);
            Assert.True(back.paused);
            // A line missing its last field, or with NaN for the score, is refused.
            Assert.False(WorldState.TryDecode(line.Substring(0, line.LastIndexOf(',')), out _));
            Assert.False(WorldState.TryDecode(line.Replace(",1234", ",NaN"), out _));
        }

        [Fact]
        public void MotionPacketRoundTripsAndRefusesWrongMagicOrCount()
        {
            var m = new MotionSample { sequence = 7, gx = 0.1f, gy = -0.98f, rz = 2.5f, ay = 1.25f };
            byte[] data = MotionPacket.Encode(m);
            Assert.True(MotionPacket.TryDecode(data, data.Length, out var back));
            Assert.Equal(7, back.sequence);
            Assert.Equal(-0.98f, back.gy, 4);
            Assert.Equal(2.5f, back.rz, 4);
            var text = System.Text.Encoding.ASCII.GetString(data);
            // Swaps the first three characters so the magic no longer matches.
            var wrong = System.Text.Encoding.ASCII.GetBytes("SK2" + text.Substring(3));
            Assert.False(MotionPacket.TryDecode(wrong, wrong.Length, out _));
            var shortOne = System.Text.Encoding.ASCII.GetBytes(text.Substring(0, text.LastIndexOf(',')));
            Assert.False(MotionPacket.TryDecode(shortOne, shortOne.Length, out _));
        }
    }
}
