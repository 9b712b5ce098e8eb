/*
 * Edits whichever object the HUD selected. The constructor looks up every named element under the
 * HUD root and wires its buttons and slider once. `Show` binds a new target and decides which
 * controls apply to it. `Refresh` copies the target's live pose, scale, card and media state back
 * into the controls. Each button routes through `Edit`, `ToggleLabel` or `ToggleMedia`, which
 * change the object first and then call `Refresh`. The panel therefore always shows the object's
 * actual values after a change, not the requested ones. The hosting HUD also calls `Refresh` every
 * frame while the panel is visible.
 */
using System;
using UnityEngine;
using UnityEngine.UIElements;

namespace Gallator.ARToolkit
{
    /// <summary>
    /// Live editor for the selected toolkit object: scale, rotation, lowering,
    /// removal and a per-object information card.
    /// </summary>
    internal sealed class EditPanel
    {
        /// <summary>
        /// Each rotate click turns the object by this many degrees about the vertical axis, so
        /// three clicks to the right add 45 degrees.
        /// </summary>
        private const float RotateStepDegrees = 15f;
        /// <summary>
        /// Each raise or lower click moves the object by this many metres, so five lower clicks
        /// pass -0.02 to `Raise` five times, for 0.1 m in total.
        /// </summary>
        private const float RaiseStepMeters = 0.02f;

        private readonly ARToolkitManager manager;
        private readonly InteractionController interaction;

        private readonly VisualElement root;
        private readonly Label title;
        private readonly Label info;
        private readonly Label values;
        private readonly Slider scale;
        private readonly Button labelButton;
        private readonly Button deleteButton;

        private readonly VisualElement rotateRow;
        private readonly VisualElement heightRow;
        private readonly Button resetButton;
        private readonly Button mediaButton;

        /// <summary>
        /// Null while nothing is selected; every handler checks it before touching the object.
        /// </summary>
        private ToolkitObject target;
        /// <summary>
        /// The selected object's video surface, found in `Show`; it stays null for objects without
        /// one.
        /// </summary>
        private VideoSurface media;

        /// <summary>
        /// Throws InvalidOperationException at the first required element the layout lacks.
        /// ARToolkitHUD catches it and runs on without an editor.
        /// </summary>
        public EditPanel(VisualElement hudRoot, ARToolkitManager toolkitManager, InteractionController controller)
        {
            manager = toolkitManager;
            interaction = controller;

            root = Require<VisualElement>(hudRoot, "edit-panel");
            title = Require<Label>(hudRoot, "edit-title");
            info = Require<Label>(hudRoot, "edit-info");
            values = Require<Label>(hudRoot, "edit-values");
            scale = Require<Slider>(hudRoot, "edit-scale");
            labelButton = Require<Button>(hudRoot, "edit-label");
            deleteButton = Require<Button>(hudRoot, "edit-delete");

            Require<Button>(hudRoot, "edit-close").clicked += interaction.ClearSelection;

            Button rotateLeft = Require<Button>(hudRoot, "edit-rotate-left");
            rotateLeft.clicked += () => Edit(m => m.RotateYaw(-RotateStepDegrees));
            Require<Button>(hudRoot, "edit-rotate-right").clicked += () => Edit(m => m.RotateYaw(RotateStepDegrees));
            Button lower = Require<Button>(hudRoot, "edit-lower");
            lower.clicked += () => Edit(m => m.Raise(-RaiseStepMeters));
            Require<Button>(hudRoot, "edit-raise").clicked += () => Edit(m => m.Raise(RaiseStepMeters));
            resetButton = Require<Button>(hudRoot, "edit-reset");
            resetButton.clicked += () => Edit(m => m.ResetPose());
            // The parents of the left-rotate and lower buttons are hidden as a whole, so both
            // buttons of each pair disappear together.
            rotateRow = rotateLeft.parent;
            heightRow = lower.parent;
            // Optional: a layout without a play button still works.
            mediaButton = hudRoot.Q<Button>("edit-media");
            if (mediaButton != null) mediaButton.clicked += ToggleMedia;

            labelButton.clicked += ToggleLabel;
            deleteButton.clicked += interaction.DeleteSelected;

            // Dragging the slider sets the multiplier directly. `Refresh` writes the value back
            // without notifying, so this callback is not re-entered.
            scale.RegisterValueChangedCallback(evt => Edit(m => m.SetScaleMultiplier(evt.newValue)));
        }

        /// <summary>
        /// Visibility is read from the same hidden class that `HudView.SetShown` toggles.
        /// </summary>
        public bool IsVisible => !root.ClassListContains(HudView.HiddenClass);

        public void Show(ToolkitObject selected)
        {
            target = selected;
            // A null selection hides the panel and leaves `target` null, so later `Refresh` calls
            // keep it hidden.
            HudView.SetShown(root, selected != null);
            if (selected == null)
                return;

            // A title that is null, empty or only whitespace falls back to the object's display
            // name.
            title.text = string.IsNullOrWhiteSpace(selected.Info.Title) ? selected.DisplayName : selected.Info.Title;
            info.text = selected.Info.Body;
            HudView.SetShown(info, !string.IsNullOrWhiteSpace(selected.Info.Body));

            labelButton.SetEnabled(selected.HasLabel);
            HudView.SetShown(deleteButton, selected.IsPlaced);

            // Objects that cannot be manipulated stay selectable (to read their
            // info card) but have no scale, rotation or height to edit.
            bool movable = selected.IsManipulatable;
            HudView.SetShown(values, movable);
            HudView.SetShown(scale, movable);
            HudView.SetShown(rotateRow, movable);
            HudView.SetShown(heightRow, movable);
            HudView.SetShown(resetButton, movable);

            // Passing true includes inactive children, so a video surface that is switched off
            // still offers the play button.
            media = selected.GetComponentInChildren<VideoSurface>(true);
            if (mediaButton != null) HudView.SetShown(mediaButton, media != null);

            // Scale is a multiple of the authored size, so the reasonable range
            // is the same everywhere regardless of how big the object is.
            Vector2 limits = manager.Config.ScaleLimits;
            // The slider range comes from the config on every `Show`, before `Refresh` writes the
            // object's current multiplier into it.
            scale.lowValue = limits.x;
            scale.highValue = limits.y;
            Refresh();
        }

        /// <summary>Re-reads the selected object so the panel follows live changes.</summary>
        public void Refresh()
        {
            if (target == null)
            {
                HudView.SetShown(root, false);
                return;
            }

            ObjectManipulator m = target.Manipulator;
            // Without a manipulator the yaw comes from the transform and the scale reads as 1; the
            // slider is then disabled below.
            float yaw = m != null ? m.YawDegrees : target.transform.eulerAngles.y;
            float scaleMultiplier = m != null ? m.ScaleMultiplier : 1f;

            // Without a surface there is no measured height, so the height-less
            // format is used.
            values.text = target.HasSurface
                ? TransformFormatter.Format(target.transform.position, target.HeightAboveSurface, yaw, scaleMultiplier)
                : TransformFormatter.Format(target.transform.position, yaw, scaleMultiplier);
            // Writing without notification keeps the displayed value from firing the change
            // callback and feeding back into `SetScaleMultiplier`.
            scale.SetValueWithoutNotify(scaleMultiplier);
            scale.SetEnabled(m != null);
            labelButton.text = target.IsLabelVisible ? "Hide Card" : "Show Card";
            if (mediaButton != null && media != null) mediaButton.text = media.WantsPlaying ? "Pause" : "Play";
        }

        private void ToggleMedia()
        {
            if (media == null) return;
            media.TogglePlay();
            Refresh();
        }

        private void Edit(Action<ObjectManipulator> change)
        {
            // Clicks on a target that has no manipulator are ignored rather than failing.
            if (target == null || target.Manipulator == null)
                return;

            change(target.Manipulator);
            Refresh();
        }

        private void ToggleLabel()
        {
            if (target == null)
                return;
            target.ToggleLabel();
            Refresh();
        }

        /// <summary>
        /// Unlike HudView's lookup, this one reports a missing element with
        /// InvalidOperationException, naming the element's type and name.
        /// </summary>
        private static T Require<T>(VisualElement root, string name) where T : VisualElement
        {
            T element = root.Q<T>(name);
            if (element == null)
                throw new InvalidOperationException($"ARToolkitHUD.uxml is missing {typeof(T).Name} '{name}'.");
            return element;
        }
    }
}
