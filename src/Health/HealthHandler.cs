/*
 * Speaks the player's health from a bound UI page, reading the values from static fields of the
 * interpreted UIHPManager. OnEnabled binds a page only when it is the manager's current health bar
 * view. Alpha, activity and focus callbacks then mark a read as pending, and CompletePendingRead
 * speaks the text only when it differs from the last snapshot. The shortcut forces a repeated
 * read. The entry points that read game state run through Guard, which after the first exception
 * resets the binding and disables the handler for good.
 */
using System;
using ILRuntime.Runtime.Enviorment;
using ILRuntime.Runtime.Intepreter;
using UnityEngine;
using UnityEngine.UI;
using BelbeMex.Speech;
using BelbeMex.SystemUi;
using BelbeMex.Localization;
using BelbeMex.Story;

namespace BelbeMex.Health
{
    // Reads HP from UIHPManager and requires its child Image slots to match the HP state.
    internal sealed class HealthHandler
    {
        private readonly TolkSpeech _speech;
        private readonly Action<string> _log;
        private readonly bool _diagnostics;
        private BaseView? _page;
        private CanvasGroup? _group, _heads;
        /// <summary>
        /// Set by the visibility callbacks and cleared when a read runs or Stop is called.
        /// </summary>
        private bool _pending;
        /// <summary>
        /// Latched true by Guard and never cleared, not even by Reset.
        /// </summary>
        private bool _failed;
        /// <summary>
        /// Caps diagnostic log lines at 64 for the handler's lifetime.
        /// </summary>
        private int _traces;
        /// <summary>
        /// Last spoken text, compared so that unchanged health is not announced again; empty means
        /// nothing to compare.
        /// </summary>
        private string _snapshot = string.Empty;
        internal HealthHandler(TolkSpeech speech, Action<string> log, bool diagnostics) { _speech = speech; _log = log; _diagnostics = diagnostics; }
        internal void OnEnabled(BaseView page) => Guard(() =>
        {
            // Binds only the view whose viewModel is the same native object as
            // UIHPManager.healthBar; other BaseView instances are ignored.
            if (page.viewModel == null || UiAccess.StaticValue("HotFix_Project.UIHPManager", "healthBar")?.Pointer != page.viewModel.Pointer) return;
            _page = page; _group = page.bgGroup; _heads = UiAccess.StaticValue("HotFix_Project.UIHPManager", "healHeadRoot")?.TryCast<CanvasGroup>();
        });
        internal void OnDisabled(BaseView page) { if (_page?.Pointer == page.Pointer) Reset(); }
        /// <summary>
        /// Queues a read when the background reaches full alpha, or when the heal-head group
        /// becomes fully hidden or fully shown; intermediate fade steps are ignored.
        /// </summary>
        internal void OnAlphaChanged(CanvasGroup group, float value)
        { if ((_group?.Pointer == group.Pointer && value >= 1f) ||
            (_heads?.Pointer == group.Pointer && (value == 0f || value == 1f))) _pending = true; }
        internal void OnActiveChanged(GameObject obj)
        { if (_page && obj && obj.Pointer == _page.gameObject.Pointer) _pending = true; }
        // View.Show only makes BaseView visible. Fading is separate, so require both to be visible.
        internal bool ControlsAvailable => !_failed && Visible;
        private bool Visible => Application.isFocused && UiAccess.Active(_page) && _page!.viewModel != null
            && _group && _group!.alpha > 0f && UiAccess.Shown(_group.transform)
            && UiAccess.StaticValue("HotFix_Project.UIHPManager", "healthBar")?.Pointer == _page.viewModel!.Pointer;
        private string Current()
        {
            var scene = UiAccess.StaticValue("HotFix_Project.SceneManager", "instance");
            // Returns empty during a scene change so nothing is spoken mid-transition; a missing
            // IsChangeScene field throws and, through Guard, disables the handler.
            if (scene == null || (UiAccess.Value(scene, "IsChangeScene") ?? throw new InvalidOperationException("Missing health scene boundary")).Unbox<bool>()) return string.Empty;
            var loading = UiAccess.StaticValue("HotFix_Project.SceneLoadingScreenManager", "LoadingView")?.TryCast<GameObject>();
            if (loading && loading!.activeInHierarchy) return string.Empty;
            var current = (UiAccess.StaticValue("HotFix_Project.UIHPManager", "currentHP") ?? throw new InvalidOperationException("Missing current health")).Unbox<int>();
            var max = (UiAccess.StaticValue("HotFix_Project.UIHPManager", "maxHP") ?? throw new InvalidOperationException("Missing maximum health")).Unbox<int>();
            var slots = UiAccess.Members(UiAccess.Value(_page!, "allHealObj"));
            // The text is used only when the slot count equals maxHP and exactly the first
            // currentHP Image slots are enabled. For example, 3 of 5 needs slots 0 to 2 enabled
            // and 3 to 4 disabled; any other pattern returns empty.
            if (max <= 0 || current < 0 || current > max || slots.Count != max) return string.Empty;
            for (int i = 0; i < slots.Count; i++) if (slots[i].TryCast<Image>() is not Image image || !image || image.enabled != i < current) return string.Empty;
            var text = string.Format(Loc.Get("PlayerHealth"), current, max);
            var iterator = UiAccess.Value(_page!, "preHealEffectIE");
            // When a preview iterator exists, its preCount above zero appends the cost clause,
            // joined with a full-width semicolon.
            if (iterator != null && (UiAccess.Value(
                (iterator.TryCast<ILTypeInstance>() ??
                    iterator.TryCast<CrossBindingAdaptorType>()?.ILInstance) ??
                    throw new InvalidOperationException("Unknown health cost preview iterator"),
                "preCount") ?? throw new InvalidOperationException("Missing health cost preview")).Unbox<int>() is int cost and > 0) text = StoryText.Join(new[] { text, string.Format(Loc.Get("PlayerHealthCost"), cost) }, "；");
            return text;
        }
        private void Read(bool repeat)
        {
            if (!Visible) return;
            // An automatic read stays silent on empty text, while a repeated read announces that
            // health is unavailable.
            if (Current() is not { Length: > 0 } text) { if (repeat) _speech.Speak(Loc.Get("HealthUnavailable"), true); return; }
            // Automatic reads skip text that matches the snapshot.
            if (!repeat && _snapshot == text) return;
            _snapshot = text; _speech.Speak(text, repeat);
            if (_diagnostics && _traces++ < 64) _log($"HEALTH_READ owner={_page!.GetInstanceID()} repeat={repeat} length={text.Length}");
        }
        internal void CompletePendingRead() { if (!_pending || _failed) return; Guard(() => { _pending = false; Read(false); }); }
        internal bool OnShortcut()
        {
            bool handled = false;
            Guard(() => { if (Visible && !UiAccess.KeyReserved(KeyCode.H, null)) { handled = true; _pending = false; Read(true); } });
            return handled;
        }
        /// <summary>
        /// Records the current text as the snapshot, so the next automatic read does not
        /// re-announce the speech that was just cut off.
        /// </summary>
        internal void Stop() => Guard(() => { _pending = false; _speech.Stop(); if (Visible) _snapshot = Current(); });
        /// <summary>
        /// Regaining focus with a bound page queues a read; losing focus clears any queued read.
        /// </summary>
        internal void OnFocusChanged(bool focused) => _pending = focused && _page;
        internal void Reset() { _page = null; _group = _heads = null; _pending = false; _snapshot = string.Empty; }
        private void Guard(Action action)
        {
            if (_failed) return;
            try { action(); } catch (Exception exception) { _failed = true; Reset(); _log($"HEALTH_DISABLED_AFTER_ERROR {exception}"); _speech.Speak(Loc.Get("HealthFailed"), false); }
        }
    }
}
