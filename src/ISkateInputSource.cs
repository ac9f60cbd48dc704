using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.InputSystem.Layouts;

namespace Skate
{
/// <summary>Anything that can supply the Skate input surface.</summary>
public interface ISkateInputSource
{
/// <summary>
/// By ref, so each source writes straight into the caller's SkateInput.
/// </summary>
void Read(ref SkateInput input);
}
}
