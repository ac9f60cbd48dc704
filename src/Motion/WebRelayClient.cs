/*
 * Holds relay status as read-only properties: room code, pad URL, a direct flag and a message
 * count.
 */
using UnityEngine;

namespace Skate.Motion
{
[RequireComponent(typeof(MotionReceiver))]
public class WebRelayClient : MonoBehaviour
{
const string RoomAlphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";

public int Messages { get; private set; }

public string Room { get; private set; } = "";
public string PadUrl { get; private set; } = "";
public bool Direct { get; private set; }
}
}
