using UnityEngine;

namespace Skate
{
    /// <summary>Marks a playable skate ramp; bikes treat it as an obstacle rather than a road.</summary>
    public class Ramp : MonoBehaviour
    {
        /// <summary>A rough surface (like the fallen king): short hops on it never count as a bad landing.</summary>
        [Tooltip("A rough surface (like the fallen king): short hops on it never count as a bad landing.")]
        public bool forgiving;
    }
}
