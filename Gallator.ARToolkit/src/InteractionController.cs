/*
 * Turns pointer, touch and keyboard input into selecting, placing, dragging, rotating and scaling
 * toolkit objects. Update reads one GestureFrame per frame and applies keyboard actions first. It
 * then sends frames with two or more pointers to HandleTwoFingers, and single-pointer input
 * through BeginGesture, ContinueGesture and EndGesture, which share the press fields across
 * frames. A press records where and when it began, whether it was over UI, which stacked tap
 * handler claimed it and which object it picked. On release that state chooses between calling the
 * handler, deselecting and placing the selected palette item, with results reported through
 * SelectionChanged and Notification.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Gallator.ARToolkit
{
    /// <summary>
    /// The mobile interaction model, including non-AR use in the desktop editor:
    /// <list type="bullet">
    /// <item>tap empty space -> place the selected object on the detected surface (blocked while a
    ///       game owns tap input);</item>
    /// <item>tap an object -> select it; tap empty space with something selected -> deselect;</item>
    /// <item>drag the selected object over the surface (walls included) to move it;</item>
    /// <item>two-finger twist -> rotate the selected object; two-finger pinch -> scale it.</item>
    /// </list>
    /// Two-finger input deliberately cancels any tap currently in progress.
    /// </summary>
    [RequireComponent(typeof(ARToolkitManager))]
    public sealed class InteractionController : MonoBehaviour
    {
        /// <summary>
        /// Compared squared in ContinueGesture and also passed to TapClassifier, so one value both
        /// starts a drag and stops a tap.
        /// </summary>
        [SerializeField, Tooltip("A touch that moves less than this (pixels) counts as a tap.")]
        private float tapMaxMovePixels = 25f;

        /// <summary>
        /// Longest press, in unscaled seconds, that EndGesture passes to TapClassifier as a tap.
        /// </summary>
        [SerializeField] private float tapMaxSeconds = 0.4f;

        [SerializeField, Tooltip("Keyboard rotation speed (Q/E) in degrees per second.")]
        private float keyboardRotateSpeed = 120f;

        [SerializeField, Tooltip("Scale change per mouse wheel notch (Shift+scroll).")]
        private float scrollScaleStep = 0.1f;

        /// <summary>
        /// Maximum ray length PickObject uses, in world units.
        /// </summary>
        [SerializeField] private float pickDistance = 50f;

        private ARToolkitManager manager;
        /// <summary>
        /// Enabled and disabled together with this component in OnEnable and OnDisable.
        /// </summary>
        private readonly GestureReader reader = new GestureReader();
        private readonly TapHandlerStack tapHandlers = new TapHandlerStack();

        /// <summary>
        /// Static, so every instance shares and reuses it; hits beyond the first 16 that
        /// RaycastNonAlloc reports are dropped.
        /// </summary>
        private static readonly RaycastHit[] PickHits = new RaycastHit[16];
        /// <summary>
        /// Captured on press, and EndGesture uses this one rather than the stack's current top, so
        /// pushing or removing a handler mid-press does not change who gets the tap.
        /// </summary>
        private ITapHandler gestureHandler;
        private bool gestureActive;
        private bool gestureOverUI;
        /// <summary>
        /// Set by HandleTwoFingers and reset only by the next press, so a second finger at any
        /// point stops the drag and keeps the release from counting as a tap.
        /// </summary>
        private bool gestureUsedTwoFingers;
        private bool dragging;
        private Vector2 pressPosition;
        private float pressTime;
        /// <summary>
        /// Null when the press was over UI or a tap handler claimed it.
        /// </summary>
        private ToolkitObject pressedObject;

        /// <summary>
        /// A twist or pinch delta needs a previous finger pair; while false, a two-finger frame
        /// only records positions.
        /// </summary>
        private bool hadTwoFingersLastFrame;
        private Vector2 previousA;
        private Vector2 previousB;

        public int SelectedPlaceableIndex { get; private set; }
        public ToolkitObject Selected { get; private set; }

        public event Action<ToolkitObject> SelectionChanged;
        public event Action<string> Notification;

        private void Awake()
        {
            manager = GetComponent<ARToolkitManager>();
        }

        private void Start()
        {
            // Runs in Start, after Awake has assigned manager.
            PlacementReticle.Create(manager);
        }

        public void Select(ToolkitObject target)
        {
            SetSelection(target);
        }

        public void ClearSelection()
        {
            SetSelection(null);
        }

        /// <summary>Add a tap handler on top of the stack; this one consumes taps first.</summary>
        public void PushTapHandler(ITapHandler handler)
        {
            tapHandlers.Push(handler);
        }

        public void RemoveTapHandler(ITapHandler handler)
        {
            tapHandlers.Remove(handler);
        }

        /// <summary>True when a handler on the stack wants taps, i.e. a game is active.</summary>
        public bool IsTapCaptured => tapHandlers.TopWanting() != null;

        private void OnEnable()
        {
            reader.Enable();
        }

        private void OnDisable()
        {
            reader.Disable();
        }

        public void SelectPlaceable(int index)
        {
            IReadOnlyList<PlaceableItem> placeables = manager.Config.Placeables;
            // Out-of-range indices leave the previous choice unchanged: with 3 items, -1 or 3 does
            // nothing.
            if (index >= 0 && index < placeables.Count)
            {
                SelectedPlaceableIndex = index;
            }
        }

        public void DeleteSelected()
        {
            // Objects that are not IsPlaced, such as demo objects, are never deleted.
            if (Selected == null || !Selected.IsPlaced) return;
            ToolkitObject target = Selected;
            // Selection is cleared first, so SetSelected(false) and SelectionChanged run before
            // the registry removes the object.
            SetSelection(null);
            manager.Registry.Remove(target);
        }

        private void Update()
        {
            // Picking and surface raycasts need the camera, so input waits until a mode is chosen
            // and a camera exists.
            if (manager.Mode == ToolkitMode.Undetermined || manager.ActiveCamera == null) return;

            GestureFrame frame = reader.Read();
            HandleKeyboard(frame);
            // While two or more pointers are down, single-pointer handling is skipped, including
            // any release in that frame.
            if (frame.PointerCount >= 2)
            {
                HandleTwoFingers(frame);
                return;
            }
            // Reset, so the next two-finger contact starts a fresh delta instead of jumping from
            // old positions.
            hadTwoFingersLastFrame = false;

            // Release is checked separately, so a press and release in the same frame still reach
            // EndGesture.
            if (frame.PressedThisFrame) BeginGesture(frame.Primary);
            else if (gestureActive && frame.IsHeld) ContinueGesture(frame.Primary);
            if (frame.ReleasedThisFrame && gestureActive) EndGesture(frame.Primary);
        }

        private void BeginGesture(Vector2 position)
        {
            manager.NoteUserActivity();
            gestureActive = true;
            gestureUsedTwoFingers = false;
            dragging = false;
            pressPosition = position;
            pressTime = Time.unscaledTime;
            gestureOverUI = UIPointerGuard.IsOverUI(position);
            // A press over UI gets no handler and no pick, which leaves the gesture inert until
            // release.
            gestureHandler = gestureOverUI ? null : tapHandlers.TopWanting();
            // While a tap handler owns input, objects are neither picked nor selected.
            pressedObject = gestureOverUI || gestureHandler != null ? null : PickObject(position);

            // Selecting on press gives immediate visual feedback; moving happens while held.
            if (pressedObject != null) SetSelection(pressedObject);
        }

        private void ContinueGesture(Vector2 position)
        {
            if (gestureOverUI || gestureUsedTwoFingers
                || pressedObject == null || !pressedObject.IsManipulatable || !pressedObject.Manipulator.CanMove)
            {
                return;
            }

            if (!dragging)
            {
                // Squared distances avoid a square root: with the default 25 px, a move of (20,
                // 20) gives 800 > 625 and starts the drag.
                float sqrDistance = (position - pressPosition).sqrMagnitude;
                if (sqrDistance > tapMaxMovePixels * tapMaxMovePixels) dragging = true;
            }
            // Once started, dragging stays on until the next press, even if the pointer returns
            // near its start.
            if (!dragging) return;

            // An object hanging on the wall is moved along a wall only.
            if (pressedObject.IsOnWall)
            {
                // A wall object dragged over a spot with no wall stays where it is.
                if (TryGetWall(position, out Pose wallPose, out _)) MoveOnWall(pressedObject, wallPose);
            }
            else if (TryGetSurface(position, out Pose pose, out int moveLevelId))
            {
                // The level id lets Move re-hang the object when the drag crosses onto another
                // scanned level.
                Move(pressedObject, pose, moveLevelId);
            }
        }

        private bool TryGetSurface(Vector2 position, out Pose pose, out int levelId)
        {
            // Drops the refusal text, which only placement reports.
            return TryGetSurface(position, out pose, out levelId, out _);
        }

        /// <summary>
        /// The surface under a screen point: the scanned-room collider when one is loaded,
        /// otherwise the active surface. This overload passes <paramref name="refusal"/> up so
        /// placement can say why a spot was refused.
        /// </summary>
        internal bool TryGetSurface(Vector2 position, out Pose pose, out int levelId, out string refusal)
        {
            levelId = -1;
            refusal = null;
            // The scanned room is used only in AR mode; otherwise the active surface answers.
            RoomScanner scanner = manager.Mode == ToolkitMode.AR ? manager.RoomScanner : null;
            if (scanner != null && scanner.HasModel)
            {
                bool hit = scanner.TryGetHit(position, out SurfaceHit surface);
                // A blocked hit is refused, and the refusal says whether a wall or an obstacle is
                // in the way.
                bool blocked = hit && surface.Blocked;
                if (blocked)
                {
                    refusal = surface.BehindWall
                        ? RoomScanText.WallThere
                        : RoomScanText.ObstacleThere;
                }
                // Assigned even on a miss because out parameters must be set; callers use it only
                // when true is returned.
                pose = surface.Pose;
                // -1 means no level, and Move then moves the object without re-hanging it.
                levelId = hit && !blocked ? surface.LevelId : -1;
                return hit && !blocked;
            }
            // This path leaves levelId at -1 and refusal null, so TryPlace falls back to
            // NoSurfaceMessage.
            return manager.ActiveSurface.TryGetPose(position, out pose);
        }

        /// <summary>The wall under a screen point, taken from the active surface.</summary>
        private bool TryGetWall(Vector2 position, out Pose pose, out string refusal)
        {
            refusal = null;
            // Surfaces that do not implement IWallPlacementSurface never report a wall.
            if (manager.ActiveSurface is IWallPlacementSurface walled && walled.TryGetWallPose(position, out pose))
            {
                return true;
            }
            pose = default;
            // Always non-null on failure, so TryPlaceOnWall can show it directly.
            refusal = manager.Mode == ToolkitMode.AR
                ? WallText.NoWallAR
                : WallText.NoWallDesktop;
            return false;
        }

        /// <summary>Move an object onto a wall and stand it against that wall.</summary>
        private static void MoveOnWall(ToolkitObject target, Pose wallPose)
        {
            // Keeps the object's twist relative to its wall: if its rotation equals WallRotation,
            // relative is identity and the object takes exactly the new wall's rotation.
            Quaternion relative = Quaternion.Inverse(target.WallRotation) * target.transform.rotation;
            target.Manipulator.MoveTo(wallPose.position);
            target.transform.rotation = wallPose.rotation * relative;
            // Records the new wall rotation, so the next move measures the twist against this
            // wall.
            target.SetOnWall(wallPose.rotation);
        }

        private void Move(ToolkitObject target, Pose pose, int levelId)
        {
            RoomScanner scanner = manager.RoomScanner;
            // Re-hanging needs a scanned level id, a scanner and an object already standing on a
            // surface holder; otherwise the object moves in world space only.
            if (levelId >= 0 && scanner != null && target.SurfaceHolder != null)
            {
                // Dragging across a level change re-hangs the object under the new level.
                scanner.MoveBound(target, new SurfaceHit(pose, levelId, false, false));
                // Puts the object at local height zero on the holder MoveBound gave it.
                target.StandOnHolder();
                return;
            }
            target.Manipulator.MoveTo(pose.position);
        }

        private void EndGesture(Vector2 position)
        {
            // Press state is cleared before the early returns, so no stale handler survives into
            // the next gesture.
            gestureActive = false;
            ITapHandler handler = gestureHandler;
            gestureHandler = null;
            if (gestureOverUI || gestureUsedTwoFingers) return;
            // A release that moved too far or was held too long counts as a drag or hold and does
            // nothing.
            if (!TapClassifier.IsTap(pressPosition, position, Time.unscaledTime - pressTime,
                    tapMaxMovePixels, tapMaxSeconds))
            {
                return;
            }

            // A captured handler takes the tap before any selection or placement logic.
            if (handler != null)
            {
                handler.OnTap(position);
                return;
            }
            if (pressedObject != null) return; // tap on an object selects it (handled on press)
            // With a selection, a tap on empty space only deselects; placing needs another tap.
            if (Selected != null)
            {
                ClearSelection();
                return;
            }
            TryPlace(position);
        }

        private void HandleTwoFingers(GestureFrame frame)
        {
            // Marks the current gesture, so its later release is neither a tap nor a drag.
            gestureUsedTwoFingers = true;
            ToolkitObject target = Selected;
            if (target == null || !target.IsManipulatable)
            {
                // Cleared, so selecting an object mid-gesture does not apply a delta from stale
                // positions.
                hadTwoFingersLastFrame = false;
                return;
            }

            if (hadTwoFingersLastFrame)
            {
                // The change in angle between the previous and current finger spans, negated,
                // becomes the yaw step, so rotation follows the fingers frame by frame.
                float twistDegrees = ManipulationMath.TwistDeltaDegrees(previousA, previousB,
                    frame.Primary, frame.Secondary);
                target.Manipulator.RotateYaw(-twistDegrees);

                ObjectManipulator manipulator = target.Manipulator;
                // The span ratio multiplies the current scale: scale 1 with a span going from 200
                // to 250 px gives 1.25, then clamped to the config limits.
                float scale = ManipulationMath.PinchScale(
                    manipulator.ScaleMultiplier,
                    Vector2.Distance(previousA, previousB),
                    Vector2.Distance(frame.Primary, frame.Secondary),
                    manager.Config.ScaleLimits);
                manipulator.SetScaleMultiplier(scale);
            }

            // Stored only for a manipulatable selection, and compared against next frame.
            previousA = frame.Primary;
            previousB = frame.Secondary;
            hadTwoFingersLastFrame = true;
        }

        private void HandleKeyboard(GestureFrame frame)
        {
            // Delete ends keyboard handling for the frame.
            if (frame.DeletePressed)
            {
                DeleteSelected();
                return;
            }

            ToolkitObject target = Selected;
            if (target == null || !target.IsManipulatable) return;

            if (Mathf.Abs(frame.RotateAxis) > 0f)
            {
                // Scaled by frame time: axis 1 at 120 degrees per second and 60 fps turns 2
                // degrees per frame.
                target.Manipulator.RotateYaw(frame.RotateAxis * keyboardRotateSpeed * Time.deltaTime);
            }
            // Each notch multiplies by 1 + step: two notches at 0.1 give 1.21, one notch back
            // gives about 0.909.
            if (frame.ModifierHeld && Mathf.Abs(frame.ScrollSteps) > 0f)
            {
                ObjectManipulator manipulator = target.Manipulator;
                manipulator.SetScaleMultiplier(ManipulationMath.StepScale(
                    manipulator.ScaleMultiplier, frame.ScrollSteps, scrollScaleStep, manager.Config.ScaleLimits));
            }
        }

        private void TryPlace(Vector2 position)
        {
            IReadOnlyList<PlaceableItem> items = manager.Config.Placeables;
            if (items.Count == 0) return;
            // Clamped so an index larger than the current list still maps to an item: index 5 with
            // 3 items uses the last one.
            PlaceableItem item = items[Mathf.Clamp(SelectedPlaceableIndex, 0, items.Count - 1)];
            if (item == null || item.Prefab == null)
            {
                Notify("This object has no prefab. Check the Content tab.");
                return;
            }
            // The registry's object limit is checked before any spawn.
            if (!manager.Registry.CanPlace)
            {
                Notify($"Limit reached ({manager.Registry.MaxObjects} objects). Delete or clear objects first.");
                return;
            }

            // Wall items use the wall pose and never the floor surface.
            if (item.PlaceOn == PlaceOn.Wall)
            {
                TryPlaceOnWall(item, position);
                return;
            }

            if (!TryGetSurface(position, out Pose hit, out int levelId, out string refusal))
            {
                // The scanner's own message says why the spot was refused; otherwise the message
                // depends on the mode.
                Notify(refusal ?? NoSurfaceMessage());
                return;
            }

            // The new object turns to face the camera about the vertical axis only.
            Quaternion facing = ManipulationMath.YawTowards(hit.position, manager.ActiveCamera.transform.position);
            // A holder is returned only when one is created; it is handed to the object, which
            // destroys it in its OnDestroy.
            Transform parent = manager.CreatePlacementParent(hit, levelId, out GameObject holder);
            ToolkitObject placed = ToolkitObjectFactory.SpawnPlaceable(item,
                new Pose(hit.position, facing), parent, manager.Config.ScaleLimits, manager.Theme);
            if (holder != null) placed.SetAnchorHolder(holder);
            manager.Registry.Add(placed);
        }

        /// <summary>Place a wall object flat against the wall, with its back on the wall.</summary>
        private void TryPlaceOnWall(PlaceableItem item, Vector2 position)
        {
            if (!TryGetWall(position, out Pose wallPose, out string refusal))
            {
                Notify(refusal);
                return;
            }

            Transform parent = manager.CreateWallPlacementParent(wallPose, out GameObject holder);
            ToolkitObject placed = ToolkitObjectFactory.SpawnPlaceable(item, wallPose, parent,
                manager.Config.ScaleLimits, manager.Theme);
            // Marks the object as wall-mounted, so it rotates about its forward axis and later
            // drags use MoveOnWall.
            placed.SetOnWall(wallPose.rotation);
            if (holder != null) placed.SetAnchorHolder(holder);
            manager.Registry.Add(placed);
        }

        /// <summary>The palette item currently selected for placing, or <c>null</c> when there are none.</summary>
        public PlaceableItem SelectedPlaceable
        {
            get
            {
                // Null guards let this be read before Awake has run or without a config.
                IReadOnlyList<PlaceableItem> items = manager != null && manager.Config != null
                    ? manager.Config.Placeables : null;
                if (items == null || items.Count <= 0) return null;
                return items[Mathf.Clamp(SelectedPlaceableIndex, 0, items.Count - 1)];
            }
        }

        /// <summary>The message for a place attempt that hit nothing, which depends on the mode.</summary>
        private string NoSurfaceMessage()
        {
            // Outside AR the only surface is the desktop grid.
            if (manager.Mode != ToolkitMode.AR) return "Click on the grid.";
            RoomScanner scanner = manager.RoomScanner;
            if (scanner != null && scanner.HasModel) return RoomScanText.NoScannedSurface;
            return "No surface there yet. Keep scanning.";
        }

        private ToolkitObject PickObject(Vector2 position)
        {
            // RaycastNonAlloc does not sort its hits, so the loop below keeps the nearest one.
            int count = Physics.RaycastNonAlloc(manager.ActiveCamera.ScreenPointToRay(position),
                PickHits, pickDistance);
            ToolkitObject best = null;
            float bestDistance = float.MaxValue;
            for (int i = 0; i < count; i++)
            {
                // Colliders on child objects map to their owning ToolkitObject; hits with no owner
                // are skipped.
                ToolkitObject candidate = PickHits[i].collider.GetComponentInParent<ToolkitObject>();
                if (candidate != null && PickHits[i].distance < bestDistance)
                {
                    best = candidate;
                    bestDistance = PickHits[i].distance;
                }
            }
            return best;
        }

        private void SetSelection(ToolkitObject target)
        {
            // Reselecting the current object raises no event.
            if (Selected == target) return;
            if (Selected != null) Selected.SetSelected(false);
            Selected = target;
            if (Selected != null) Selected.SetSelected(true);
            // Raised after the indicators are updated, with null when the selection is cleared.
            SelectionChanged?.Invoke(Selected);
        }

        private void Notify(string message)
        {
            // No-op when nobody subscribes.
            Notification?.Invoke(message);
        }
    }
}
