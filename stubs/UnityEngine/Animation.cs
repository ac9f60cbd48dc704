// Stand-in for Unity's animation, written for the skate game: Animator with a human Avatar and
// bones found by name under it, HumanPoseHandler that keeps the muscle values it is given, and
// HumanTrait's muscle names (those the skater's pose sets). There is no skinning; a pose is
// numbers.
using System;

namespace UnityEngine
{
    /// <summary>The human bones the game asks for; an Animator finds each by its name.</summary>
    public enum HumanBodyBones { LeftFoot = 5, RightFoot = 6, LeftToes = 19, RightToes = 20 }

    /// <summary>A rig description; only whether it is human matters here.</summary>
    public class Avatar : Object
    {
        /// <summary>True for a humanoid rig, whose bones and muscles can be asked for.</summary>
        public bool isHuman { get; set; }
    }

    /// <summary>Holds the avatar and finds its bones; it plays no clips.</summary>
    public class Animator : Behaviour
    {
        /// <summary>The rig this animator drives.</summary>
        public Avatar avatar { get; set; }
        /// <summary>Whether clips would move the root; kept, never used (no clips play).</summary>
        public bool applyRootMotion { get; set; }

        /// <summary>The transform under this one named as the bone (e.g. "LeftFoot"); null for a non-human avatar.</summary>
        public Transform GetBoneTransform(HumanBodyBones bone)
        {
            if (avatar == null || !avatar.isHuman) return null;
            return Find(transform, bone.ToString());
        }

        static Transform Find(Transform t, string name)
        {
            if (t.name == name) return t;
            for (int i = 0; i < t.childCount; i++)
            {
                var found = Find(t.GetChild(i), name);
                if (found != null) return found;
            }
            return null;
        }
    }

    /// <summary>A body pose in muscle space: one value in -1..1 per HumanTrait.MuscleName.</summary>
    public struct HumanPose
    {
        public float[] muscles;
    }

    /// <summary>Reads and writes a rig's pose. It keeps what it was last given; a new one starts at all zeros.</summary>
    public class HumanPoseHandler : IDisposable
    {
        readonly float[] _muscles = new float[HumanTrait.MuscleName.Length];

        /// <summary>A handler for the avatar whose bones lie under root.</summary>
        public HumanPoseHandler(Avatar avatar, Transform root) { }

        /// <summary>Fills pose with a copy of the kept values.</summary>
        public void GetHumanPose(ref HumanPose pose)
        {
            if (pose.muscles == null || pose.muscles.Length != _muscles.Length) pose.muscles = new float[_muscles.Length];
            Array.Copy(_muscles, pose.muscles, _muscles.Length);
        }

        /// <summary>Keeps a copy of the pose's values, each muscle clamped to -1..1.</summary>
        public void SetHumanPose(ref HumanPose pose)
        {
            for (int i = 0; i < _muscles.Length && pose.muscles != null && i < pose.muscles.Length; i++)
                _muscles[i] = Mathf.Clamp(pose.muscles[i], -1f, 1f);
        }

        /// <summary>Nothing to free.</summary>
        public void Dispose() { }
    }

    /// <summary>The humanoid muscle table.</summary>
    public static class HumanTrait
    {
        static readonly string[] _names =
        {
            "Spine Front-Back", "Spine Left-Right", "Chest Front-Back", "Chest Left-Right",
            "Left Upper Leg Front-Back", "Left Upper Leg In-Out", "Left Lower Leg Stretch", "Left Foot Up-Down",
            "Right Upper Leg Front-Back", "Right Upper Leg In-Out", "Right Lower Leg Stretch", "Right Foot Up-Down",
            "Left Shoulder Down-Up", "Left Arm Down-Up", "Left Arm Front-Back", "Left Forearm Stretch",
            "Right Shoulder Down-Up", "Right Arm Down-Up", "Right Arm Front-Back", "Right Forearm Stretch",
        };

        /// <summary>The muscle names, in the order of HumanPose.muscles (a fresh copy each call).</summary>
        public static string[] MuscleName => (string[])_names.Clone();
    }
}
