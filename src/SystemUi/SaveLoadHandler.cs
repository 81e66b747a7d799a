/*
 * Tracks the single SaveLoadView page and speaks its title and the focused save slot through Tolk.
 * Native callbacks never speak directly; they only call Schedule, which sets a pending flag, and
 * CompletePendingRead later does one read if the page is Ready, the game has focus and no popup
 * sits on top. A snapshot of slot instance id plus description stops the same slot being repeated,
 * and _header stops the title being repeated. Any exception inside Guard disables the handler for
 * the rest of the session.
 */
using System;
using System.Linq;
using DG.Tweening;
using Lucky.Kmbj.Script;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using BelbeMex.Localization;
using BelbeMex.Speech;
using BelbeMex.Story;

namespace BelbeMex.SystemUi;

// SaveLoadView retains Header/Body/EmptyTips/SaveItem instances while its root
// object is inactive. Native patches collect candidate callbacks; the read only
// happens once the page is back at its original position and shown.
internal sealed partial class SaveLoadHandler
{
    internal SaveLoadHandler(TolkSpeech speech, Action<string> log, bool diagnostics)
    {
        _speech = speech;
        _log = log;
        _diagnostics = diagnostics;
    }

    internal bool IsActive => UiAccess.Active(_page);

    /// <summary>
    /// Ready stays false while Body is away from its stored originPosition or hidden, so reads
    /// scheduled during the slide-in tween are dropped until a later callback lands once it
    /// settles.
    /// </summary>
    private bool Ready =>
        IsActive && _body && UiAccess.AtOriginalPosition(_page!, _body!, "originPosition") && UiAccess.Shown(_body!.transform);

    internal void OnEnabled(BaseView view) => Guard(() =>
    {
        if (UiAccess.Script(view) != "SaveLoadView")
        {
            return;
        }
        _page = view;
        _body = UiAccess.Binding<RectTransform>(view, "Body");
        // Until a header has been spoken, announcements queue behind other speech rather than
        // cutting it off.
        _automatic = _header.Length == 0;
        Schedule(automatic: true);
    });

    internal void OnDisabled(BaseView view) => Guard(() =>
    {
        // Only the tracked page resets state; native pointers are compared rather than managed
        // references.
        if (_page?.Pointer == view.Pointer)
        {
            Reset();
        }
    });

    internal void OnPositionChanged(Transform body) => Guard(() =>
    {
        if (_body?.Pointer == body.Pointer)
        {
            Schedule(automatic: true);
        }
    });

    internal void OnTextChanged(Component text) => Guard(() =>
    {
        if (IsActive && text && text.transform.IsChildOf(_page!.transform))
        {
            Schedule(automatic: true);
        }
    });

    internal void OnActiveChanged(GameObject target) => Guard(() =>
    {
        if (IsActive && target && target.transform.IsChildOf(_page!.transform))
        {
            Schedule(automatic: true);
        }
    });

    internal void OnSelectionChanged(EventSystem system) => Guard(() =>
    {
        // While a popup such as a delete confirmation covers the page, PopupHandler owns speech.
        if (!Ready || (Plugin.Instance?.Popups?.IsActive ?? false))
        {
            return;
        }

        var current = system.currentSelectedGameObject;
        if (current && ItemView(current) is not null)
        {
            // A user focus move is non-automatic and interrupts speech, except while a restore is
            // pending.
            Schedule(automatic: _restore);
        }
    });

    /// <summary>
    /// The save slot holding this object: the nearest view between it and the page that binds a
    /// slot button. Null outside the page or outside any slot.
    /// </summary>
    private BaseView? ItemView(GameObject target)
    {
        if (!IsActive || !target || !target.transform.IsChildOf(_page!.transform))
        {
            return null;
        }
        // The walk stops at the page root, and the first BaseView found decides: it counts as a
        // slot only if it binds itemBtn, so a nested non-slot view yields null.
        for (var node = target.transform; node && node.Pointer != _page.transform.Pointer; node = node.parent)
        {
            var view = node.GetComponent<BaseView>();
            if (view)
            {
                return UiAccess.Binding<Button>(view, "itemBtn") ? view : null;
            }
        }
        return null;
    }

    private string Description(BaseView item)
    {
        // The exception escapes to Guard, which disables the handler.
        var value = UiAccess.Value(item, "slot") ?? throw new InvalidOperationException("Save slot is unavailable");
        var slot = value.Unbox<int>();
        // SlotKeys has 11 entries, index 0 for the automatic slot, so slot 11 or -1 throws.
        if (slot < 0 || slot >= SlotKeys.Length)
        {
            throw new InvalidOperationException($"Unexpected native save slot: {slot}");
        }

        var slotName = UiAccess.GameText(SlotKeys[slot]);
        var file = UiAccess.Label(item, "fileNameText");
        var empty = UiAccess.Label(item, "noSaveText");
        var saved = UiAccess.Label(item, "fileTimeText");
        // Empty slots keep native noSaveText visible for sighted players; insert
        // the same text into the speech payload.
        var description = StoryText.Join(new[] { slotName, file.Length > 0 ? file : empty, saved }, "，");
        // Reached only when slot name, file or empty text, and time are all empty.
        if (description.Length == 0)
        {
            description = Loc.Get("MissingControlLabel");
        }

        var delete = UiAccess.Binding<Button>(item, "deleteBtn");
        // A visible delete button wraps the description in the DeleteSaveAction format.
        return delete && delete!.gameObject.activeInHierarchy
            ? string.Format(Loc.Get("DeleteSaveAction"), description)
            : description;
    }

    private void Schedule(bool automatic)
    {
        _pending = true;
        // While _header is empty every read counts as automatic; for example, Schedule(automatic:
        // false) before the title is spoken still yields _automatic true.
        _automatic = _header.Length == 0 || automatic;
    }

    internal void OnModalClosed() => Guard(() =>
    {
        // Leaving the delete confirmation returns to this retained page. It may be
        // unchanged, so force the restore/read path instead of waiting for a patch.
        if (IsActive && !(Plugin.Instance?.Popups?.IsActive ?? false))
        {
            _restore = true;
            _snapshot = string.Empty;
            Schedule(automatic: true);
        }
    });

    internal void CompletePendingRead()
    {
        if (!_pending)
        {
            return;
        }
        Guard(() =>
        {
            _pending = false;
            if (!Ready || !Application.isFocused || (Plugin.Instance?.Popups?.IsActive ?? false))
            {
                return;
            }

            var current = EventSystem.current?.currentSelectedGameObject;
            BaseView? item = current ? ItemView(current!) : null;
            // Restore path: if nothing in a slot is focused, reselect the last spoken slot button,
            // provided it still lies inside a slot of this page.
            if (item is null && _restore && _lastButton && ItemView(_lastButton!.gameObject) is { } restored)
            {
                _lastButton.Select();
                current = _lastButton.gameObject;
                item = restored;
            }
            // Cleared only after passing the Ready check, so a restore survives reads attempted
            // while the page is not ready.
            _restore = false;
            if (item is null)
            {
                return;
            }

            var header = UiAccess.Label(_page!, "TitleText");
            // The title is spoken only when it changed and is non-empty, queued behind current
            // speech.
            if (header != _header && header.Length > 0)
            {
                _header = header;
                _speech.Speak(header, interrupt: false);
            }

            // Empty slots still have a native button and an important noSaveText label.
            var description = Description(item);
            var snapshot = item.GetInstanceID() + ":" + description;
            // Same slot with the same description stays silent; shortcut, modal close and focus
            // return clear _snapshot to force a re-read.
            if (_snapshot == snapshot)
            {
                return;
            }

            _lastButton = UiAccess.Binding<Button>(item, "itemBtn");
            _snapshot = snapshot;
            Trace($"SAVE_LOAD_READ owner={_page!.GetInstanceID()} item={item.GetInstanceID()} automatic={_automatic} label_length={description.Length}");
            _speech.Speak(description, interrupt: !_automatic);
        });
    }

    internal bool OnShortcut(bool repeat, bool stop)
    {
        var handled = false;
        Guard(() =>
        {
            if (!Ready || (Plugin.Instance?.Popups?.IsActive ?? false) || !Application.isFocused || !(repeat || stop))
            {
                return;
            }

            handled = true;
            if (stop)
            {
                _pending = false;
                _speech.Stop();
                return;
            }

            // A repeat forces a fresh, interrupting read of the current slot, unless no header has
            // been spoken yet.
            _snapshot = string.Empty;
            Schedule(automatic: false);
            CompletePendingRead();
        });
        return handled;
    }

    internal void OnFocusChanged(bool focused) => Guard(() =>
    {
        if (!focused)
        {
            // A read pending when focus is lost is dropped rather than spoken later.
            _pending = false;
            if (IsActive)
            {
                _speech.Stop();
            }
        }
        else if (IsActive)
        {
            // On focus return the restore path reselects the last slot if focus was lost
            // meanwhile.
            _restore = true;
            _snapshot = string.Empty;
            Schedule(automatic: true);
        }
    });

    internal void Reset()
    {
        _page = null;
        _body = null;
        _lastButton = null;
        // _failed and _traceCount are kept, so a disabled handler stays disabled and the trace cap
        // persists.
        _pending = _restore = false;
        _header = _snapshot = string.Empty;
    }

    // Bound pathological repeats without writing every UI callback to the log.
    private void Trace(string text)
    {
        // At most 144 trace lines are logged per session.
        if (_diagnostics && _traceCount++ < 144)
        {
            _log(text);
        }
    }

    private void Guard(Action action)
    {
        if (_failed)
        {
            return;
        }
        try
        {
            action();
        }
        catch (Exception exception)
        {
            // After the first failure every later Guard call returns at the _failed check.
            _failed = true;
            Reset();
            _log($"SAVE_LOAD_DISABLED_AFTER_ERROR {exception}");
            _speech.Speak(Loc.Get("SaveLoadFailed"), interrupt: false);
        }
    }

    /// <summary>
    /// Indexed directly by the native slot value checked in Description.
    /// </summary>
    private static readonly string[] SlotKeys = {
        "aotuSaveSlot", "saveSlotOne", "saveSlotTwo", "saveSlotThree", "saveSlotFour", "saveSlotFive",
        "saveSlotSix", "saveSlotSeven", "saveSlotEight", "saveSlotNine", "saveSlotTen"
    };

    private readonly TolkSpeech _speech;
    private readonly Action<string> _log;
    private readonly bool _diagnostics;
    private BaseView? _page;
    private RectTransform? _body;
    /// <summary>
    /// Item button of the last spoken slot, used by the restore path.
    /// </summary>
    private Button? _lastButton;
    private bool _pending;
    /// <summary>
    /// Set by modal close or focus return to allow reselecting _lastButton.
    /// </summary>
    private bool _restore;
    private bool _failed;
    private int _traceCount;
    /// <summary>
    /// When true, the slot read is queued instead of interrupting current speech.
    /// </summary>
    private bool _automatic = true;
    private string _header = string.Empty;
    /// <summary>
    /// Instance id and description of the last spoken slot.
    /// </summary>
    private string _snapshot = string.Empty;
}
