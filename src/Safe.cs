using System;
using System.Collections.Generic;
using BepInEx.Logging;

namespace MenuScrollFix
{
    /// <summary>
    /// Everything Unity calls (callbacks, hooks, scene passes) goes through here so a bug in one
    /// place can never stop the game from opening its menus. Each site's first error is logged in
    /// full and repeats only at debug level; past a budget the plugin turns itself off and puts the
    /// original scroll values back.
    /// </summary>
    static class Safe
    {
        /// <summary>
        /// Counts errors from all sites together, not per site.
        /// </summary>
        public const int ErrorBudget = 25;

        /// <summary>
        /// A site's first error is logged in full; later ones for the same site name are logged at
        /// debug level.
        /// </summary>
        static readonly HashSet<string> LoggedSites = new HashSet<string>();
        static int _errors;
        static bool _tripping;

        public static ManualLogSource Log;
        public static Action OnTrip;

        public static bool Tripped { get; private set; }
        public static int ErrorCount => _errors;

        public static void Run(string site, Action action)
        {
            // After the trip, Run does nothing, and the generic form returns its fallback.
            if (Tripped || action == null) return;
            try { action(); }
            catch (Exception e) { Report(site, e); }
        }

        public static T Run<T>(string site, Func<T> func, T fallback)
        {
            if (Tripped || func == null) return fallback;
            try { return func(); }
            catch (Exception e) { Report(site, e); return fallback; }
        }

        public static void Report(string site, Exception e)
        {
            // Counted even when Log is null, so the budget still applies before logging is set up.
            _errors++;
            try
            {
                if (Log != null)
                {
                    if (LoggedSites.Add(site)) Log.LogError("Error in " + site + " (handled, menus unaffected): " + e);
                    else Log.LogDebug("Repeat error in " + site + ": " + e.GetType().Name + ": " + e.Message);
                }
            }
            catch { }

            // _tripping stops a Report raised during OnTrip from starting a second Trip.
            if (_errors >= ErrorBudget && !Tripped && !_tripping) Trip();
        }

        static void Trip()
        {
            _tripping = true;
            try
            {
                if (Log != null) Log.LogError("Too many errors (" + _errors + "). Restoring original scroll values and switching MenuScrollFix off until the game restarts.");
                if (OnTrip != null) OnTrip();
            }
            catch (Exception e)
            {
                try { if (Log != null) Log.LogError("Restore after error budget failed: " + e); } catch { }
            }
            finally
            {
                // Set in finally, so the plugin switches off even when the restore threw.
                Tripped = true;
                _tripping = false;
            }
        }

        internal static void ResetForTests()
        {
            LoggedSites.Clear();
            _errors = 0;
            Tripped = false;
            _tripping = false;
            OnTrip = null;
        }
    }
}
