/*
 * Keeps Loc.Culture in step with the game's language when the configured prompt language is blank
 * or auto. Observe registers one delegate with the game's event manager for language changes and
 * launch completion. Each of those events re-reads LanguageManager through Refresh. Every step
 * runs through Guard, so the first exception turns syncing off for good and unhooks the listeners.
 */
using System;
using System.Globalization;
using BasicFunction;
using Il2CppInterop.Runtime;
using BelbeMex.Investigation;
using BelbeMex.SystemUi;

namespace BelbeMex.Localization;

internal sealed class PromptLanguageHandler
{
    private readonly Action<string> _log;
    private readonly bool _automatic;
    private bool _resolved;
    private bool _failed;
    private EventManager? _events;
    private Il2CppSystem.Action<EventParam>? _changed;
    private string _last = string.Empty;

    internal PromptLanguageHandler(string configured, Action<string> log)
    {
        _log = log;
        // An explicit culture is applied once and never synced. A name that is not found falls
        // back to automatic mode.
        _automatic = string.IsNullOrWhiteSpace(configured) ||
            string.Equals(configured, "auto", StringComparison.OrdinalIgnoreCase);
        if (_automatic) return;
        try { Loc.Culture = CultureInfo.GetCultureInfo(configured); _resolved = true; }
        catch (CultureNotFoundException)
        {
            _automatic = true;
            _log("PROMPT_LANGUAGE_INVALID_OVERRIDE using=auto");
        }
    }

    internal void Initialize() => OnEnabled();

    internal void OnEnabled()
    {
        if (!_automatic || _failed) return;
        // Refresh runs here only until a language has been resolved; after that, the events drive
        // updates.
        Guard(() => { Observe(); if (!_resolved) Refresh(); });
    }

    private void Observe()
    {
        // Registers only once. If the event manager does not exist yet, a later OnEnabled call
        // retries.
        if (_events is not null) return;
        EventManager? events = EventManager.Ins;
        if (events is null) return;
        _events = events;
        // The converted delegate is kept in a field so Reset can remove the same instance.
        _changed = DelegateSupport.ConvertDelegate<Il2CppSystem.Action<EventParam>>(
            new Action<EventParam>(_ => Guard(Refresh)));
        _events.AddListener("changeLanguageType", _changed);
        _events.AddListener("LaunchComplete", _changed);
    }

    private void Refresh()
    {
        Il2CppSystem.Object? manager = UiAccess.StaticValue("HotFix_Project.LanguageManager", "ins");
        if (manager is null) return;
        string? value = InvestigationAccess.Invoke(manager, "GetCurrentLanguageStr")
            ?.TryCast<Il2CppSystem.String>()?.ToString();
        string? culture = GameCulture(value);
        // An unrecognized value is logged once per distinct value and leaves the culture
        // unchanged.
        if (culture is null)
        {
            if (!string.Equals(_last, value, StringComparison.Ordinal))
            {
                _last = value ?? string.Empty;
                _log("PROMPT_LANGUAGE_UNRECOGNIZED value=" + value);
            }
            return;
        }
        Loc.Culture = CultureInfo.GetCultureInfo(culture);
        _resolved = true;
        // The culture is reapplied on every call, but logging happens only when the value changes.
        if (_last == value) return;
        _last = value!;
        _log("PROMPT_LANGUAGE_GAME value=" + value + " culture=" + culture);
    }

    /// <summary>
    /// Maps the game's language codes to culture names. Anything else, including null, gives null.
    /// </summary>
    internal static string? GameCulture(string? value) => value switch
    {
        "CN" => "zh-CN",
        "EN" => "en",
        "TC" => "zh-TW",
        "JP" => "ja",
        "KR" => "ko",
        _ => null
    };

    private void Guard(Action action)
    {
        if (_failed) return;
        try { action(); }
        catch (Exception exception)
        {
            // The flag is set before Reset, so later events and OnEnabled calls become no-ops.
            _failed = true;
            Reset();
            _log("PROMPT_LANGUAGE_SYNC_FAILED " + exception);
        }
    }

    internal void Reset()
    {
        if (_events is not null && _changed is not null)
        {
            _events.RemoveListener("changeLanguageType", _changed);
            _events.RemoveListener("LaunchComplete", _changed);
        }
        _events = null;
        _changed = null;
    }
}
