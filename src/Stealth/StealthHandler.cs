/*
 * Tracks the player and guard actors during one stealth section of a scene and reads their state
 * aloud through speech. It also plays footstep audio and keeps the danger state used for danger
 * audio. Engine hooks (view enable, start and disable, input, game events, Spine animation
 * callbacks, facing and motion commits) mostly call Request, which sets pending flags. A later
 * CompletePendingRead runs Read, which checks the context and speaks only what changed since the
 * last read. Most entry points run inside Guard, so any exception permanently disables the
 * handler, because Reset never clears _failed.
 */
using Alert;
using BasicFunction;
using ILRuntime.Runtime.Intepreter;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using System;
using System.Collections.Generic;
using System.Linq;
using Spine;
using Spine.Unity;
using SpinePlayables;
using System.Text.Json;
using UnityEngine;
using UnityEngine.UI;
using BelbeMex.Exploration;
using BelbeMex.ModInterface;
using BelbeMex.Localization;
using BelbeMex.Investigation;
using BelbeMex.Story;
using BelbeMex.Speech;
using BelbeMex.SystemUi;

namespace BelbeMex.Stealth;

internal sealed partial class StealthHandler
{
	/// <summary>
	/// Virtual controller input names that count as stealth navigation; any other input name is
	/// ignored by the controller listeners.
	/// </summary>
	static readonly HashSet<string> Inputs = new(StringComparer.Ordinal)
	{
		"Left", "Right", "Up", "Down", "Confirm", "Cancel"
	};

	CapsuleCollider2D _dangerBody;
	StealthDangerAudio _dangerAudio;
	/// <summary>
	/// Set whenever a guard's position may have changed; CompleteDangerPending consumes it during
	/// Read.
	/// </summary>
	bool _dangerPending;
	/// <summary>
	/// Set once by DangerFailed, after which motion commits are ignored; Reset does not clear it,
	/// so danger tracking stays off for the handler's lifetime.
	/// </summary>
	bool _dangerFailed;
	int _dangerTraces;
	readonly TolkSpeech _speech;
	readonly Action<string> _log;
	readonly bool _diagnostics;
	GameObject _root;
	BaseView _scene;
	BaseView _menu;
	BaseView _dialog;
	Il2CppSystem.Object _manager;
	Il2CppSystem.Collections.IDictionary _registry;
	/// <summary>
	/// Native pointer of the entry view that bound _root; compared with view pointers so a rebind
	/// to the same entry is skipped.
	/// </summary>
	nint _entryOwner;
	Actor _player;
	VirtualControllerManager _controller;
	Il2CppSystem.Action<string> _down;
	Il2CppSystem.Action<string> _tap;
	Il2CppSystem.Action<string> _up;
	EventManager _events;
	Il2CppSystem.Action<EventParam> _changed;
	Il2CppSystem.Action<EventParam> _blocked;
	/// <summary>
	/// Nullable tri-state; Reset puts it back to null.
	/// </summary>
	bool? _verified;
	/// <summary>
	/// Consumed by Read: true means a read was requested since the last one.
	/// </summary>
	bool _pending;
	/// <summary>
	/// True only for a read the user asked for with the overview shortcut; that read speaks full
	/// status, position and help.
	/// </summary>
	bool _manual;
	/// <summary>
	/// False until the first successful Read after a bind, so the first read speaks everything.
	/// </summary>
	bool _entered;
	/// <summary>
	/// Set by Stop; blocks Request until an in-context input press or the overview shortcut clears
	/// it.
	/// </summary>
	bool _stopped;
	/// <summary>
	/// Records whether this handler started speech, so Suspend only cuts off its own output.
	/// </summary>
	bool _hasSpeech;
	/// <summary>
	/// Sticky failure flag set by Guard; once set, Guard skips every action and CurrentGuardTargets
	/// returns nothing.
	/// </summary>
	bool _failed;
	/// <summary>
	/// Set by Suspend and cleared by a completed Read; while set, the next read repeats pose and
	/// guard status in full.
	/// </summary>
	bool _suspended;
	/// <summary>
	/// Set by InputReady when the only block is a nonexclusive frame, which lets Read retry once
	/// and lets the shortcut still be handled.
	/// </summary>
	bool _frameBlocked;
	bool _frameRetry;
	/// <summary>
	/// True while the nearby-target list reported a reason meaning it is not built yet;
	/// OnNearbyTargetsReady then requests another read.
	/// </summary>
	bool _nearbyPending;
	int _traces;
	Il2CppReferenceArray<Collider2D> _floors;
	bool _footstepsFailed;

	readonly StealthDangerState _dangerState = new();
	readonly HashSet<nint> _dangerContributors = new();
	/// <summary>
	/// Actors keyed by their SpinePlayable native pointer, the same key the facing and motion
	/// callbacks look up.
	/// </summary>
	readonly Dictionary<nint, Actor> _actors = new();
	readonly List<BaseView> _tables = new();
	/// <summary>
	/// Last pose localization key spoken by Read, used to announce the pose only when it changes.
	/// </summary>
	string _rootKey = string.Empty;
	string _pose = string.Empty;
	/// <summary>
	/// The reason sets below exist only to log each distinct diagnostic reason once; each is capped
	/// in size.
	/// </summary>
	readonly HashSet<string> _waitReasons = new(StringComparer.Ordinal);
	readonly HashSet<string> _guardReasons = new(StringComparer.Ordinal);
	readonly HashSet<string> _nearbyReasons = new(StringComparer.Ordinal);
	Image[] _dialogMasks = Array.Empty<Image>();
	readonly HashSet<string> _footstepReasons = new(StringComparer.Ordinal);

	internal StealthHandler(TolkSpeech speech, Action<string> log, bool diagnostics)
	{
		_speech = speech;
		_log = log;
		_diagnostics = diagnostics;
	}

	/// <summary>
	/// The handler exposes controls only when it has not failed, a first read has completed, it is
	/// not suspended, the root is registered and the stealth phase has not ended.
	/// </summary>
	internal bool ControlsAvailable => !_failed && _entered && !_suspended && RootRegistered() && PhaseActive();

	/// <summary>
	/// The Unity boolean conversion treats a destroyed root as false, so this stays false after the
	/// scene object is destroyed.
	/// </summary>
	bool Active => _root && _root.activeInHierarchy;

	/// <summary>
	/// Records a new world position for a tracked actor and marks danger as pending only when it
	/// moved; the first report always counts because DangerPositionKnown starts false. Errors here
	/// disable only danger tracking, not the whole handler.
	/// </summary>
	internal void OnDangerMotionCommitted(SpinePlayable spine)
	{
		if (_failed || _dangerFailed || _stopped || !_root || !_actors.TryGetValue(spine.Pointer, out Actor actor))
		{
			return;
		}

		try
		{
			Vector3 position = spine.transform.position;
			if (actor.DangerPositionKnown && position == actor.DangerPosition)
			{
				return;
			}

			actor.DangerPosition = position;
			actor.DangerPositionKnown = true;
			_dangerPending = true;
		}
		catch (Exception error)
		{
			DangerFailed(error);
		}
	}

	/// <summary>
	/// Disables danger tracking for good and clears its state, while footsteps and speech keep
	/// working.
	/// </summary>
	internal void DangerFailed(Exception error)
	{
		_dangerFailed = true;
		SuspendDanger();
		_log("STEALTH_DANGER_DISABLED_AFTER_ERROR " + error);
	}

	/// <summary>
	/// Clears transient danger state and stops the sound, but keeps the audio object and the body
	/// so danger can resume after a suspension.
	/// </summary>
	void SuspendDanger()
	{
		_dangerPending = false;
		_dangerState.Reset();
		_dangerContributors.Clear();
		_dangerAudio?.Stop();
	}

	/// <summary>
	/// Full danger teardown used by Reset: stops, disposes the audio object and forgets the body
	/// and the trace counter.
	/// </summary>
	void ResetDanger()
	{
		SuspendDanger();
		_dangerAudio?.Dispose();
		_dangerAudio = null;
		_dangerBody = null;
		_dangerTraces = 0;
	}

	/// <summary>
	/// Accepts a box collider only if its local size and offset match one specific shape within
	/// 0.001, then maps three corners to world space. If the transform rotates the box, for example
	/// by 90 degrees, the bottom corners no longer share a y value and the method returns null, so
	/// only axis-aligned boxes produce a rectangle.
	/// </summary>
	static DangerRect? DangerBox(BoxCollider2D box)
	{
		Vector2 size = box.size;
		Vector2 offset = box.offset;
		if (MathF.Abs(size.x - 4.151705f) > 0.001f || MathF.Abs(size.y - 3.4742126f) > 0.001f ||
		    MathF.Abs(offset.x - 2.0765686f) > 0.001f || MathF.Abs(offset.y - 1.5730057f) > 0.001f)
		{
			return null;
		}

		Vector3 bottomLeft = box.transform.TransformPoint(new Vector3(offset.x - size.x / 2f, offset.y - size.y / 2f, 0f));
		Vector3 bottomRight = box.transform.TransformPoint(new Vector3(offset.x + size.x / 2f, offset.y - size.y / 2f, 0f));
		Vector3 topLeft = box.transform.TransformPoint(new Vector3(offset.x - size.x / 2f, offset.y + size.y / 2f, 0f));
		if (MathF.Abs(bottomLeft.y - bottomRight.y) > 0.001f || MathF.Abs(bottomLeft.x - topLeft.x) > 0.001f)
		{
			return null;
		}

		// Min and max keep the rectangle ordered even when a negative scale mirrors the corners.
		DangerRect rect = new(MathF.Min(bottomLeft.x, bottomRight.x), MathF.Min(bottomLeft.y, topLeft.y),
			MathF.Max(bottomLeft.x, bottomRight.x), MathF.Max(bottomLeft.y, topLeft.y));
		return rect.Valid ? rect : null;
	}

	/// <summary>
	/// Marks a full read and a danger update as due. Clearing _frameRetry gives each new request
	/// one fresh retry if the frame is blocked.
	/// </summary>
	void Request()
	{
		if (!_stopped && _root)
		{
			_pending = true;
			_dangerPending = true;
			_frameRetry = false;
		}
	}

	/// <summary>
	/// Dispatches on the enabled view's script name: a dialogue label suspends reading, the scene
	/// controller and menu button are remembered, and the stealth entry state machine binds the
	/// root. While the section is active, any other view that takes input, and the debate or video
	/// views, also suspend reading.
	/// </summary>
	internal void OnEnabled(BaseView view)
	{
		Guard(() =>
		{
			string script = UiAccess.Script(view);
			if (script == "UIDialogLabel_View")
			{
				TrackDialogue(view);
				if (Active)
				{
					Suspend();
					Request();
				}

				return;
			}

			if (script == "SceneController")
			{
				_scene = view;
				Observe();
				Request();
				return;
			}

			if (script == "MenuButton")
			{
				_menu = view;
				Observe();
				Request();
				return;
			}

			if (script == "VStateMachine.VStateMachinable" &&
			    UiAccess.Binding<TextAsset>(view, "VSM")?.name == "C5进入潜行小游戏")
			{
				if (!CaptureRoot(view))
				{
					return;
				}

				Observe();
				Request();
				return;
			}

			if (!Active)
			{
				return;
			}

			bool input = UiAccess.HasInput(view) || script is "UIDialogDebate_View" or "PlayVideoWithAVPro";
			if (input)
			{
				Suspend();
				Request();
			}
		});
	}

	/// <summary>
	/// Starting the bound entry view, the scene state-machine manager, the scene controller or the
	/// menu button hooks up listeners and rebinds actors before a read.
	/// </summary>
	internal void OnStarted(BaseView view)
	{
		Guard(() =>
		{
			if (view.Pointer == _entryOwner ||
			    UiAccess.Script(view) is "VStateMachine.SceneVStateMachinableManager" or "SceneController" or "MenuButton")
			{
				Observe();
				Bind();
				Request();
			}
		});
	}

	/// <summary>
	/// Losing the scene controller ends the session completely. Losing the entry view only pauses
	/// reading. Losing the dialogue or menu just drops the stale reference.
	/// </summary>
	internal void OnDisabled(BaseView view)
	{
		Guard(() =>
		{
			if (_scene?.Pointer == view.Pointer)
			{
				Reset();
				return;
			}

			if (_entryOwner == view.Pointer)
			{
				Suspend();
				Request();
				return;
			}

			if (_dialog?.Pointer == view.Pointer)
			{
				_dialog = null;
				_dialogMasks = Array.Empty<Image>();
			}

			if (_menu?.Pointer == view.Pointer)
			{
				_menu = null;
			}

			if (Active)
			{
				Request();
			}
		});
	}

	/// <summary>
	/// Binds the stealth root only after three checks pass: the VSM asset name, the Path and Name
	/// inside its JSON, and the entry's VSM custom variable key. A missing JSON property or invalid
	/// JSON throws, and the caller's Guard turns that into a permanent disable.
	/// </summary>
	bool CaptureRoot(BaseView view)
	{
		if (_entryOwner == view.Pointer && _root)
		{
			return true;
		}

		TextAsset asset = UiAccess.Binding<TextAsset>(view, "VSM");
		if (!asset || asset.name != "C5进入潜行小游戏")
		{
			return Wait("bind_entry_resource_mismatch");
		}

		using JsonDocument document = JsonDocument.Parse(asset.text);
		JsonElement root = document.RootElement;
		if (root.GetProperty("Path").GetString() != "Chapter_5/夜晚潜入剧情" ||
		    root.GetProperty("Name").GetString() != "C5进入潜行小游戏")
		{
			return Wait("bind_flow_mismatch");
		}

		string key = string.Empty;
		for (int index = 0; index < view.customVariables.Count; index++)
		{
			CustomVariable variable = view.customVariables[index];
			if (variable.name == "VSM")
			{
				key = variable.stringValue;
				break;
			}
		}

		if (key != "157")
		{
			return Wait("bind_entry_key_mismatch");
		}

		// Reset clears every view reference, so the scene, menu and dialogue tracked before this
		// entry appeared are saved first and restored after.
		BaseView scene = _scene;
		BaseView menu = _menu;
		BaseView dialog = _dialog;
		Image[] masks = _dialogMasks;
		Reset();
		_scene = scene;
		_menu = menu;
		_dialog = dialog;
		_dialogMasks = masks;
		_root = view.gameObject;
		_entryOwner = view.Pointer;
		_rootKey = key;
		if (_diagnostics)
		{
			_log($"STEALTH_ROOT_BOUND scene={_root.scene.handle} owner={_root.GetInstanceID()} entry={view.GetInstanceID()}");
		}

		return true;
	}

	/// <summary>
	/// Subscribes to controller input and game events at most once each. The controller is
	/// re-checked with the Unity null test, so a destroyed instance is replaced on a later call,
	/// and events are hooked only while _events is null. The managed lambdas are converted to
	/// engine delegates and stored so Reset can unsubscribe the same instances.
	/// </summary>
	void Observe()
	{
		if (!_controller)
		{
			VirtualControllerManager controller = VirtualControllerManager.Ins;
			if (controller is not null)
			{
				_controller = controller;
				_down = DelegateSupport.ConvertDelegate<Il2CppSystem.Action<string>>(new Action<string>(input => Guard(() =>
				{
					// A press outside the stealth context is ignored. A press inside it clears a
					// manual stop, so moving resumes automatic reading.
					if (!Inputs.Contains(input) || !Context())
					{
						return;
					}

					_stopped = false;
					Request();
				})));
				_tap = DelegateSupport.ConvertDelegate<Il2CppSystem.Action<string>>(new Action<string>(input => Guard(() =>
				{
					if (!_stopped && Inputs.Contains(input))
					{
						Request();
					}
				})));
				_up = DelegateSupport.ConvertDelegate<Il2CppSystem.Action<string>>(new Action<string>(input => Guard(() =>
				{
					if (!_stopped && Inputs.Contains(input))
					{
						Request();
					}
				})));
				controller.EventCommonOperateDown += _down;
				controller.EventCommonOperateTap += _tap;
				controller.EventCommonOperateUp += _up;
			}
		}

		if (_events is not null)
		{
			return;
		}

		EventManager events = EventManager.Ins;
		if (events is null)
		{
			return;
		}

		_events = events;
		// The first event list means the scene may have changed, so actors are rebound and read
		// again. The second list means the game is pausing, changing scene or showing a portrait,
		// so reading is only suspended.
		_changed = DelegateSupport.ConvertDelegate<Il2CppSystem.Action<EventParam>>(new Action<EventParam>(_ => Guard(() =>
		{
			Bind();
			Request();
		})));
		_blocked = DelegateSupport.ConvertDelegate<Il2CppSystem.Action<EventParam>>(new Action<EventParam>(_ => Guard(Suspend)));
		foreach (string name in new[] { "SceneLoadFinished", "ResumeGame", "HideUIDialog", "ShowUIDialog", "立绘结束", "HotFix_SkinChange" })
		{
			events.AddListener(name, _changed);
		}

		foreach (string name in new[] { "PauseGame", "SceneChange", "SceneLoadStart", "立绘开始" })
		{
			events.AddListener(name, _blocked);
		}
	}

	/// <summary>
	/// Returns the interpreted type's full name for script-hosted objects, or an empty string for
	/// null or native objects.
	/// </summary>
	static string TypeName(Il2CppSystem.Object model) =>
		model?.TryCast<ILTypeInstance>()?.Type.FullName ?? string.Empty;

	/// <summary>
	/// Reads the state machine's static mark bag. If the bag is unavailable or holds the completion
	/// mark, reading is suspended once and false is returned, with the reason logged through Wait.
	/// </summary>
	bool PhaseActive()
	{
		MarkBag marks = UiAccess.StaticValue("HotFix_Project.VStateMachine.VStateMachine", "m_mark")?.TryCast<MarkBag>();
		string reason = marks is null ? "phase_state_unavailable" : marks.Has("成功潜入") ? "phase_completed" : null;
		if (reason is null)
		{
			return true;
		}

		if (!_suspended)
		{
			Suspend();
		}

		return Wait(reason);
	}

	/// <summary>
	/// Wires one actor's callbacks: a Spine change re-attaches animation listeners, animation start
	/// and completion request reads, footstep events go to OnFootstep, and alert-zone enable, enter
	/// and exit also request reads. Each delegate is stored on the actor so Detach can remove
	/// exactly these instances.
	/// </summary>
	void Attach(Actor actor)
	{
		actor.Changed = DelegateSupport.ConvertDelegate<Il2CppSystem.Action>(new Action(() => Guard(() =>
		{
			AttachAnimation(actor);
			Request();
		})));
		actor.Spine.EventChangedSpine += actor.Changed;
		actor.Started = DelegateSupport.ConvertDelegate<Spine.AnimationState.TrackEntryDelegate>(
			new Action<TrackEntry>(_ => Guard(Request)));
		actor.Completed = DelegateSupport.ConvertDelegate<Spine.AnimationState.TrackEntryDelegate>(
			new Action<TrackEntry>(entry => Guard(() => OnAnimationCompleted(actor, entry))));
		actor.Audio = new StealthFootstepAudio(_log, _diagnostics);
		actor.Footstep = DelegateSupport.ConvertDelegate<Spine.AnimationState.TrackEntryEventDelegate>(
			new Action<TrackEntry, Spine.Event>((entry, step) => OnFootstep(actor, entry, step)));
		if (actor.Zone)
		{
			actor.AlertChanged = DelegateSupport.ConvertDelegate<Il2CppSystem.Action<AlertZone>>(
				new Action<AlertZone>(_ => Guard(Request)));
			actor.Zone.EventChangeEnable += actor.AlertChanged;
			actor.Zone.EventOnEnter += actor.AlertChanged;
			actor.Zone.EventOnExit += actor.AlertChanged;
		}

		AttachAnimation(actor);
	}

	/// <summary>
	/// Looping completions fire every cycle, so they only trigger a read for actors with a Source
	/// on track 0; a non-looping completion always does.
	/// </summary>
	void OnAnimationCompleted(Actor actor, TrackEntry entry)
	{
		if (entry.Loop && (actor.Source is null || entry.TrackIndex != 0))
		{
			return;
		}

		Request();
	}

	/// <summary>
	/// Moves the start, complete and event listeners when the actor's current animation state
	/// object changes, comparing native pointers. Footstep audio is stopped during the swap so a
	/// sound from the old state does not linger.
	/// </summary>
	static void AttachAnimation(Actor actor)
	{
		Spine.AnimationState state = actor.Spine ? actor.Spine.CurrentSA?.CurState : null;
		nint? current = state?.Pointer;
		nint? attached = actor.Animation?.Pointer;
		if (current == attached)
		{
			return;
		}

		if (actor.Animation is not null)
		{
			actor.Animation.Start -= actor.Started;
			actor.Animation.Complete -= actor.Completed;
			actor.Animation.Event -= actor.Footstep;
		}

		actor.Audio?.Stop();
		actor.Animation = state;
		if (state is not null)
		{
			state.Start += actor.Started;
			state.Complete += actor.Completed;
			state.Event += actor.Footstep;
		}
	}

	/// <summary>
	/// Undoes Attach for one actor, removing every delegate it stored and disposing its footstep
	/// audio; each step checks for null or a destroyed object so a partly attached actor can still
	/// be detached.
	/// </summary>
	static void Detach(Actor actor)
	{
		if (actor.Animation is not null)
		{
			actor.Animation.Start -= actor.Started;
			actor.Animation.Complete -= actor.Completed;
			actor.Animation.Event -= actor.Footstep;
		}

		actor.Audio?.Dispose();
		actor.Audio = null;
		actor.Footstep = null;
		if (actor.Spine && actor.Changed is not null)
		{
			actor.Spine.EventChangedSpine -= actor.Changed;
		}

		if (actor.Zone && actor.AlertChanged is not null)
		{
			actor.Zone.EventChangeEnable -= actor.AlertChanged;
			actor.Zone.EventOnEnter -= actor.AlertChanged;
			actor.Zone.EventOnExit -= actor.AlertChanged;
		}

		actor.Animation = null;
		actor.Started = actor.Completed = null;
		actor.Changed = null;
		actor.AlertChanged = null;
	}

	/// <summary>
	/// Counts a footstep only when it comes from the looping base track, that track belongs to the
	/// actor's current animation state and is its current entry, and the clip name is a movement
	/// clip.
	/// </summary>
	bool MovingTrack(Actor actor, TrackEntry entry)
	{
		if (entry.TrackIndex != 0 || !entry.Loop)
		{
			return false;
		}

		if (actor.Animation?.Pointer != actor.Spine.CurrentSA?.CurState?.Pointer)
		{
			return false;
		}

		if (actor.Animation?.GetCurrent(0)?.Pointer != entry.Pointer)
		{
			return false;
		}

		Spine.Animation animation = entry.Animation;
		return animation is not null && StealthFootstepAudio.IsMoving(animation.Name);
	}

	/// <summary>
	/// Runs its own try block instead of Guard, so a footstep error disables only footsteps. Actors
	/// with a Source must pass the same on-screen check as spoken guards; actors without one skip
	/// it. The final argument passed to Play tells the audio whether the actor has no Source.
	/// </summary>
	void OnFootstep(Actor actor, TrackEntry entry, Spine.Event step)
	{
		if (!ModRuntime.AssistanceEnabled || _failed || _footstepsFailed || _stopped || !Active || !actor.Spine)
		{
			return;
		}

		try
		{
			if (!StealthFootstepAudio.IsStep(step.Data.Name))
			{
				return;
			}

			if (!MovingTrack(actor, entry) || !Context())
			{
				return;
			}

			if (actor.Source is not null)
			{
				Camera camera = Camera.main;
				if (!camera || !camera.isActiveAndEnabled || !camera.orthographic || !Visible(actor, camera, out Rect _))
				{
					return;
				}
			}

			FootstepTrace(actor, "event_" + step.Data.Name + "_clip_" + entry.Animation.Name);
			(string, string)? cue = FootstepCue(actor);
			if (!cue.HasValue || !StealthFootstepAudio.Ready(cue.Value.Item2))
			{
				FootstepTrace(actor, "material_or_audio_not_ready");
				return;
			}

			actor.Audio.Play(actor.Spine.transform.position, cue.Value, actor.Spine.GetInstanceID(), actor.Source is null);
		}
		catch (Exception error)
		{
			FootstepFailed(error);
		}
	}

	/// <summary>
	/// Logs each distinct actor and reason pair once, up to 32 in total.
	/// </summary>
	void FootstepTrace(Actor actor, string reason)
	{
		string key = actor.Spine.Pointer + ":" + reason;
		if (_diagnostics && _footstepReasons.Count < 32 && _footstepReasons.Add(key))
		{
			_log($"STEALTH_FOOTSTEP_WAIT actor={actor.Spine.GetInstanceID()} reason={reason}");
		}
	}

	/// <summary>
	/// Runs once: disposes every actor's footstep audio, logs the error and tells the user. Later
	/// footstep events stop at the _footstepsFailed check.
	/// </summary>
	internal void FootstepFailed(Exception error)
	{
		if (_footstepsFailed)
		{
			return;
		}

		_footstepsFailed = true;
		foreach (Actor actor in _actors.Values)
		{
			actor.Audio?.Dispose();
			actor.Audio = null;
		}

		_log($"STEALTH_FOOTSTEPS_DISABLED_AFTER_ERROR {error}");
		_speech.Speak(Loc.Get("StealthFootstepsUnavailable"), false);
	}

	/// <summary>
	/// Reduces facing to its sign and requests a read only when the sign flips. For example, values
	/// 0.5 then 2.0 both give 1, so the second is ignored; a later -1 triggers a read. Zero and
	/// non-finite values are ignored.
	/// </summary>
	internal void OnFacingCommitted(SpinePlayable spine, float value)
	{
		if (_failed || !_actors.TryGetValue(spine.Pointer, out Actor actor) || !float.IsFinite(value) || value == 0f)
		{
			return;
		}

		int direction = Math.Sign(value);
		if (actor.LastDirection == direction)
		{
			return;
		}

		actor.LastDirection = direction;
		Request();
	}

	/// <summary>
	/// Only objects that are an ancestor or a descendant of the root matter; deactivating one that
	/// hides the root suspends reading.
	/// </summary>
	internal void OnActiveChanged(GameObject target)
	{
		Guard(() =>
		{
			if (!_root || !target ||
			    !target.transform.IsChildOf(_root.transform) && !_root.transform.IsChildOf(target.transform))
			{
				return;
			}

			if (!Active)
			{
				Suspend();
				return;
			}

			Request();
		});
	}

	/// <summary>
	/// Text starting to type inside the tracked dialogue box suspends reading so speech does not
	/// overlap the dialogue.
	/// </summary>
	internal void OnPrepared(DialogTextEffect effect)
	{
		Guard(() =>
		{
			if (effect)
			{
				BaseView dialog = UiAccess.Parent(effect.transform, "UIDialogLabel_View");
				if (dialog is not null)
				{
					TrackDialogue(dialog);
				}
			}

			if (_dialog && effect && effect.transform.IsChildOf(_dialog.transform))
			{
				Suspend();
				Request();
			}
		});
	}

	/// <summary>
	/// Returns the first active table view whose state machine is on the hiding-table path and
	/// whose current state has both entered and inState set and has one of the two allowed state
	/// types; otherwise null. A non-null result means the player is hiding.
	/// </summary>
	Il2CppSystem.Object TableState()
	{
		foreach (BaseView view in _tables)
		{
			if (!UiAccess.Active(view))
			{
				continue;
			}

			Il2CppSystem.Object vsm = UiAccess.Value(view, "VSM");
			Il2CppSystem.Object state = vsm is null ? null : UiAccess.Value(vsm, "m_currentState");
			if (state is null)
			{
				continue;
			}

			string path = UiAccess.Value(vsm, "path")?.ToString();
			string type = TypeName(state);
			if (path == "Chapter_5/夜晚潜入剧情/潜入桌子" &&
			    InvestigationAccess.Bool(state, "entered") && InvestigationAccess.Bool(state, "inState") &&
			    (type == "HotFix_Project.VStateMachine.VState_DialogNormalNew" ||
			     type == "HotFix_Project.VStateMachine.VState_PlayOnceSpineOfPlayer"))
			{
				return state;
			}
		}

		return null;
	}

	/// <summary>
	/// True when the active dialogue's current item is based on that exact hiding state, matched by
	/// native pointer.
	/// </summary>
	bool TableDialogue(Il2CppSystem.Object state)
	{
		if (state is null || !UiAccess.Active(_dialog))
		{
			return false;
		}

		Il2CppSystem.Object basic = UiAccess.Value(_dialog, "basicDialogInfo");
		Il2CppSystem.Object item = basic is null ? null : UiAccess.Value(basic, "curItem");
		return item is not null && UiAccess.Value(item, "baseState") is { } hidden && hidden.Pointer == state.Pointer;
	}

	/// <summary>
	/// Rebinds and then allows browsing during a hiding dialogue only if the context is valid. Any
	/// exception makes Guard leave the result false.
	/// </summary>
	internal bool CanBrowseWhileHiding()
	{
		bool allowed = false;

		Guard(() =>
		{
			Bind();
			allowed = Context() && TableDialogue(TableState());
		});

		return allowed;
	}

	internal void OnNearbyTargetsReady()
	{
		if (_nearbyPending)
		{
			Request();
		}
	}

	/// <summary>
	/// Reasons meaning the nearby-target list will become available later, as opposed to being
	/// truly empty or unavailable.
	/// </summary>
	static bool NearbyListPending(string reason) =>
		reason is "target_panel_offscreen" or "target_container_inactive" or "target_panel_hidden" or
			"menu_input_not_ready" or "nonexclusive_frame_blocked" or
			"target_panel_nonexclusive_frame_blocked";

	/// <summary>
	/// Returns true when the view has no input block. Otherwise it logs the prefixed reason and
	/// returns false, and it remembers whether the block was only a nonexclusive frame.
	/// </summary>
	bool InputReady(BaseView view)
	{
		string reason = UiAccess.NonexclusiveInputBlockReason(view);
		_frameBlocked = reason == "nonexclusive_frame_blocked";
		return reason is null || Wait("input_" + reason);
	}

	/// <summary>
	/// Logs each distinct reason once, up to 64 in total, and always returns false so callers can
	/// write return Wait(reason).
	/// </summary>
	bool Wait(string reason)
	{
		if (_diagnostics && _waitReasons.Count < 64 && _waitReasons.Add(reason))
		{
			_log($"STEALTH_WAIT reason={reason} root={(_root ? _root.GetInstanceID() : 0)}");
		}

		return false;
	}

	/// <summary>
	/// Decides whether a guard is genuinely on screen through ordered checks, each logging its
	/// reason through Hidden. The checks cover component state, being under the root in the same
	/// scene, opaque art, renderer visibility, the camera layer, the viewport and clip range, and
	/// fully opaque dialogue masks. On success, screen is the pixel rectangle of the guard's
	/// projected bounds.
	/// </summary>
	bool Visible(Actor actor, Camera camera, out Rect screen)
	{
		screen = default;
		if (!actor.Spine || !actor.Spine.isActiveAndEnabled)
		{
			return Hidden(actor, "spine_inactive");
		}
		if (!actor.Source)
		{
			return Hidden(actor, "source_component_gone");
		}
		if (!UiAccess.Active(actor.Source))
		{
			return Hidden(actor, "source_inactive");
		}
		if (!actor.Source.transform.IsChildOf(_root.transform) || actor.Source.gameObject.scene.handle != _root.scene.handle)
		{
			return Hidden(actor, "source_scope");
		}

		SpineSA current = actor.Spine.CurrentSA;
		SkeletonAnimation skeleton = current?.SkeletonAnim;
		Renderer renderer = skeleton ? skeleton.GetComponent<Renderer>() : null;
		if (!skeleton || !skeleton.isActiveAndEnabled || skeleton.Skeleton is null)
		{
			return Hidden(actor, "art_inactive");
		}
		if (skeleton.Skeleton.A < 1f)
		{
			return Hidden(actor, "art_not_opaque");
		}
		if (!renderer || !renderer.enabled)
		{
			return Hidden(actor, "renderer_disabled");
		}
		if (!renderer.isVisible)
		{
			return Hidden(actor, "renderer_not_visible");
		}
		if (!StealthAccess.FullyShown(skeleton.transform))
		{
			return Hidden(actor, "ancestor_not_shown");
		}
		// The layer must be one of the bits set in the camera's culling mask; layer 8, for
		// example, tests bit value 256.
		if ((camera.cullingMask & (1 << skeleton.gameObject.layer)) == 0)
		{
			return Hidden(actor, "camera_layer");
		}

		Bounds bounds = renderer.bounds;
		Vector3 minimum = new(float.PositiveInfinity, float.PositiveInfinity, float.PositiveInfinity);
		Vector3 maximum = new(float.NegativeInfinity, float.NegativeInfinity, float.NegativeInfinity);
		// Bits 0, 1 and 2 of the corner index pick min or max on x, y and z, so the eight indices
		// cover every corner of the bounds.
		for (int corner = 0; corner < 8; corner++)
		{
			Vector3 point = camera.WorldToViewportPoint(new Vector3(
				(corner & 1) == 0 ? bounds.min.x : bounds.max.x,
				(corner & 2) == 0 ? bounds.min.y : bounds.max.y,
				(corner & 4) == 0 ? bounds.min.z : bounds.max.z));
			minimum = Vector3.Min(minimum, point);
			maximum = Vector3.Max(maximum, point);
		}
		if (!StealthState.InView(minimum.x, minimum.y, maximum.x, maximum.y, minimum.z, maximum.z,
			    camera.nearClipPlane, camera.farClipPlane))
		{
			return Hidden(actor, "viewport_or_clip");
		}

		Rect pixel = camera.pixelRect;
		// Viewport coordinates are clamped to 0 to 1 before scaling, so a guard partly off screen
		// gets a rectangle cut at the camera edge.
		screen = Rect.MinMaxRect(
			pixel.x + Mathf.Clamp01(minimum.x) * pixel.width, pixel.y + Mathf.Clamp01(minimum.y) * pixel.height,
			pixel.x + Mathf.Clamp01(maximum.x) * pixel.width, pixel.y + Mathf.Clamp01(maximum.y) * pixel.height);
		foreach (Image mask in _dialogMasks)
		{
			// Masks that are translucent anywhere in their own or inherited alpha, or not fully
			// shown, cannot hide a guard and are skipped.
			if (!mask || !mask.isActiveAndEnabled || mask.color.a < 1f || mask.canvasRenderer.GetInheritedAlpha() < 1f ||
			    !StealthAccess.FullyShown(mask.transform))
			{
				continue;
			}

			Il2CppStructArray<Vector3> corners = new(4);
			mask.rectTransform.GetWorldCorners(corners);
			Canvas maskCanvas = mask.canvas;
			// Overlay canvases map world corners to screen with a null camera; other render modes
			// use the canvas camera.
			Camera uiCamera = maskCanvas && maskCanvas.renderMode is not RenderMode.ScreenSpaceOverlay ? maskCanvas.worldCamera : null;
			Vector2[] points = corners.Select(point => RectTransformUtility.WorldToScreenPoint(uiCamera, point)).ToArray();
			Rect coverage = Rect.MinMaxRect(points.Min(point => point.x), points.Min(point => point.y),
				points.Max(point => point.x), points.Max(point => point.y));
			if (StealthState.Covered(screen.xMin, screen.yMin, screen.xMax, screen.yMax,
				    coverage.xMin, coverage.yMin, coverage.xMax, coverage.yMax))
			{
				return Hidden(actor, "dialog_mask");
			}
			// A partial overlap keeps the guard visible and is only traced for diagnostics.
			if (coverage.Overlaps(screen))
			{
				GuardTrace($"{actor.Spine.Pointer}:dialog_partial",
					$"actor={actor.Spine.GetInstanceID()} reason=dialog_partial");
			}
		}

		GuardTrace($"{actor.Spine.Pointer}:visible", $"actor={actor.Spine.GetInstanceID()} reason=visible");
		return true;
	}

	/// <summary>
	/// Always returns false after tracing, so visibility checks can return it directly.
	/// </summary>
	bool Hidden(Actor actor, string reason)
	{
		string key = actor.Spine.Pointer + ":" + reason;
		GuardTrace(key, $"actor={(actor.Spine ? actor.Spine.GetInstanceID() : 0)} reason={reason}");
		return false;
	}

	/// <summary>
	/// Logs each distinct key once, up to 96 in total.
	/// </summary>
	void GuardTrace(string key, string detail)
	{
		if (_diagnostics && _guardReasons.Count < 96 && _guardReasons.Add(key))
		{
			_log("STEALTH_GUARD " + detail);
		}
	}

	/// <summary>
	/// Describes a target by direction and rounded distance from the player; an offset of (3, 4)
	/// gives distance 5.
	/// </summary>
	static string Position(Vector3 target)
	{
		Vector2 offset = (Vector2)target - PlayerMain.Ins.Basic.Position;
		return string.Format(Loc.Get("StealthGuardPosition"), Loc.Get(ExplorationText.Direction(offset.x, offset.y)), Math.Round(offset.magnitude));
	}

	/// <summary>
	/// Builds browse entries for on-screen guards with the same status text as a manual read. If an
	/// error occurs, Guard sets _failed, and the partly filled list is replaced by an empty one.
	/// </summary>
	internal IReadOnlyList<BrowseTarget> CurrentGuardTargets()
	{
		var result = new List<BrowseTarget>();
		Guard(() =>
		{
			Bind();
			if (!Context())
			{
				return;
			}

			Camera camera = Camera.main;
			if (!camera || !camera.isActiveAndEnabled || !camera.orthographic)
			{
				return;
			}

			foreach (Actor actor in _actors.Values.Where(actor => actor.Source is not null))
			{
				if (!Visible(actor, camera, out Rect _))
				{
					continue;
				}

				SpineSA current = actor.Spine.CurrentSA;
				TrackEntry entry = current.CurState?.GetCurrent(0);
				Spine.Animation animation = entry?.Animation;
				string action = animation is null ? "StealthGuardOtherAction" : StealthState.GuardKey(animation.Name);
				int facing = StealthState.Facing(actor.Spine.Orientations, current.ScaleX,
					current.SkeletonAnim.transform.lossyScale.x, actor.Spine.SpineIsReverse);
				Vector3 worldPosition = actor.Spine.transform.position;
				string label = string.Format(Loc.Get("StealthGuardStatus"), Position(worldPosition),
					Loc.Get(facing == 1 ? "StealthFacingRight" : facing == -1 ? "StealthFacingLeft" : "StealthFacingUnavailable"),
					Loc.Get(action));
				result.Add(new BrowseTarget(actor.Spine.Pointer, worldPosition,
					(Vector2)worldPosition - PlayerMain.Ins.Basic.Position, label, ExplorationText.Category(), null));
			}
		});

		return _failed ? Array.Empty<BrowseTarget>() : result;
	}

	internal void CompletePendingRead()
	{
		Guard(Read);
	}

	/// <summary>
	/// Handles the overview and stop shortcuts unless another feature reserves the key. It reports
	/// the key as handled only while a root is bound and the context is valid, or the frame is
	/// merely blocked. Overview clears a stop, marks the read as manual and reads immediately.
	/// </summary>
	internal bool OnShortcut(bool overview, bool stop)
	{
		bool handled = false;
		Guard(() =>
		{
			if (!overview && !stop)
			{
				return;
			}

			if (UiAccess.KeyReserved(stop ? KeyCode.F7 : KeyCode.F6, null))
			{
				return;
			}

			Bind();
			if (!_root || !Context() && !_frameBlocked)
			{
				return;
			}

			handled = true;
			if (stop)
			{
				Stop();
				return;
			}

			_stopped = false;
			_manual = true;
			Request();
			CompletePendingRead();
		});

		return handled;
	}

	/// <summary>
	/// Pauses everything transient (danger, pending and manual reads, this handler's speech,
	/// footstep sounds) but keeps bindings, so the next Read speaks a full status.
	/// </summary>
	void Suspend()
	{
		SuspendDanger();
		_pending = _manual = false;
		_suspended = true;
		if (_hasSpeech)
		{
			_speech.Stop();
		}

		_hasSpeech = false;
		foreach (Actor actor in _actors.Values)
		{
			actor.Audio?.Stop();
		}
	}

	internal void Stop()
	{
		_stopped = true;
		Suspend();
	}

	internal void OnFocusChanged(bool focused)
	{
		Guard(() =>
		{
			if (!focused)
			{
				Suspend();
				return;
			}

			Request();
		});
	}

	/// <summary>
	/// Tears down the whole session: detaches actors, removes every stored listener and clears all
	/// state except _failed and _footstepsFailed. Suspend runs first so audio and speech stop
	/// before their objects are released.
	/// </summary>
	internal void Reset()
	{
		Suspend();
		ResetDanger();
		foreach (Actor actor in _actors.Values)
		{
			Detach(actor);
		}

		_actors.Clear();
		_tables.Clear();
		_player = null;
		if (_controller)
		{
			if (_down is not null)
			{
				_controller.EventCommonOperateDown -= _down;
			}
			if (_tap is not null)
			{
				_controller.EventCommonOperateTap -= _tap;
			}
			if (_up is not null)
			{
				_controller.EventCommonOperateUp -= _up;
			}
		}

		if (_events is not null)
		{
			foreach (string name in new[] { "SceneLoadFinished", "ResumeGame", "HideUIDialog", "ShowUIDialog", "立绘结束", "HotFix_SkinChange" })
			{
				_events.RemoveListener(name, _changed);
			}

			foreach (string name in new[] { "PauseGame", "SceneChange", "SceneLoadStart", "立绘开始" })
			{
				_events.RemoveListener(name, _blocked);
			}
		}

		_root = null;
		_dialog = null;
		_scene = _menu = null;
		_manager = null;
		_registry = null;
		_entryOwner = IntPtr.Zero;
		_controller = null;
		_up = null;
		_down = _tap = null;
		_events = null;
		_changed = _blocked = null;
		_verified = null;
		_dialogMasks = Array.Empty<Image>();
		_rootKey = _pose = string.Empty;
		_waitReasons.Clear();
		_guardReasons.Clear();
		_nearbyReasons.Clear();
		_traces = 0;
		_footstepReasons.Clear();
		_floors = null;
		// _stopped is also cleared here, so a new session starts with automatic reading on.
		_pending = _manual = _entered = _stopped = _suspended = _hasSpeech = _frameBlocked = _frameRetry = _nearbyPending = false;
	}

	/// <summary>
	/// Every exception inside the action disables the handler for good, resets it and tells the
	/// user once; later calls do nothing.
	/// </summary>
	void Guard(Action action)
	{
		if (_failed)
		{
			return;
		}

		try
		{
			action();
		}
		catch (Exception error)
		{
			_failed = true;
			Reset();
			_log($"STEALTH_DISABLED_AFTER_ERROR {error}");
			_speech.Speak(Loc.Get("StealthFailed"), false);
		}
	}

	/// <summary>
	/// Even when no read is pending, danger is updated. When the context is invalid only because of
	/// a frame block, one retry is re-armed; the manual flag is saved first because Suspend clears
	/// it.
	/// </summary>
	void Read()
	{
		if (!_pending)
		{
			CompleteDangerPending();
			return;
		}

		_pending = false;
		Bind();
		CompleteDangerPending();
		if (!Context())
		{
			bool retry = _frameBlocked && !_frameRetry;
			bool manual = _manual;
			Suspend();
			if (retry)
			{
				_pending = _frameRetry = true;
				_manual = manual;
			}

			return;
		}

		_frameRetry = false;
		Camera camera = Camera.main;
		if (!camera || !camera.isActiveAndEnabled || !camera.orthographic)
		{
			Wait("camera_unavailable");
			return;
		}

		var parts = new List<string>();
		Il2CppSystem.Object table = TableState();
		TrackEntry entry = _player.Spine.CurrentSA?.CurState?.GetCurrent(0);
		Spine.Animation animation = entry?.Animation;
		// Being at the hiding table changes which pose key is chosen.
		string pose = animation is not null
			? StealthState.PoseKey(animation.Name, entry.IsComplete, table is not null)
			: "StealthPoseUnavailable";
		// The pose is spoken on a manual read, on the first read, after a suspension, or when it
		// differs from the last pose.
		if (_manual || !_entered || _pose != pose || _suspended)
		{
			parts.Add(Loc.Get(pose));
		}

		_pose = pose;
		int visible = 0;
		foreach (Actor actor in _actors.Values.Where(actor => actor.Source is not null))
		{
			if (!Visible(actor, camera, out Rect _))
			{
				// A hidden guard's snapshot is cleared, so it is announced again when it
				// reappears.
				actor.Snapshot = string.Empty;
				continue;
			}

			visible++;
			SpineSA current = actor.Spine.CurrentSA;
			Spine.Animation guardAnimation = current.CurState?.GetCurrent(0)?.Animation;
			string action = guardAnimation is null ? "StealthGuardOtherAction" : StealthState.GuardKey(guardAnimation.Name);
			int facing = StealthState.Facing(actor.Spine.Orientations, current.ScaleX,
				current.SkeletonAnim.transform.lossyScale.x, actor.Spine.SpineIsReverse);
			// A snapshot joins the facing sign and action key, for example "-1:" plus the action
			// key; a guard is re-announced only when this text changes, unless a full read is due.
			string snapshot = $"{facing}:{action}";
			if (_manual || !_entered || _suspended || actor.Snapshot != snapshot)
			{
				string direction = Loc.Get(facing == 1 ? "StealthFacingRight" : facing == -1 ? "StealthFacingLeft" : "StealthFacingUnavailable");
				parts.Add(_manual
					? string.Format(Loc.Get("StealthGuardStatus"), Position(actor.Spine.transform.position), direction, Loc.Get(action))
					: string.Format(Loc.Get("StealthGuardChange"), direction, Loc.Get(action)));
			}

			actor.Snapshot = snapshot;
		}

		// The summary section (no visible guards, nearby targets, help) appears only on full reads
		// or when a pending nearby list may now be ready.
		if (_manual || !_entered || _suspended || _nearbyPending)
		{
			if ((_manual || !_entered || _suspended) && visible == 0)
			{
				parts.Add(Loc.Get("StealthNoVisibleGuards"));
			}

			if (table is null)
			{
				string reason = null;
				// The nearby query fills reason; a pending reason suppresses the list and leaves
				// _nearbyPending set for OnNearbyTargetsReady.
				string nearby = Plugin.Instance?.Exploration?.CurrentNearbyTargets(_root.transform, out reason);
				_nearbyPending = NearbyListPending(reason);
				if (reason is not null && _diagnostics && _nearbyReasons.Count < 16 && _nearbyReasons.Add(reason))
				{
					_log($"STEALTH_NEARBY_WAIT reason={reason} pending={_nearbyPending}");
				}

				if (!_nearbyPending)
				{
					parts.Add(nearby is null ? Loc.Get("StealthTargetsUnavailable")
						: nearby.Length == 0 ? Loc.Get("StealthNoNearbyTargets")
						: string.Format(Loc.Get("StealthNearbyTargets"), nearby));
				}
				else if (_manual)
				{
					parts.Add(Loc.Get("StealthTargetsNotReady"));
				}
			}
			else
			{
				_nearbyPending = false;
			}

			// Help is spoken on manual reads, and on the first read only while standing and not
			// hiding.
			if (_manual || !_entered && table is null && pose == "StealthStanding")
			{
				parts.Add(Loc.Get(table is null ? "StealthHelp" : "StealthHidingHelp"));
			}
		}

		if (parts.Count > 0)
		{
			_speech.Speak(StoryText.Join(parts, "\n"), _manual);
			_hasSpeech = true;
		}

		if (_diagnostics && _traces++ < 64)
		{
			_log($"STEALTH_READ scene={_root.scene.handle} visible={visible} manual={_manual} pose={pose} guards={_actors.Values.Count(actor => actor.Source is not null)} spoken_parts={parts.Count}");
		}

		// A completed read ends manual mode and suspension and marks the session as entered, so
		// later reads speak only changes.
		_manual = false;
		_entered = true;
		_suspended = false;
	}

	/// <summary>
	/// Per-actor state and the delegates subscribed for it. Read and CurrentGuardTargets treat only
	/// actors with a Source as guards; footsteps from actors without one play without the
	/// visibility check.
	/// </summary>
	sealed class Actor
	{
		internal readonly SpinePlayable Spine;
		internal readonly BaseView Source;
		internal readonly AlertZone Zone;
		internal global::Spine.AnimationState Animation;
		internal global::Spine.AnimationState.TrackEntryDelegate Started;
		internal global::Spine.AnimationState.TrackEntryDelegate Completed;
		internal global::Spine.AnimationState.TrackEntryEventDelegate Footstep;
		internal StealthFootstepAudio Audio;
		internal Il2CppSystem.Action Changed;
		internal Il2CppSystem.Action<AlertZone> AlertChanged;
		/// <summary>
		/// Sign of the last committed facing, 0 until the first one.
		/// </summary>
		internal int LastDirection;
		internal BoxCollider2D DangerBox;
		internal Vector3 DangerPosition;
		internal bool DangerPositionKnown;
		/// <summary>
		/// Last spoken facing and action pair, compared by Read to detect changes.
		/// </summary>
		internal string Snapshot = string.Empty;

		internal Actor(SpinePlayable spine, BaseView source, AlertZone zone)
		{
			Spine = spine;
			Source = source;
			Zone = zone;
		}
	}
}
