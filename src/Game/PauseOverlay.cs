using System;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SpellBrigadeCoopPause.Game
{
    /// A screen telling everyone the run is paused, on top of the game's own texts. Built at runtime
    /// as its own overlay canvas: a dimming veil, a big line and a small line. The texts use the
    /// font most of the game's active texts use, once one is found.
    internal static class PauseOverlay
    {
        /// The UI layer (5).
        const int UiLayer = 5;

        /// High enough to draw over the game's own canvases.
        const int SortingOrder = 30000;

        const float FontRetrySeconds = 2f;

        static GameObject _root;
        static Image _veil;
        static TextMeshProUGUI _big;
        static TextMeshProUGUI _small;
        static TMP_FontAsset _font;
        static float _nextFontTry;

        /// The texts last written, so unchanged ones are not written again every frame.
        static string _shownBig = "";
        /// <summary>
        /// These must match what the texts hold. Writing _big.text or _small.text anywhere else
        /// would let a later Show skip a needed update.
        /// </summary>
        static string _shownSmall = "";

        static readonly Color VeilColor = new Color(0f, 0f, 0f, 0.55f);
        static readonly Color TextColor = new Color(0.99f, 0.97f, 0.81f, 1f);

        public static void Hide()
        {
            // Only deactivated, so the next Show reuses the same canvas.
            if (_root != null && _root.activeSelf) { _root.SetActive(false); }
        }

        /// `accent` colours the big line; without it the line takes the default text colour.
        public static void Show(string big, string small, bool veil, Color? accent, float now)
        {
            // While creation fails, nothing is shown and every call retries. The error is logged
            // at most once a minute.
            if (!Ensure(now)) { return; }
            if (!_root.activeSelf) { _root.SetActive(true); }
            if (_veil.enabled != veil) { _veil.enabled = veil; }
            if (_shownBig != big) { _big.text = big; _shownBig = big; }
            if (_shownSmall != small) { _small.text = small; _shownSmall = small; }
            // Set on every call, since the accent can change while the text stays the same.
            _big.color = accent ?? TextColor;
            // Until the game's font is found, it is looked for again every FontRetrySeconds.
            if (_font == null && now >= _nextFontTry) { TryGameFont(now); }
        }

        static bool Ensure(float now)
        {
            if (_root != null) { return true; }
            try
            {
                ModLog.Step("PauseOverlay: creating the canvas");
                _root = new GameObject("SpellBrigadeCoopPause");
                _root.layer = UiLayer;
                // Kept across scene loads, so the overlay is built once per game.
                UnityEngine.Object.DontDestroyOnLoad(_root);
                var canvas = _root.AddComponent<Canvas>();
                canvas.renderMode = RenderMode.ScreenSpaceOverlay;
                canvas.sortingOrder = SortingOrder;
                var scaler = _root.AddComponent<CanvasScaler>();
                scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
                scaler.referenceResolution = new Vector2(1920, 1080);
                // Scaled by height alone against 1080. On a 1440-high screen the scale is 1.333,
                // so font size 160 draws at about 213.
                scaler.matchWidthOrHeight = 1f;

                var veil = new GameObject("Veil") { layer = UiLayer };
                veil.transform.SetParent(_root.transform, false);
                _veil = veil.AddComponent<Image>();
                _veil.color = VeilColor;
                _veil.raycastTarget = false;
                Stretch(_veil.rectTransform, Vector2.zero, Vector2.one);

                // The big line fills 45–75% of the screen height and the small one 20–45%, both
                // full width.
                _big = NewText("Big", 160f, new Vector2(0f, 0.45f), new Vector2(1f, 0.75f));
                _small = NewText("Small", 40f, new Vector2(0f, 0.2f), new Vector2(1f, 0.45f));
                TryGameFont(now);
                // Built hidden; Show turns it on.
                _root.SetActive(false);
                ModLog.Step("PauseOverlay: canvas created");
                return true;
            }
            catch (Exception e)
            {
                ModLog.ErrorThrottled("overlay", e, now, 60f);
                // A half-built canvas is destroyed so the next call starts over.
                if (_root != null) { UnityEngine.Object.Destroy(_root); }
                _root = null;
                return false;
            }
        }

        static TextMeshProUGUI NewText(string name, float size, Vector2 anchorMin, Vector2 anchorMax)
        {
            var go = new GameObject(name) { layer = UiLayer };
            go.transform.SetParent(_root.transform, false);
            var t = go.AddComponent<TextMeshProUGUI>();
            t.fontSize = size;
            t.color = TextColor;
            t.alignment = TextAlignmentOptions.Center;
            t.textWrappingMode = TextWrappingModes.NoWrap;
            // Long lines run past the screen edges instead of wrapping. With rich text off, tags
            // in a message show as typed.
            t.overflowMode = TextOverflowModes.Overflow;
            t.richText = false;
            t.raycastTarget = false;
            // The outline keeps the text readable over a bright level.
            t.outlineWidth = 0.15f;
            t.outlineColor = new Color32(0, 0, 0, 255);
            Stretch(t.rectTransform, anchorMin, anchorMax);
            return t;
        }

        static void Stretch(RectTransform rt, Vector2 anchorMin, Vector2 anchorMax)
        {
            rt.anchorMin = anchorMin;
            rt.anchorMax = anchorMax;
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;
        }

        static void TryGameFont(float now)
        {
            // Set before the search, so a failed search and an empty one both wait before the next
            // try.
            _nextFontTry = now + FontRetrySeconds;
            try
            {
                // Fonts are counted by their native pointer.
                Il2CppArrayBase<TextMeshProUGUI> all = UnityEngine.Object.FindObjectsOfType<TextMeshProUGUI>();
                // One font can come back as different managed wrappers, but the native pointer is
                // the same for all of them.
                var count = new System.Collections.Generic.Dictionary<IntPtr, (TMP_FontAsset Font, int Texts)>();
                foreach (TextMeshProUGUI t in all)
                {
                    // The overlay's own texts and inactive ones are left out, so only the game's
                    // visible texts count.
                    if (t == null || !t.isActiveAndEnabled || t == _big || t == _small) { continue; }
                    TMP_FontAsset f = t.font;
                    if (f == null) { continue; }
                    // A font not seen yet leaves c at its default, so its count starts at 1.
                    count.TryGetValue(f.Pointer, out var c);
                    count[f.Pointer] = (f, c.Texts + 1);
                }
                // With no active game text, _font stays null and Show looks again after
                // FontRetrySeconds.
                if (count.Count == 0) { return; }
                // The font most active texts use: the game's main font.
                _font = count.Values.OrderByDescending(c => c.Texts).First().Font;
                if (_big != null) { _big.font = _font; }
                if (_small != null) { _small.font = _font; }
                ModLog.Info($"Pause text uses the game's font '{_font.name}'.");
            }
            catch (Exception e)
            {
                // After an exception, the next try waits 30 s instead of FontRetrySeconds.
                _nextFontTry = now + 30f;
                ModLog.ErrorThrottled("font", e, now, 60f);
            }
        }
    }
}
