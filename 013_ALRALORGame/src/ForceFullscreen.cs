using System;
using UnityEngine;

namespace ALRALOR.Game
{
    /// <summary>Runtime visual startup policy for the player presentation.</summary>
    public static class ForceFullscreen
    {
        /// <summary>True when the launch options set the screen mode or size explicitly.</summary>
        public static bool HasExplicitScreenOptions(string[] arguments)
        {
            // Each option reads the following argument, so the last argument alone is never an
            // option; fullscreen must be exactly 0 or 1 and sizes must be positive integers.
            for (int i = 0; i + 1 < arguments.Length; i++)
            {
                string option = arguments[i];
                if (option == "-screen-fullscreen" && (arguments[i + 1] == "0" || arguments[i + 1] == "1")) return true;
                if ((option == "-screen-width" || option == "-screen-height") &&
                    int.TryParse(arguments[i + 1], out int size) && size > 0) return true;
            }
            return false;
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void Apply()
        {
            // Without explicit launch options, use a fullscreen window at the
            // display's native resolution.
            if (HasExplicitScreenOptions(Environment.GetCommandLineArgs())) return;
            // systemWidth and systemHeight are the display's native size, independent of the
            // current window size.
            int width = Display.main.systemWidth;
            int height = Display.main.systemHeight;
            Screen.SetResolution(width, height, FullScreenMode.FullScreenWindow);
        }
    }
}
