using System;
using System.Collections.Generic;
using System.Linq;
using BelbeMex.Localization;
using BelbeMex.SystemUi;
using UnityEngine;
using UnityEngine.UI;

namespace BelbeMex.Telegraph
{
    internal sealed partial class TelegraphHandler
    {
        /// <summary>
        /// The dial can be read only while its page is shown in front, every bound part is there and
        /// the page takes input this frame. Each failed condition is traced once through Wait.
        /// </summary>
        private bool Ready()
        {
            if (!Active) return Wait("view_inactive");
            if (!Application.isFocused) return Wait("unfocused");
            if (!UiAccess.Shown(_view.transform) || _group && !_group.interactable) return Wait("view_hidden");
            if (!_opView || _opView.viewModel is null || !_handle || !_reply || !_pointer || !_gears || !_submit)
                return Wait("bindings_missing");
            if (UiAccess.NonexclusiveInputBlockReason(_view) is { } reason) return Wait(reason);
            _wait = string.Empty;
            return true;
        }

        /// <summary>
        /// The gears shown on the dial, ordered by rising angle, each named from the table in
        /// TelegraphDial. Null when the game files differ from the ones the table was taken from, or
        /// when any gear does not match its row, so a changed dial is never read by guess.
        /// </summary>
        private List<Gear> CurrentGears()
        {
            _sourcesVerified ??= VerifySources();
            if (_sourcesVerified != true)
            {
                Wait("sources_unverified");
                return null;
            }
            var gears = new List<Gear>();
            for (var index = 0; index < _gears.childCount; index++)
            {
                var rect = _gears.GetChild(index).TryCast<RectTransform>();
                if (!rect || !rect.gameObject.activeInHierarchy) continue;
                var image = rect.GetComponent<Image>();
                if (!Visible(image)) continue;
                var sprite = image.overrideSprite;
                var texture = sprite.texture;
                var area = sprite.rect;
                var id = rect.gameObject.name;
                var angle = rect.localEulerAngles.z;
                var key = texture ? TelegraphDial.TextKey(id, angle, rect.anchoredPosition.x, rect.anchoredPosition.y,
                    sprite.name, texture.name, area.x, area.y, area.width, area.height, texture.width, texture.height) : null;
                if (key is null || !ImageMatches(rect, id, (int)area.width, (int)area.height))
                {
                    Wait("gear_mismatch_" + id);
                    return null;
                }
                gears.Add(new Gear(id, angle, Loc.Get(key)));
            }
            // Every gear of the table must be shown exactly once.
            if (gears.Count != TelegraphDial.Gears.Length || gears.Select(g => g.Id).Distinct().Count() != gears.Count)
            {
                Wait("gear_count_" + gears.Count);
                return null;
            }
            return gears.OrderBy(g => g.Angle).ToList();
        }

        /// <summary>
        /// Speaks once that the telegraph is finished when the game reports success for a dial this
        /// handler has read; true when it did, so the caller reads nothing else.
        /// </summary>
        private bool ReadCompletion()
        {
            if (_completed || !_native || !_native.Success || _round < 0) return false;
            _completed = true;
            ClearRequest();
            Say(Loc.Get("TelegraphCompleted"), false);
            Trace($"TELEGRAPH_COMPLETED round={_round} snapshot={_snapshot}");
            return true;
        }
    }
}
