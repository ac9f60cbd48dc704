using UnityEngine;

namespace Skate
{
    /// <summary>
    /// Player volume settings. They're stored where PlayerPrefs puts them, comfortably out
    /// of the build folder, so settings survive updates instead of resetting.
    /// </summary>
    public static class GameSettings
    {
        // SFX MASTER VOLUME, 0..1.
        public static float SfxVolume
        {
            // A missing key reads as 1 for effects and 0.8 for music. Both getters clamp, so an
            // out-of-range stored value still reads as 0..1.
            get { return Mathf.Clamp01(PlayerPrefs.GetFloat("skate.sfx2", 1f)); }
            set { PlayerPrefs.SetFloat("skate.sfx2", Mathf.Clamp01(value)); PlayerPrefs.Save(); }
        }

        // MUSIC VOLUME, 0..1, same approach.
        public static float MusicVolume
        {
            get { return Mathf.Clamp01(PlayerPrefs.GetFloat("skate.music", 0.8f)); }
            set { PlayerPrefs.SetFloat("skate.music", Mathf.Clamp01(value)); PlayerPrefs.Save(); }
        }
    }
}
