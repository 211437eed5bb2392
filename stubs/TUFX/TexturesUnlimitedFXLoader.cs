// Stand-in for the TUFX post-processing add-on's loader: the non-public singleton and profile switch
// that TryActivateTufxGlitch (src/EntityTracker.SettingsAndEncounters.cs) reaches by reflection.
using UnityEngine;

namespace TUFX
{
    [KSPAddon(KSPAddon.Startup.Instantly, true)]
    public class TexturesUnlimitedFXLoader : MonoBehaviour
    {
        private static TexturesUnlimitedFXLoader INSTANCE;

        /// <summary>The profile in use, for the host to print.</summary>
        public static string CurrentProfile { get; private set; }

        private void Awake()
        {
            INSTANCE = this;
            CurrentProfile = null;
        }

        private void SetCurrentProfile(string profileName)
        {
            CurrentProfile = profileName;
        }
    }
}
