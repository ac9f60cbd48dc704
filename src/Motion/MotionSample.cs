namespace Skate.Motion
{
/// <summary>One motion reading from the phone.</summary>
public struct MotionSample
{
public float gx;
public float gy;
public float gz;
public float rx;
public float ry;
public float rz;
public float ax;
public float ay;
public float az;
/// <summary>
/// Filled in by MotionPacket.TryDecode from one line of a batch.
/// </summary>
public int sequence;
}
}
