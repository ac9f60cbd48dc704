namespace Skate
{
/// <summary>What a touchdown looked like: time in the air, deck angles and speed.</summary>
public struct LandingInfo
{
public float airTime;
public float upAngle;
public float sideAngle;
public float speed;
public bool bad;
}
}
