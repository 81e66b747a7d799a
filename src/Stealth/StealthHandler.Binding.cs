using Alert;
using System;
using System.Linq;
using Spine.Unity;
using SpinePlayables;
using UnityEngine;
using UnityEngine.UI;
using BelbeMex.ModInterface;
using BelbeMex.SystemUi;

namespace BelbeMex.Stealth;

internal sealed partial class StealthHandler
{
	/// <summary>
	/// The sneaking entry counts only while the scene's state-machine manager still has it among its
	/// registered machines.
	/// </summary>
	bool RootRegistered()
	{
		if (!_root || _registry is null)
		{
			return Wait("root_registry_missing");
		}

		foreach (Il2CppSystem.Object value in UiAccess.DictionaryValues(_registry))
		{
			if (value.Pointer == _entryOwner)
			{
				return true;
			}
		}

		return Wait("root_not_registered");
	}

	/// <summary>
	/// Remembers the dialogue view and its images; an opaque one that fully covers a guard hides it.
	/// </summary>
	void TrackDialogue(BaseView view)
	{
		if (!view || _dialog?.Pointer == view.Pointer)
		{
			return;
		}

		_dialog = view;
		_dialogMasks = view.GetComponentsInChildren<Image>(true).ToArray();
	}

	/// <summary>
	/// Finds the scene's state-machine registry, the player and the guards under the root with their
	/// alert zones, and the hiding tables. Actors already bound keep their listeners; actors whose
	/// spine is gone are detached.
	/// </summary>
	void Bind()
	{
		if (!_root)
		{
			return;
		}

		_manager = UiAccess.StaticValue("HotFix_Project.VStateMachine.SceneVStateMachinableManager", "Ins");
		_registry = _manager is null ? null : UiAccess.Value(_manager, "m_vsmDic")?.TryCast<Il2CppSystem.Collections.IDictionary>();
		foreach (var pair in _actors.Where(pair => !pair.Value.Spine).ToArray())
		{
			Detach(pair.Value);
			_actors.Remove(pair.Key);
			if (ReferenceEquals(_player, pair.Value))
			{
				_player = null;
			}
		}

		PlayerMain main = PlayerMain.Ins;
		SpinePlayable playerSpine = main ? main.GetComponentInChildren<SpinePlayable>(true) : null;
		if (playerSpine && _player?.Spine.Pointer != playerSpine.Pointer)
		{
			if (_player is not null)
			{
				Detach(_player);
				_actors.Remove(_player.Spine.Pointer);
			}

			_player = Add(playerSpine, null, null);
		}

		_dangerBody = main ? main.GetComponentInChildren<CapsuleCollider2D>(true) : null;
		foreach (SpinePlayable spine in _root.GetComponentsInChildren<SpinePlayable>(true))
		{
			if (_actors.ContainsKey(spine.Pointer))
			{
				continue;
			}

			// A guard is a spine inside a view of its own under the root; the entry itself is not one.
			BaseView source = spine.GetComponentInParent<BaseView>();
			if (!source || source.Pointer == _entryOwner)
			{
				continue;
			}

			AlertZone zone = source.GetComponentInChildren<AlertZone>(true);
			Add(spine, source, zone).DangerBox = zone ? zone.GetComponent<BoxCollider2D>() : null;
		}

		_tables.Clear();
		foreach (BaseView view in _root.GetComponentsInChildren<BaseView>(true))
		{
			if (view.Pointer != _entryOwner && UiAccess.Script(view) == "VStateMachine.VStateMachinable")
			{
				_tables.Add(view);
			}
		}
	}

	Actor Add(SpinePlayable spine, BaseView source, AlertZone zone)
	{
		Actor actor = new(spine, source, zone);
		_actors[spine.Pointer] = actor;
		Attach(actor);
		return actor;
	}

	/// <summary>
	/// The sneaking scene is the current context while its root is shown and registered, the phase
	/// is running, nothing is loading or paused, the player and the scene controller are there, no
	/// other dialogue has taken over (the table's hiding dialogue is part of sneaking), the menu
	/// button is shown and the scene takes input this frame.
	/// </summary>
	bool Context()
	{
		_frameBlocked = false;
		if (!Active)
		{
			return Wait("root_inactive");
		}

		if (!RootRegistered() || !PhaseActive())
		{
			return false;
		}

		if (StealthAccess.LoadingOrPaused())
		{
			return Wait("loading_or_paused");
		}

		if (_player is null || !_player.Spine || !_player.Spine.isActiveAndEnabled)
		{
			return Wait("player_unbound");
		}

		if (!UiAccess.Active(_scene))
		{
			return Wait("scene_controller_inactive");
		}

		if (UiAccess.Active(_dialog))
		{
			return TableDialogue(TableState()) || Wait("dialogue_active");
		}

		if (!UiAccess.Active(_menu))
		{
			return Wait("menu_inactive");
		}

		return InputReady(_scene);
	}

	/// <summary>
	/// The step cue for the ground under an actor, from the land type that the game's sound view
	/// for the actor's skeleton reports; null when there is none or the type has no cue.
	/// </summary>
	(string, string)? FootstepCue(Actor actor)
	{
		SkeletonAnimation skeleton = actor.Spine.CurrentSA?.SkeletonAnim;
		if (!skeleton)
		{
			return null;
		}

		foreach (BaseView view in UnityEngine.Object.FindObjectsOfType<BaseView>())
		{
			if (UiAccess.Script(view) != "CRISceneSpine" || view.viewModel is null ||
			    UiAccess.Value(view, "skeletonAnimation")?.TryCast<Component>() is not { } owner ||
			    owner.gameObject.Pointer != skeleton.gameObject.Pointer)
			{
				continue;
			}

			Il2CppSystem.Object terrain = UiAccess.Value(view, "CRILandType");
			return terrain is null ? null : StealthFootstepAudio.Cue(terrain.Unbox<int>());
		}

		return null;
	}

	/// <summary>
	/// True when the game is about to play the player's own step and this handler plays that step
	/// itself, so the game's copy is skipped and the step is not heard twice.
	/// </summary>
	internal bool ReplacesNativePlayerStep(string cue, string sheet, Transform source)
	{
		// Cheap checks first: every positioned sound of the game passes through here.
		if (_failed || _footstepsFailed || _stopped || !_root || _player is null || !source ||
		    !ModRuntime.AssistanceEnabled || !StealthFootstepAudio.IsNativeStep(cue, sheet))
		{
			return false;
		}

		try
		{
			if (!_player.Spine || _player.Audio is null || !Active)
			{
				return false;
			}

			Transform spine = _player.Spine.transform;
			PlayerMain main = PlayerMain.Ins;
			bool owned = source.IsChildOf(spine) || main && spine.IsChildOf(source) && source.IsChildOf(main.transform);
			if (!owned || !Context())
			{
				return false;
			}

			(string, string)? own = FootstepCue(_player);
			return own.HasValue && StealthFootstepAudio.Ready(own.Value.Item2);
		}
		catch (Exception error)
		{
			FootstepFailed(error);
			return false;
		}
	}

	/// <summary>
	/// Works out how close the player is to the guards' danger zones and sounds the enter or leave
	/// cue when the level changes: an awake guard's zone counts as level 2, a sleeping guard's as
	/// level 1. The zone sizes are known only for the verified scene files; without them no danger
	/// cue sounds.
	/// </summary>
	void CompleteDangerPending()
	{
		if (!_dangerPending || _dangerFailed || _failed)
		{
			return;
		}

		_dangerPending = false;
		try
		{
			if (!ModRuntime.AssistanceEnabled || _stopped || !Context())
			{
				return;
			}

			_verified ??= StealthAccess.Verify(true);
			if (_verified != true)
			{
				Wait("danger_sources_unverified");
				return;
			}

			if (!_dangerBody || !_dangerBody.isActiveAndEnabled)
			{
				Wait("danger_body_missing");
				return;
			}

			Vector3 scale = _dangerBody.transform.lossyScale;
			Vector3 center = _dangerBody.transform.TransformPoint(_dangerBody.offset);
			float radius = MathF.Abs(_dangerBody.size.x * scale.x) / 2f;
			float segment = MathF.Max(0f, MathF.Abs(_dangerBody.size.y * scale.y) / 2f - radius);
			int level = 0;
			_dangerContributors.Clear();
			foreach (Actor actor in _actors.Values.Where(actor => actor.Source is not null))
			{
				if (!actor.Spine || !actor.Spine.isActiveAndEnabled || !UiAccess.Active(actor.Source) ||
				    !actor.Zone || !actor.Zone.isActiveAndEnabled || !actor.DangerBox || !actor.DangerBox.isActiveAndEnabled ||
				    DangerBox(actor.DangerBox) is not { } zone)
				{
					continue;
				}

				SpineSA current = actor.Spine.CurrentSA;
				string clip = current?.CurState?.GetCurrent(0)?.Animation?.Name;
				bool sleeping = clip == "LowSleep";
				int facing = current?.SkeletonAnim ? StealthState.Facing(actor.Spine.Orientations, current.ScaleX,
					current.SkeletonAnim.transform.lossyScale.x, actor.Spine.SpineIsReverse) : 0;
				if (!StealthDangerGeometry.Near(zone, center.x, center.y, radius, segment, facing, sleeping))
				{
					continue;
				}

				_dangerContributors.Add(actor.Spine.Pointer);
				level = Math.Max(level, sleeping ? 1 : 2);
			}

			var (changed, enter, gain) = _dangerState.Commit(level);
			if (!changed)
			{
				return;
			}

			_dangerAudio ??= new StealthDangerAudio(_log, _diagnostics);
			_dangerAudio.Play(enter, gain);
			if (_diagnostics && _dangerTraces++ < 32)
			{
				_log(FormattableString.Invariant($"STEALTH_DANGER level={level} enter={enter} gain={gain:R} guards={_dangerContributors.Count} player=({center.x:R},{center.y:R})"));
			}
		}
		catch (Exception error)
		{
			DangerFailed(error);
		}
	}
}
