using System;
using System.Linq;
using UnityEngine;
using Xunit;

namespace Skate.Tests
{
    /// <summary>The rigged skater and the world props, ridden from the console.</summary>
    public class PropsTests : World
    {
        static SkateController Skater => UnityEngine.Object.FindFirstObjectByType<SkateController>();
        static Transform Find(string name) => UnityEngine.Object.FindObjectsByType<Transform>(FindObjectsSortMode.None).First(t => t.name == name);
        static Transform[] Children<T>() where T : Component
        {
            var t = UnityEngine.Object.FindFirstObjectByType<T>().transform;
            return Enumerable.Range(0, t.childCount).Select(t.GetChild).ToArray();
        }

        /// <summary>Lets frames run until done holds, at most 20 s.</summary>
        static void Until(Func<bool> done)
        {
            for (int i = 0; i < 1200 && !done(); i++) Engine.Step();
            Assert.True(done());
        }

        /// <summary>Holds D until the skater, at rest at the start, faces back (-z).</summary>
        void TurnRound()
        {
            Send("down d");
            Engine.StepSeconds(2.95f);
            Send("up d");
        }

        [Fact]
        public void TheToysReactTrafficBailsAndAVehicleJumpedPays()
        {
            StartGame();
            Send("tap enter");
            float spinner = Find("Spinner").eulerAngles.y, water = Water();
            Vector3 boat = Find("Boat").position;

            // Cars that come back in at the street's end (x -30) keep apart in each lane and direction.
            var cars = Children<Traffic>().Where(c => c.name != "Motorbike" && c.position.x < 60f).ToArray();
            Assert.DoesNotContain(cars, a => cars.Any(b => b != a && Mathf.Abs(a.position.z - b.position.z) < 0.1f && Mathf.Abs(a.position.x - b.position.x) < 5f));

            // The camera at the start is near the plants: the wind sways them from frame to frame.
            Vector3 plant = Find("Plant1").eulerAngles;
            Engine.Step();
            Assert.NotEqual(plant, Find("Plant1").eulerAngles);

            // Path bikes start on the northern route (the southern one is too near the skater): one
            // on the southern route has come through the joint.
            Until(() => Children<PathBikes>().Any(b => b.position.z < -8f));

            // Back through the toys, and a stop in the street's second lane: a vehicle comes.
            TurnRound();
            Send("down w");
            Until(() => Skater.transform.position.z < -7f);
            Assert.NotEqual(Quaternion.identity, Find("Rocker").rotation);
            Until(() => Skater.transform.position.z < -31f);
            Send("up w", "down s");
            Until(() => Skater.State == SkateState.Bail);
            Assert.NotEqual(spinner, Find("Spinner").eulerAngles.y);
            Assert.NotEqual(Vector3.zero, Find("Swing").eulerAngles);

            // From the start again, across the street in one charged jump, when a car in the
            // second lane will pass under it (it reaches the line 3.2 s after the push).
            Send("up s", "tap r");
            TurnRound();
            Until(() => Children<Traffic>().Any(v => v.name != "Motorbike" && Mathf.Abs(v.position.z + 38.1f) < 0.3f && v.position.x > 65f && v.position.x < 70f));
            Send("down w");
            Engine.StepSeconds(1.7f);
            Send("down space");
            Engine.StepSeconds(0.8f);
            Send("up space", "up w");
            Until(() => Skater.Grounded);
            string screen = Send("down s", "screen");
            Assert.Matches(@"(TAXI|COP|SUV|MOTO) JUMP", screen);
            Assert.Equal(SkateState.Ground, Skater.State);
            Assert.NotEqual(boat, Find("Boat").position);
            Assert.NotEqual(water, Water());
        }

        static float Water() => Find("Water").GetComponent<Renderer>().material.GetTextureOffset(Shader.PropertyToID("_BaseMap")).x;

        [Fact]
        public void RiggedSkaterTurnsItsWheelsAndPosesEachState()
        {
            StartGame();
            Send("tap right", "tap enter");
            var pose = Skater.GetComponentInChildren<SkaterPose>();
            Assert.True(Skater.GetComponentInChildren<Animator>().avatar.isHuman);
            Assert.Equal(4, Skater.GetComponentInChildren<SkateboardModel>().WheelCount);
            string Where(string name) => Send("where " + name);
            string wheel = Where("WheelPivot");
            Engine.Step(30);
            Assert.Equal(wheel, Where("WheelPivot"));
            float ground = pose.Current.bend;

            // Onto Rail A: riding turns the wheels; the grind, the air off it and a bail (landing
            // mid-flip) each pose the body.
            Send("down w", "down leftShift");
            Until(() => Skater.State == SkateState.Grind);
            Assert.NotEqual(wheel, Where("WheelPivot"));
            Engine.Step(10);
            float grind = pose.Current.armLUp;
            Send("tap space", "up leftShift", "up w");
            Engine.Step(20);
            float air = pose.Current.bend;
            Until(() => Skater.Grounded);
            Send("tap space");
            Engine.Step(30);
            Send("tap j");
            Until(() => Skater.State == SkateState.Bail);
            Engine.Step(20);
            Assert.NotEqual(ground, air);
            Assert.NotEqual(grind, pose.Current.armLUp);
            Assert.NotEqual(ground, pose.Current.bend);
        }
    }
}
