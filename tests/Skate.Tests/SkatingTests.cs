using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

namespace Skate.Tests
{
    /// <summary>Riding the first map's skate line from the console.</summary>
    public class SkatingTests : World
    {
        static SkateController Skater => UnityEngine.Object.FindFirstObjectByType<SkateController>();
        static Vector3 Pos => Skater.transform.position;
        static ScoreSystem Score => ScoreSystem.Instance;

        /// <summary>From the main menu into the first map.</summary>
        void Enter()
        {
            StartGame();
            Send("tap enter");
        }

        /// <summary>Lets frames run until done holds (at most 20 s); returns the highest point reached.</summary>
        static float Until(Func<bool> done)
        {
            float top = Pos.y;
            for (int i = 0; i < 1200 && !done(); i++)
            {
                Engine.Step();
                top = Mathf.Max(top, Pos.y);
            }
            Assert.True(done());
            return top;
        }

        /// <summary>A hop from the ground to the ground again, and a few frames for the callout to pop up; its highest point.</summary>
        static float Hop()
        {
            Until(() => Skater.State == SkateState.Air);
            float top = Until(() => Skater.Grounded);
            Engine.Step(6);
            return top;
        }

        int Kmh() => int.Parse(Regex.Match(Screen(), @"(\d+) km/h").Groups[1].Value);

        /// <summary>Rides a grind frame by frame with A and D: against the lean to hold it, with it to fall.</summary>
        static void Balance(bool hold, Func<bool> until)
        {
            for (int i = 0; i < 600 && !until() && Skater.State == SkateState.Grind; i++)
            {
                bool right = (Skater.GrindBalance > 0f) != hold;
                ConsoleHost.Send(right ? "up a" : "up d");
                ConsoleHost.Send(right ? "down d" : "down a");
                Engine.Step();
            }
            ConsoleHost.Send("up a");
            ConsoleHost.Send("up d");
        }

        [Fact]
        public void PushBrakeSteerJumpGrindFallAndRespawn()
        {
            Enter();
            Send("down w");
            Engine.StepSeconds(1.5f);
            Assert.True(Kmh() > 30);
            Send("up w", "down s");
            Engine.StepSeconds(1.5f);
            Assert.Equal(0, Kmh());

            // Right turn, then on to the right edge: the fall respawns at the start.
            Send("up s", "down w", "down d");
            Engine.StepSeconds(0.3f);
            Assert.InRange(Skater.transform.eulerAngles.y, 10f, 90f);
            Engine.StepSeconds(0.3f);
            Send("up d");
            Until(() => Pos.y < -5f);
            Send("up w");
            Until(() => Pos.magnitude < 0.5f);

            // A tap hops; holding charges a higher jump.
            Send("tap space");
            float ollie = Hop();
            Send("down space");
            Engine.StepSeconds(0.8f);
            Send("up space");
            Assert.True(Hop() > ollie + 1.5f);
            Assert.InRange(ollie, 1f, 2.5f);

            // Shift beside Rail A: the balance shows, steering holds it across onto Rail B, Space
            // jumps off.
            Send("tap r", "down w", "down leftShift");
            Until(() => Skater.State == SkateState.Grind);
            Assert.Equal("Rail A", Skater.CurrentRail.name);
            Assert.Contains("BALANCE", Screen());
            Balance(true, () => Pos.z > 14f);
            Assert.Equal("Rail B", Skater.CurrentRail.name);
            Send("tap space");
            Assert.Equal(SkateState.Air, Skater.State);
            Assert.True(Skater.GetComponent<Rigidbody>().linearVelocity.y > 3f);

            // Leaning with the fall bails; R brings the skater back to the start.
            Send("tap r");
            Until(() => Skater.State == SkateState.Grind);
            Balance(false, () => false);
            Assert.Equal(SkateState.Bail, Skater.State);
            Send("up leftShift", "tap r");
            Assert.True(Pos.magnitude < 0.5f);

            // The quarter-pipe sends the skater back the way he came when W is let go.
            Until(() => Pos.z > 72f);
            Send("up w");
            Until(() => Skater.GetComponent<Rigidbody>().linearVelocity.z < -2f && Skater.Grounded);
            Assert.InRange(Pos.z, 70f, 78f);
        }

        [Fact]
        public void KeyboardAndGamepadDriveTheSameControls()
        {
            Enter();
            var controls = new (string key, string pad, Func<SkateInput, bool> seen)[]
            {
                ("w", "rightTrigger", i => i.throttle == 1f),
                ("s", "leftTrigger", i => i.brake == 1f),
                ("d", "leftStickX", i => i.steer == 1f),
                ("space", "buttonSouth", i => i.jumpPressed && i.jumpHeld),
                ("leftShift", "rightShoulder", i => i.grindHeld),
                ("q", "leftShoulder", i => i.manualHeld),
                ("u", "rightStickButton", i => i.grabHeld),
                ("j", "buttonWest", i => i.kickflipPressed),
                ("k", "buttonNorth", i => i.heelflipPressed),
                ("l", "buttonEast", i => i.shoveitPressed),
                ("r", "select", i => i.resetPressed),
            };
            foreach (var (key, pad, seen) in controls)
            {
                foreach (var (press, release) in new[] { ("down " + key, "up " + key), ($"pad {pad} 1", $"pad {pad} 0") })
                {
                    ConsoleHost.Send(press);
                    Engine.Step();
                    Assert.True(seen(Skater.Input), press);
                    ConsoleHost.Send(release);
                    Engine.Step();
                    Assert.False(seen(Skater.Input), release);
                }
            }

            // And the pad rides: the trigger pushes, the stick steers, the south button jumps.
            Send("pad rightTrigger 1", "pad leftStickX -1");
            Engine.StepSeconds(1f);
            Assert.True(Kmh() > 15);
            Assert.InRange(Skater.transform.eulerAngles.y, 200f, 350f);
            Send("pad buttonSouth 1", "pad buttonSouth 0");
            Assert.True(Hop() > 1f);
        }

        [Fact]
        public void TricksCallOutComboBanksAndBailLosesIt()
        {
            Enter();
            var paid = new List<(string name, int points)>();
            Score.TrickAdded += (n, p) => paid.Add((n, p));

            // Three flips in three hops are one combo, worth its points times three.
            foreach (var (key, callout) in new[] { ("j", "KICKFLIP"), ("k", "HEELFLIP"), ("l", "SHOVE-IT") })
            {
                Send("tap space", "tap " + key);
                Hop();
                Assert.Contains(callout, Screen());
            }
            Engine.StepSeconds(3f);
            Assert.Equal((200 + 200 + 150) * 3, Score.Total);
            Assert.Contains("1,650", Screen());

            // A flip still turning at the landing bails and loses the combo.
            Send("tap space", "tap j");
            Hop();
            Send("tap space");
            Engine.StepSeconds(0.6f);
            Send("tap k");
            Until(() => Skater.State == SkateState.Bail);
            Assert.Contains("COMBO LOST", Screen());
            Until(() => Skater.Grounded);

            // Held U in the air grabs.
            Send("tap space", "down u");
            Hop();
            Send("up u");
            Assert.Contains("GRAB", Screen());

            // From the start at speed: a manual, the gold rail at double points, then the kicker.
            Send("tap r", "down w");
            Engine.StepSeconds(1f);
            Send("down q");
            Engine.StepSeconds(1f);
            Send("up q");
            Assert.Contains("MANUAL", Screen());
            Until(() => Pos.z > 19f);
            Send("down leftShift");
            Until(() => Skater.State == SkateState.Grind);
            Until(() => Skater.State != SkateState.Grind);
            Send("up leftShift");
            Assert.Contains("GOLD RAIL", Screen());
            Assert.True(paid.Last().points > 200, "double points");
            Until(() => Pos.z > 50f);
            Hop();
            Assert.Contains("BIG AIR", Screen());
        }

        [Fact]
        public void SessionEndsWithResultsAndBestAndRestarts()
        {
            Enter();
            Send("tap space", "tap j");
            Engine.StepSeconds(122f);
            string results = Screen();
            Assert.Contains("TIME!", results);
            Assert.Contains("NEW BEST!", results);
            // The results' total, drawn under TIME!.
            Assert.Equal("200", Regex.Match(results, @"  TIME!\n.*  (\S+)\n").Groups[1].Value);

            Send("tap enter");
            Assert.Contains("2:00", Screen());
            Assert.Equal(0, Score.Total);

            // A new start of the program remembers the best.
            Engine.Reset();
            Enter();
            Engine.StepSeconds(121f);
            Assert.Contains("Best  200", Screen());
            Send("click " + At("Skate again"));
            Assert.False(Score.Finished);
            Assert.Contains("2:00", Screen());
        }

        [Fact]
        public void CameraFollowsBehindTheSkater()
        {
            Enter();
            Send("down w");
            Engine.StepSeconds(2f);
            Vector3 Where(string name)
            {
                var m = Regex.Match(Send("where " + name), @"position \(([-\d.]+), ([-\d.]+), ([-\d.]+)\)");
                float F(int i) => float.Parse(m.Groups[i].Value, CultureInfo.InvariantCulture);
                return new Vector3(F(1), F(2), F(3));
            }
            Vector3 behind = Where("Skater") - Where("Main Camera");
            Assert.InRange(behind.z, 3f, 7f);
            Assert.InRange(behind.y, -3f, -1.5f);

            // Turned right, the camera swings round behind the new heading.
            Send("down d");
            Engine.StepSeconds(0.5f);
            Send("up d");
            Engine.StepSeconds(2f);
            behind = Where("Skater") - Where("Main Camera");
            Vector3 heading = Skater.GetComponent<Rigidbody>().linearVelocity.normalized;
            Assert.True(Vector3.Dot(behind.normalized, heading) > 0.7f);
        }
    }
}
