namespace Lotr.Updater.Core
{
    /// <summary>Hardware or software rendering for this start, and why.</summary>
    public sealed class RenderDecision
    {
        /// <summary>Render in software.</summary>
        public bool Software { get; set; }

        /// <summary>Save the choice (render-software.txt) so later starts keep it.</summary>
        public bool Persist { get; set; }

        /// <summary>Why, for the log and the saved file.</summary>
        public string Reason { get; set; }
    }

    /// <summary>
    /// Chooses the render mode before the first window: a bad video driver can hide the window
    /// entirely, and software rendering is the way back onto it.
    /// </summary>
    public static class RenderModePolicy
    {
        /// <summary>
        /// Safe mode and the environment variable decide for this start only; a saved choice is
        /// kept; a pending marker left by a start that never drew its first frame turns software
        /// rendering on and saves it.
        /// </summary>
        public static RenderDecision Decide(bool safeMode, string envSoftwareRender, bool softwareChoiceFileExists, bool pendingRenderFileExists)
        {
            if (safeMode) return new RenderDecision { Software = true, Reason = "safe mode (--safe-mode)" };
            var env = envSoftwareRender?.Trim();
            if (env == "1" || string.Equals(env, "true", System.StringComparison.OrdinalIgnoreCase))
                return new RenderDecision { Software = true, Reason = "LOTR_SOFTWARE_RENDER=" + env };
            // An explicit "0" is the way to try the graphics card again without deleting the file.
            if (env == "0" || string.Equals(env, "false", System.StringComparison.OrdinalIgnoreCase))
                return new RenderDecision { Software = false, Reason = "LOTR_SOFTWARE_RENDER=" + env };
            if (softwareChoiceFileExists) return new RenderDecision { Software = true, Reason = "chosen earlier (render-software.txt)" };
            if (pendingRenderFileExists)
                return new RenderDecision { Software = true, Persist = true, Reason = "the previous start never showed its window" };
            return new RenderDecision { Software = false, Reason = "default" };
        }
    }
}
