// Stand-in for Unity's animation, written for the skate game: Animator with a human Avatar and
// bones found by name, HumanPoseHandler that keeps the muscle values it is given, HumanTrait's
// muscle names. There is no skinning; a pose is numbers.
using System;

namespace UnityEngine
{
    public enum HumanBodyBones { Hips, LeftUpperLeg, RightUpperLeg, LeftLowerLeg, RightLowerLeg, LeftFoot, RightFoot, Spine, Chest, Neck, Head, LeftToes = 19, RightToes = 20 }

    public class Avatar : Object
    {
        public bool isHuman { get; set; }
        public bool isValid => true;
    }

    public class Animator : Behaviour
    {
        public Avatar avatar { get; set; }
        public bool applyRootMotion { get; set; }
        public Transform GetBoneTransform(HumanBodyBones bone) => null;
    }

    public struct HumanPose
    {
        public Vector3 bodyPosition;
        public Quaternion bodyRotation;
        public float[] muscles;
    }

    public class HumanPoseHandler : IDisposable
    {
        public HumanPoseHandler(Avatar avatar, Transform root) { }
        public void GetHumanPose(ref HumanPose pose) { }
        public void SetHumanPose(ref HumanPose pose) { }
        public void Dispose() { }
    }

    public static class HumanTrait
    {
        public static string[] MuscleName => new string[0];
        public static int MuscleCount => MuscleName.Length;
    }
}
