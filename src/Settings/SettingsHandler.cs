/*
 * Gives spoken feedback for a settings page: it attaches when a BaseView whose script name marks
 * it as the settings page is enabled, copies the page's named Unity objects into a lookup, and
 * subscribes to the virtual controller's confirm events. Once the page's canvas group is fully
 * opaque, it builds an ordered list of supported controls and flags a pending read. The selection,
 * value, focus and alpha callbacks mostly just set flags or move the selection, and the actual
 * speaking happens later when CompletePendingRead is called from outside. Every entry point runs
 * through Guard, so the first exception resets all state and turns the handler off for good.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using BasicFunction;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes;
using ILRuntime.Runtime.Intepreter;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using BelbeMex.Localization;
using BelbeMex.Speech;
using BelbeMex.Story;

namespace BelbeMex.Settings;

internal sealed class SettingsHandler
{
    private static readonly Regex RichTags = new("<[^>]*>", RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Maps a control's binding name to the bindings whose text forms its spoken label, in reading
    /// order. A shared group caption comes first, so fullScreenToggle is read as screenSetLabel and
    /// then fullScreenToggleLabel. Describe stops at the first entry whose binding is the control.
    /// </summary>
    private static readonly Dictionary<string, string[]> Labels = new(StringComparer.Ordinal)
    {
        ["resolutionDropdown"] = ["resolutionLabel"],
        ["languageDropdown"] = ["languageSetLabel"],
        ["FPSDropdown"] = ["fpsSettingText"],
        ["volumeSlider"] = ["volumnLabel"],
        ["effectVolumeSlider"] = ["effectVolumeLabel"],
        ["dupValumeSlieder"] = ["dupVolumeText"],
        ["fullScreenToggle"] = ["screenSetLabel", "fullScreenToggleLabel"],
        ["windowModeToggle"] = ["screenSetLabel", "windowToggleLabel"],
        ["fullPlayDup"] = ["playOrNotDupText", "fullNoneShowMuteVoiceText"],
        ["windowNoneDup"] = ["playOrNotDupText", "windowShowMuteVoiceText"],
        ["yToggle"] = ["cloudSaveLabel", "useCloudSaveToggleLabel"],
        ["nToggle"] = ["cloudSaveLabel", "unuseCloudSaveToggleLabel"],
        ["lowQualityToggle"] = ["qualityLabel", "lowQualityToggleLabel"],
        ["middleQualityToggle"] = ["qualityLabel", "middleQualityToggleLabel"],
        ["highQualityToggle"] = ["qualityLabel", "highQualityToggleLabel"],
        ["operationTipsBtn"] = ["operationTipsLbabel"],
        ["productionTeamBtn"] = ["developGroupLabel"],
        ["resetGameBtn"] = ["resetLabel"],
        ["developersMessageBtn"] = ["developersMessageText"],
    };

    private readonly TolkSpeech _speech;
    private readonly Action<string> _log;
    private readonly bool _diagnostics;
    /// <summary>
    /// Filled from the page's custom variables in OnEnabled and cleared in Reset; it only holds
    /// entries with a live Unity object.
    /// </summary>
    private readonly Dictionary<string, UnityEngine.Object> _bindings = new(StringComparer.Ordinal);
    /// <summary>
    /// Navigation order used by OnBrowse: supported controls in hierarchy order, then the confirm
    /// button, then the cancel button.
    /// </summary>
    private readonly List<Selectable> _items = [];
    private BaseView? _page;
    private CanvasGroup? _group;
    private ILTypeInstance? _model;
    /// <summary>
    /// Reflected non-public keyInputEnable field of the page's ILRuntime model; InputAllowed reads
    /// it on every check.
    /// </summary>
    private Il2CppSystem.Reflection.FieldInfo? _inputGate;
    /// <summary>
    /// Dropdown armed by a Confirm press; it is only opened once both the up and the tap events for
    /// that press have arrived.
    /// </summary>
    private TMP_Dropdown? _confirmTarget;
    private VirtualControllerManager? _controller;
    /// <summary>
    /// The converted delegates are kept so that Reset can remove exactly the instances that were
    /// added.
    /// </summary>
    private Il2CppSystem.Action<string>? _confirmDown;
    private Il2CppSystem.Action<string>? _confirmUp;
    private Il2CppSystem.Action<string>? _confirmTap;
    private bool _confirmReleased;
    private bool _confirmTapped;
    private bool _ready;
    /// <summary>
    /// The initial flag means the read may first move selection to the first usable item; the read
    /// flag asks for the current selection to be spoken.
    /// </summary>
    private bool _initialPending;
    private bool _readPending;
    /// <summary>
    /// True for reads the handler starts itself, false for reads caused by the user; Read inverts
    /// it for Speak's second argument.
    /// </summary>
    private bool _automatic;
    private bool _hasSpeech;
    /// <summary>
    /// Latched by Guard on the first exception, and nothing in this class clears it.
    /// </summary>
    private bool _failed;
    /// <summary>
    /// _lastId and _lastText record the last spoken control and text so that an unchanged read is
    /// skipped.
    /// </summary>
    private int _lastId;
    private int _traceCount;
    private string _lastText = string.Empty;

    internal SettingsHandler(TolkSpeech speech, Action<string> log, bool diagnostics)
    {
        _speech = speech;
        _log = log;
        _diagnostics = diagnostics;
    }

    internal void OnEnabled(BaseView page)
    {
        Guard(() =>
        {
            if (!IsSettings(page))
            {
                return;
            }

            // Resetting first drops any previous page's event subscriptions and bindings before
            // rebinding.
            Reset();
            _page = page;
            foreach (var variable in page.customVariables)
            {
                // Skips non-Unity variables and destroyed objects; a later variable with the same
                // name overwrites an earlier one.
                if (variable.isUnityObj && variable.unityObject)
                {
                    _bindings[variable.name] = variable.unityObject;
                }
            }

            _group = Binding<CanvasGroup>("canvasGroup");
            // A failed cast or a missing field throws here, so Guard disables the handler instead
            // of running with partial state.
            _model = page.viewModel?.TryCast<ILTypeInstance>()
                ?? throw new InvalidOperationException("SettingPage is not an ILRuntime instance");
            _inputGate = _model.Type.ReflectionType.GetField(
                "keyInputEnable", Il2CppSystem.Reflection.BindingFlags.Instance | Il2CppSystem.Reflection.BindingFlags.NonPublic)
                ?? throw new MissingFieldException("SettingPage.keyInputEnable");
            _controller = VirtualControllerManager.Ins;
            if (!_controller)
            {
                throw new InvalidOperationException("VirtualControllerManager is unavailable");
            }

            // The managed handlers are wrapped as Il2Cpp delegates so the game's controller events
            // can invoke them.
            _confirmDown = DelegateSupport.ConvertDelegate<Il2CppSystem.Action<string>>((Action<string>)OnConfirmDown);
            _confirmUp = DelegateSupport.ConvertDelegate<Il2CppSystem.Action<string>>((Action<string>)OnConfirmUp);
            _confirmTap = DelegateSupport.ConvertDelegate<Il2CppSystem.Action<string>>((Action<string>)OnConfirmTap);
            _controller.EventCommonOperateDown += _confirmDown;
            _controller.EventCommonOperateUp += _confirmUp;
            _controller.EventCommonOperateTap += _confirmTap;
            Trace($"SETTINGS_ENABLED owner={page.GetInstanceID()} bindings={_bindings.Count}");
            // If the page is already fully visible, the alpha callback may never fire, so the page
            // becomes ready now; otherwise OnAlphaChanged does this later.
            if (_group && _group.alpha == 1f)
            {
                OnReady();
            }
        });
    }

    internal void OnStarted(BaseView page) => Guard(() =>
    {
        // The items are rebuilt when the same page starts after becoming ready, because children
        // active only at start would otherwise be missing from the list.
        if (_page && page && page.GetInstanceID() == _page.GetInstanceID() && _ready)
        {
            BuildItems();
        }
    });

    internal void OnDisabled(BaseView page) => Guard(() =>
    {
        if (_page && page && page.GetInstanceID() == _page.GetInstanceID())
        {
            Reset();
        }
    });

    internal void OnAlphaChanged(CanvasGroup group, float value) => Guard(() =>
    {
        if (!_group || !group || group.GetInstanceID() != _group.GetInstanceID())
        {
            return;
        }

        // Only an exact alpha of 1 counts as ready; any other value, such as during a fade,
        // suspends the handler and drops pending reads.
        if (value == 1f)
        {
            OnReady();
            return;
        }

        _ready = false;
        _initialPending = _readPending = false;
    });

    private void OnReady()
    {
        if (!Active())
        {
            return;
        }

        // This is true only for the first ready since the last Reset, so the title and help text
        // (joined with a full stop) are spoken once and later fade-ins stay silent.
        var firstReady = !_ready && _items.Count == 0;
        _ready = true;
        BuildItems();
        Trace($"SETTINGS_READY owner={_page!.GetInstanceID()} items={_items.Count}");
        if (firstReady)
        {
            var title = Text(Binding<TMP_Text>("mainTitle"));
            _hasSpeech = _speech.Speak($"{title}。{Loc.Get("SettingsHelp")}");
        }

        // The read is deferred to CompletePendingRead and marked automatic, so the handler picks
        // or reads the selection itself.
        _initialPending = true;
        _readPending = true;
        _automatic = true;
    }

    private void BuildItems()
    {
        _items.Clear();
        // Passing false returns only active objects, so hidden controls never enter the list.
        var controls = _page!.GetComponentsInChildren<Selectable>(false);
        var cancel = Binding<Selectable>("cancelBtn");
        var confirm = Binding<Selectable>("confirmBtn");
        for (var i = 0; i < controls.Length; i++)
        {
            var control = controls[i];
            // A control is kept only if it is a supported type, usable, not inside a nested
            // BaseView, and not an option of an expanded dropdown. The cancel and confirm buttons
            // are left out here and added at the end.
            if (Supported(control) && Usable(control) && Owned(control.gameObject)
                && !DropdownParent(control.gameObject) && (!cancel || control.GetInstanceID() != cancel.GetInstanceID())
                && (!confirm || control.GetInstanceID() != confirm.GetInstanceID()))
            {
                _items.Add(control);
            }
        }

        if (Usable(confirm))
        {
            _items.Add(confirm);
        }
        if (Usable(cancel))
        {
            _items.Add(cancel);
        }

        if (_diagnostics)
        {
            foreach (var item in _items)
            {
                // Only the label length is logged, not the text itself.
                Trace($"SETTINGS_CONTROL id={item.gameObject.GetInstanceID()} type={item.GetIl2CppType().FullName} label_length={Describe(item).Length}");
            }
        }
    }

    internal void OnSelectionChanged(EventSystem system) => Guard(() =>
    {
        // Events from any event system other than the current one are ignored.
        if (!_ready || !system || !EventSystem.current || system.GetInstanceID() != EventSystem.current.GetInstanceID())
        {
            return;
        }

        var selected = system.currentSelectedGameObject;
        // Moving the selection off an armed dropdown disarms it, so a late confirm release cannot
        // open it.
        if (_confirmTarget && (!selected || selected.GetInstanceID() != _confirmTarget.gameObject.GetInstanceID()))
        {
            _confirmTarget = null;
        }

        // A selection inside the page schedules a user-driven read.
        if (selected && Owned(selected))
        {
            _readPending = true;
            _automatic = false;
            return;
        }

        // Once selection leaves the page, the last spoken state is forgotten, so coming back to
        // the same control is read again, and any speech is stopped.
        _readPending = false;
        _lastId = 0;
        _lastText = string.Empty;
        if (_hasSpeech)
        {
            _speech.Stop();
        }
        _hasSpeech = false;
    });

    internal void OnValueChanged(Selectable control, bool sendCallback) => Guard(() =>
    {
        // Only changes that send callbacks, on a ready page, for a control it owns, are handled.
        if (!sendCallback || !_ready || !Active() || !control || !Owned(control.gameObject))
        {
            return;
        }

        // A value change on the armed dropdown cancels the pending confirm open.
        if (_confirmTarget && control.GetInstanceID() == _confirmTarget.GetInstanceID())
        {
            _confirmTarget = null;
        }

        var selected = EventSystem.current?.currentSelectedGameObject;
        // A read is requested when the changed control is selected, or when the selection is an
        // option inside its expanded list. The deduplication in Read lets the new value through
        // because the text differs.
        if (selected && (selected.GetInstanceID() == control.gameObject.GetInstanceID()
            || DropdownParent(selected)?.GetInstanceID() == control.GetInstanceID()))
        {
            _readPending = true;
            _automatic = false;
        }
    });

    internal void CompletePendingRead()
    {
        // This returns early without Guard when nothing is pending.
        if (!_initialPending && !_readPending)
        {
            return;
        }

        Guard(() =>
        {
            var initial = _initialPending;
            var automatic = _automatic;
            // The flags are cleared before the checks, so a read blocked by input, focus or
            // readiness is dropped rather than retried.
            _initialPending = _readPending = false;
            if (!_ready || !InputAllowed() || !Application.isFocused)
            {
                return;
            }

            var system = EventSystem.current;
            if (!system)
            {
                return;
            }

            var selected = system.currentSelectedGameObject;
            // On an initial read with no usable selection, or with the selection still in a
            // title-menu view, the first usable item is selected instead.
            if (initial && (!selected || !selected.activeInHierarchy || IsTitleSelection(selected)))
            {
                var first = _items.FirstOrDefault(Usable);
                if (first is null)
                {
                    return;
                }
                first.Select();
                ScrollTo(first);
                selected = system.currentSelectedGameObject;
                // This clears any read flag that a selection callback set during Select, because
                // the new selection is read just below.
                _readPending = false;
            }
            if (selected && Owned(selected))
            {
                Read(selected, false, automatic);
            }
        });
    }

    internal bool OnShortcut(bool repeat, bool stop, bool dropdown)
    {
        // The return value tells the caller whether the shortcut was consumed. It is true whenever
        // the selection is inside the page and input is allowed, even if nothing else happens.
        var handled = false;
        Guard(() =>
        {
            var selected = EventSystem.current?.currentSelectedGameObject;
            if (!_ready || !InputAllowed() || selected is null || !selected || !Owned(selected))
            {
                return;
            }
            handled = true;
            // Stop takes priority and ends the handling. Repeat and dropdown are not exclusive, so
            // both can run in one call.
            if (stop)
            {
                _speech.Stop();
                _hasSpeech = false;
                return;
            }
            if (repeat)
            {
                // Passing repeat as true bypasses the same-text check in Read.
                Read(selected, true, false);
            }
            if (!dropdown)
            {
                return;
            }
            CancelConfirm();
            // This works both when a dropdown itself is selected and when one of its expanded
            // options is selected.
            var control = selected.GetComponent<TMP_Dropdown>() ?? DropdownParent(selected);
            if (!control || !Usable(control))
            {
                return;
            }
            if (control.IsExpanded)
            {
                // Collapsing the dropdown selects it again so that focus does not stay on a
                // destroyed option.
                control.Hide();
                control.Select();
            }
            else
            {
                OpenDropdown(control);
            }
            _readPending = true;
            _automatic = false;
        });
        return handled;
    }

    internal void OnBrowse(bool reverse) => Guard(() =>
    {
        if (!_ready || !InputAllowed() || !Application.isFocused)
        {
            return;
        }

        var system = EventSystem.current;
        if (!system)
        {
            return;
        }
        var selected = system.currentSelectedGameObject;
        // Nothing selected is allowed, but a selection outside the page blocks browsing.
        if (selected && !Owned(selected))
        {
            return;
        }
        var dropdown = selected ? DropdownParent(selected) : null;
        // Inside an expanded dropdown, the handler cycles through its visible usable option
        // toggles; otherwise it cycles through the usable page items.
        var candidates = (dropdown
            ? dropdown.GetComponentsInChildren<Toggle>(false).Select(toggle => toggle.TryCast<Selectable>())
                .Where(Usable).ToList()
            : _items.Where(Usable).ToList());
        if (candidates.Count == 0)
        {
            return;
        }
        var current = selected ? candidates.FindIndex(item => item.gameObject.GetInstanceID() == selected.GetInstanceID()) : -1;
        // The index wraps around: with 5 candidates and current 0, reverse gives (0 - 1 + 5) % 5 =
        // 4. If the selection is not a candidate, the handler starts from the last item when
        // reversing or the first item otherwise.
        var index = current < 0
            ? (reverse ? candidates.Count - 1 : 0)
            : (current + (reverse ? -1 : 1) + candidates.Count) % candidates.Count;
        candidates[index].Select();
        ScrollTo(candidates[index]);
    });

    internal void OnModalClosed() => Guard(() =>
    {
        if (!_ready || !InputAllowed())
        {
            return;
        }
        var selected = EventSystem.current?.currentSelectedGameObject;
        // This does nothing when the selection is already inside the page.
        if (selected && Owned(selected))
        {
            return;
        }
        // Focus goes back to the item last spoken, if it is still usable, and a read is scheduled
        // as automatic.
        var target = _items.FirstOrDefault(item => Usable(item) && item.gameObject.GetInstanceID() == _lastId);
        if (target is null)
        {
            return;
        }

        target.Select();
        ScrollTo(target);
        _readPending = true;
        _automatic = true;
    });

    private void OnConfirmDown(string input)
    {
        // Only the "Confirm" input is handled; the other inputs raised by the controller are
        // ignored.
        if (input != "Confirm")
        {
            return;
        }

        Guard(() =>
        {
            // Clearing first discards flags left over from an earlier press.
            CancelConfirm();
            var selected = EventSystem.current?.currentSelectedGameObject;
            // The handler arms only a closed, usable dropdown that is the owned selection, and
            // only when no modifier key is held.
            if (_ready && InputAllowed() && selected is not null && selected && Owned(selected) && !Modified()
                && selected.GetComponent<TMP_Dropdown>() is { } dropdown && Usable(dropdown)
                && !dropdown.IsExpanded)
            {
                _confirmTarget = dropdown;
            }
            Trace($"SETTINGS_CONFIRM_DOWN target={(_confirmTarget ? _confirmTarget.gameObject.GetInstanceID() : 0)}");
        });
    }

    private void OnConfirmUp(string input)
    {
        if (input == "Confirm")
        {
            Guard(() =>
            {
                _confirmReleased = true;
                CompleteConfirm();
            });
        }
    }

    private void OnConfirmTap(string input)
    {
        if (input == "Confirm")
        {
            Guard(() =>
            {
                _confirmTapped = true;
                CompleteConfirm();
            });
        }
    }

    private void CompleteConfirm()
    {
        // Up and tap can arrive in either order; the open happens only once both have been seen.
        if (!_confirmReleased || !_confirmTapped)
        {
            return;
        }

        // The target is captured before CancelConfirm clears it. All conditions are then checked
        // again, because selection, focus or keys may have changed since the press.
        var target = _confirmTarget;
        CancelConfirm();
        var selected = EventSystem.current?.currentSelectedGameObject;
        if (!_ready || !InputAllowed() || Modified() || !Application.isFocused || !target || selected is null
            || !selected || !Owned(selected) || selected.GetInstanceID() != target.gameObject.GetInstanceID()
            || !Usable(target) || target.IsExpanded)
        {
            return;
        }

        Trace($"SETTINGS_CONFIRM_OPEN target={selected.GetInstanceID()}");
        OpenDropdown(target);
        _readPending = true;
        _automatic = false;
    }

    private void CancelConfirm()
    {
        _confirmTarget = null;
        _confirmReleased = _confirmTapped = false;
    }

    private static bool Modified()
    {
        // Insert and CapsLock count as modifiers along with Ctrl, Alt and Shift.
        return Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl) ||
            Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt) ||
            Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift) ||
            Input.GetKey(KeyCode.Insert) || Input.GetKey(KeyCode.CapsLock);
    }

    private static void OpenDropdown(TMP_Dropdown control)
    {
        // An OM_Dropdown is opened through its pointer-click handler with a null event; other
        // dropdowns use Show.
        if (control.TryCast<OM_Dropdown>() is { } modDropdown)
        {
            modDropdown.OnPointerClick(null);
        }
        else
        {
            control.Show();
        }
    }

    internal void OnFocusChanged(bool focused) => Guard(() =>
    {
        // Any focus change clears pending reads, the armed confirm and the last spoken state.
        _initialPending = _readPending = false;
        CancelConfirm();
        _lastId = 0;
        _lastText = string.Empty;
        if (!focused)
        {
            if (_hasSpeech)
            {
                _speech.Stop();
            }
            _hasSpeech = false;
        }
        else if (_ready && Active())
        {
            // Regaining focus schedules an initial automatic read. This reselects the first item
            // only if the current selection is missing, inactive or in a title view.
            _initialPending = _readPending = true;
            _automatic = true;
        }
    });

    private void Read(GameObject selected, bool repeat, bool automatic)
    {
        var control = selected.GetComponent<Selectable>();
        if (!control || !selected.activeInHierarchy || !Owned(selected))
        {
            return;
        }

        var text = Describe(control);
        var id = selected.GetInstanceID();
        // The handler skips speaking when the same object would read the same text, unless this is
        // an explicit repeat.
        if (!repeat && id == _lastId && string.Equals(text, _lastText, StringComparison.Ordinal))
        {
            return;
        }
        _lastId = id;
        _lastText = text;
        Trace($"SETTINGS_FOCUS selection={id} type={control.GetIl2CppType().FullName} repeat={repeat} label_length={text.Length}");
        // Speak's return value is kept so that later Stop calls are made only while this handler's
        // speech may still be playing.
        _hasSpeech = _speech.Speak(text, !automatic);
    }

    private string Describe(Selectable control)
    {
        var parts = new List<string>();
        // An option inside an expanded dropdown is described by all of its visible text elements.
        if (DropdownParent(control.gameObject))
        {
            foreach (var text in control.GetComponentsInChildren<TextMeshProUGUI>(false))
            {
                Add(parts, Text(text));
            }
        }
        else
        {
            foreach (var (name, paths) in Labels)
            {
                var binding = Binding<Selectable>(name);
                if (!binding || binding.GetInstanceID() != control.GetInstanceID())
                {
                    continue;
                }
                foreach (var path in paths)
                {
                    Add(parts, Text(Binding<TMP_Text>(path)));
                }
                break;
            }

            // If the open or closed vsync text sits under this control, the vsync caption is
            // spoken before it.
            foreach (var localization in new[] { "openVsyncText", "closeVsyncText" })
            {
                var value = Binding<TMP_Text>(localization);
                if (value && value.transform.IsChildOf(control.transform))
                {
                    Add(parts, Text(Binding<TMP_Text>("vsyncText")));
                    Add(parts, Text(value));
                }
            }

            // When there is no mapped label, the control's own visible texts are used.
            if (parts.Count == 0)
            {
                foreach (var text in control.GetComponentsInChildren<TextMeshProUGUI>(false))
                {
                    Add(parts, Text(text));
                }
            }
        }

        var cancel = Binding<Selectable>("cancelBtn");
        var confirm = Binding<Selectable>("confirmBtn");
        // A confirm or cancel button with no text of its own is read as the close-settings string.
        if (parts.Count == 0 && ((cancel && cancel.GetInstanceID() == control.GetInstanceID())
            || (confirm && confirm.GetInstanceID() == control.GetInstanceID())))
        {
            Add(parts, Loc.Get("CloseSettings"));
        }
        if (parts.Count == 0)
        {
            Add(parts, Loc.Get("MissingControlLabel"));
        }

        if (control.TryCast<Slider>() is { } slider)
        {
            // Formatted as a whole percentage in the current culture, so a normalizedValue of 0.75
            // becomes 75 % in the local style.
            Add(parts, slider.normalizedValue.ToString("P0", CultureInfo.CurrentCulture));
        }
        else if (control.TryCast<TMP_Dropdown>() is { } dropdown)
        {
            // An index outside the options list, such as -1, speaks the missing-value string
            // instead.
            Add(parts, dropdown.value >= 0 && dropdown.value < dropdown.options.Count
                ? dropdown.options[dropdown.value].text : Loc.Get("MissingValue"));
        }
        else if (control.TryCast<Toggle>() is { } toggle)
        {
            Add(parts, Loc.Get(toggle.isOn ? "Selected" : "NotSelected"));
        }
        if (!control.IsInteractable())
        {
            Add(parts, Loc.Get("Unavailable"));
        }
        // The parts are joined with a full-width comma. Add has already removed blank and repeated
        // parts.
        return string.Join("，", parts);
    }

    private void ScrollTo(Selectable control)
    {
        var scroll = Binding<ScrollTo>("scrollTo");
        // The scroll view targets the control's parent rect; dropdown options are skipped because
        // their list scrolls by itself.
        if (scroll && control.transform.parent?.TryCast<RectTransform>() is { } content
            && !DropdownParent(control.gameObject))
        {
            scroll.SetTarget(content);
        }
    }

    private bool InputAllowed()
    {
        // Input is blocked while the plugin reports an active popup, or while the page model's
        // keyInputEnable is false.
        return Active() && Plugin.Instance?.Popups?.IsActive != true
            && _inputGate is not null && _model is not null && _inputGate.GetValue(_model).Unbox<bool>();
    }

    private bool Active()
    {
        // This checks both for a managed null and for a destroyed Unity object.
        return _page is not null && _page && _page.gameObject.activeInHierarchy;
    }

    private bool Owned(GameObject selected)
    {
        // The selection must sit under the page, and every BaseView between it and the page (the
        // page itself excluded) must be a SelectedFrame; any other nested view owns its own
        // controls.
        if (!Active() || !selected || !selected.transform.IsChildOf(_page!.transform))
        {
            return false;
        }
        for (var owner = selected.transform; owner && owner.GetInstanceID() != _page.transform.GetInstanceID();
            owner = owner.parent)
        {
            var frame = owner.GetComponent<BaseView>();
            if (frame && !string.Equals(frame.HotFixScriptName, "SelectedFrame", StringComparison.Ordinal))
            {
                return false;
            }
        }
        return true;
    }

    private static bool IsTitleSelection(GameObject selected)
    {
        // This walks all the way to the root, because title views are not under the settings page.
        for (var owner = selected.transform; owner; owner = owner.parent)
        {
            var frame = owner.GetComponent<BaseView>();
            if (frame && (frame.HotFixScriptName == "EnterMainPage_Temporary"
                || frame.HotFixScriptName == "MainPageMenuPanelCtrl"))
            {
                return true;
            }
        }
        return false;
    }

    private TMP_Dropdown? DropdownParent(GameObject selected)
    {
        // The search starts at the parent, so a dropdown is never its own parent. Only an expanded
        // dropdown below the page matches.
        for (var owner = selected.transform.parent;
            owner && _page && owner.GetInstanceID() != _page.transform.GetInstanceID();
            owner = owner.parent)
        {
            if (owner.GetComponent<TMP_Dropdown>() is { IsExpanded: true } dropdown)
            {
                return dropdown;
            }
        }
        return null;
    }

    private T? Binding<T>(string name) where T : Il2CppObjectBase
    {
        // Returns null when the name is missing, the object has been destroyed, or it is not of
        // type T.
        return _bindings.TryGetValue(name, out var value) && value
            ? value.TryCast<T>() : null;
    }

    private static string Text(TMP_Text? text)
    {
        // Text is passed through StoryText.Clean; a missing or destroyed element gives an empty
        // string.
        return text ? StoryText.Clean(text.text) : string.Empty;
    }

    private static void Add(List<string> parts, string text)
    {
        // Blank text and exact repeats are dropped, so a group caption shared by two bindings is
        // spoken once.
        if (!string.IsNullOrWhiteSpace(text) && !parts.Contains(text, StringComparer.Ordinal))
        {
            parts.Add(text);
        }
    }

    /// <summary>
    /// A usable control is not destroyed, is active and enabled, and is interactable.
    /// </summary>
    private static bool Usable(Selectable? control)
        => control is not null && control && control.isActiveAndEnabled && control.IsInteractable();

    private static bool Supported(Selectable control)
    {
        return control.TryCast<Button>() is not null || control.TryCast<Toggle>() is not null
            || control.TryCast<Slider>() is not null || control.TryCast<TMP_Dropdown>() is not null;
    }

    private static bool IsSettings(BaseView? page)
    {
        // Two script names are accepted for the settings page.
        return page && (page.HotFixScriptName == "SettingPage"
            || page.HotFixScriptName == "HotFix_Project.SettingPage");
    }

    internal void Reset()
    {
        // Handlers are removed only while the controller is still alive, using the same stored
        // delegate instances.
        if (_controller)
        {
            if (_confirmDown is not null)
            {
                _controller.EventCommonOperateDown -= _confirmDown;
            }
            if (_confirmUp is not null)
            {
                _controller.EventCommonOperateUp -= _confirmUp;
            }
            if (_confirmTap is not null)
            {
                _controller.EventCommonOperateTap -= _confirmTap;
            }
        }
        _controller = null;
        _confirmDown = _confirmUp = _confirmTap = null;
        if (_hasSpeech)
        {
            _speech.Stop();
        }
        // Clears all per-page state. _failed and _traceCount are kept, so a failure and the log
        // limit persist across pages.
        _hasSpeech = _ready = _initialPending = _readPending = false;
        _page = null;
        _group = null;
        _model = null;
        _inputGate = null;
        CancelConfirm();
        _items.Clear();
        _bindings.Clear();
        _lastId = 0;
        _lastText = string.Empty;
    }

    private void Trace(string message)
    {
        // The counter only advances when diagnostics are on; after 128 messages, tracing stays
        // silent for the rest of the handler's life.
        if (_diagnostics && _traceCount++ < 128)
        {
            _log(message);
        }
    }

    private void Guard(System.Action action)
    {
        // After one failure every guarded call does nothing.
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
            // The failure flag is set before Reset, so any guarded work triggered during cleanup
            // is skipped.
            _failed = true;
            Reset();
            _log($"SETTINGS_DISABLED_AFTER_ERROR {exception}");
            _speech.Speak(Loc.Get("SettingsFailed"));
        }
    }
}
