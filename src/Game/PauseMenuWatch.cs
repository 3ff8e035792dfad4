using System;
using Il2CppInterop.Runtime;
using UnityEngine;

namespace SpellBrigadeCoopPause.Game
{
    /// Watches the game's own Escape menu (PauseMenuManager), so opening and closing it can drive the
    /// co-op pause. The menu itself is left alone; this only reads whether it is open.
    internal static class PauseMenuWatch
    {
        const float LookSeconds = 2f;

        static PauseMenuManager _menu;
        static float _nextLook;

        static bool _open;

        /// True while the game's own Escape menu is open.
        public static bool IsOpen => _open;

        /// Finds the menu once per LookSeconds until it shows up, then checks it for a change. Returns
        /// +1 when the menu went from closed to open, -1 when it went from open to closed, 0 otherwise.
        public static int Update(float now)
        {
            bool open = false;
            try
            {
                // The search runs only while the menu is unknown, and at most once every
                // LookSeconds. It includes inactive objects, so a menu whose object is disabled is
                // still found.
                if (_menu == null && now >= _nextLook)
                {
                    _nextLook = now + LookSeconds;
                    ModLog.StepOnce("menu-find", "first PauseMenuManager lookup");
                    var menus = UnityEngine.Object.FindObjectsOfType(Il2CppType.Of<PauseMenuManager>(), true);
                    if (menus != null && menus.Length > 0)
                    {
                        _menu = menus[0]?.TryCast<PauseMenuManager>();
                        if (_menu != null) { ModLog.InfoOnce("menu-found", "Found the game's Escape menu."); }
                    }
                }
                open = _menu != null && _menu.IsOpen;
            }
            catch (Exception e)
            {
                // Dropped so it is searched for again. Open stays false, so a menu that was open
                // at that moment reports -1.
                _menu = null;
                ModLog.ErrorThrottled("menu", e, now, 60f);
            }

            // Only transitions are reported: a first call with the menu closed returns 0.
            if (open == _open) { return 0; }
            _open = open;
            return open ? 1 : -1;
        }
    }
}
