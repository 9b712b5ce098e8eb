using UnityEngine;

namespace Gallator.ARToolkit
{
    /// <summary>
    /// Runtime identity and behavior of one placed or demo object: display name, its info label,
    /// its manipulation handle, and an optional selection indicator. Holds no shared state so
    /// copies stay independent.
    /// </summary>
    public sealed class ToolkitObject : MonoBehaviour
    {
        private ObjectManipulator manipulator;
        private InfoLabel label;
        private SelectionIndicator indicator;
        private GameObject anchorHolder;
        private SurfaceHolder surfaceHolder;
        /// <summary>
        /// This remembers the requested label visibility while the object is hidden. OnEnable
        /// restores it.
        /// </summary>
        private bool labelWanted;

        public string DisplayName { get; private set; } = string.Empty;
        public InfoLabelData Info { get; private set; } = new InfoLabelData();
        public ObjectManipulator Manipulator => manipulator;
        public InfoLabel Label => label;

        /// <summary>True when the object has a manipulation handle.</summary>
        public bool IsManipulatable => manipulator != null;

        /// <summary>True for objects placed by the user, which can be deleted.</summary>
        public bool IsPlaced { get; private set; }

        /// <summary>True when the object stands against a wall instead of a floor or table.</summary>
        public bool IsOnWall { get; private set; }

        /// <summary>The wall's surface rotation when wall-mounted.</summary>
        internal Quaternion WallRotation { get; private set; } = Quaternion.identity;

        internal void SetOnWall(Quaternion wallRotation)
        {
            IsOnWall = true;
            WallRotation = wallRotation;
            // The wall flag is kept on the object even without a manipulator.
            if (manipulator != null) manipulator.OnWall = true;
        }

        /// <summary>True when the object rides a holder that has a surface; floating placements have none.</summary>
        public bool HasSurface => surfaceHolder != null && surfaceHolder.HasSurface;

        /// <summary>Height of the object above its holder.</summary>
        public float HeightAboveSurface => surfaceHolder != null ? transform.localPosition.y : 0f;

        internal SurfaceHolder SurfaceHolder => surfaceHolder;

        public bool HasLabel => label != null;
        public bool IsLabelVisible => label != null && label.IsVisible;

        /// <summary>
        /// When set, the label only shows while the object is selected, or always when its info
        /// asks to be shown on start.
        /// </summary>
        internal bool ShowsLabelOnSelect { get; set; }

        internal void Initialize(string displayName, InfoLabelData info,
            ObjectManipulator objectManipulator, InfoLabel infoLabel, SelectionIndicator selectionIndicator,
            bool isPlaced)
        {
            DisplayName = displayName ?? string.Empty;
            Info = info ?? new InfoLabelData();
            manipulator = objectManipulator;
            label = infoLabel;
            indicator = selectionIndicator;
            IsPlaced = isPlaced;
            // The wanted state comes from the label as created. The label is then hidden if the
            // object is not shown.
            labelWanted = label != null && label.IsVisible;
            if (label != null && !IsShown) label.SetVisible(false);
        }

        internal void SetAnchorHolder(GameObject holder)
        {
            anchorHolder = holder;
            surfaceHolder = holder != null ? holder.GetComponent<SurfaceHolder>() : null;
            // With a surface holder the minimum height is 0. Without one there is no limit.
            ApplySurfaceLimit();
        }

        /// <summary>Re-hang the object under a different holder, standing on it; the old holder is destroyed.</summary>
        internal void HangFrom(SurfaceHolder holder)
        {
            if (holder == null) return;
            GameObject oldHolder = anchorHolder;
            if (manipulator != null)
            {
                manipulator.MoveUnder(holder.transform, Vector3.zero);
            }
            else
            {
                transform.SetParent(holder.transform, true);
                transform.localPosition = Vector3.zero;
            }
            anchorHolder = holder.gameObject;
            surfaceHolder = holder;
            ApplySurfaceLimit();
            // The old holder is destroyed only after re-parenting, so this object is not destroyed
            // with it as a child. The same holder is never destroyed.
            if (oldHolder != null && oldHolder != anchorHolder) ObjectUtility.SafeDestroy(oldHolder);
        }

        /// <summary>Stand the object on its holder at height zero.</summary>
        internal void StandOnHolder()
        {
            // An object without a surface holder is left where it is.
            if (surfaceHolder == null) return;
            if (manipulator != null)
            {
                manipulator.MoveUnder(surfaceHolder.transform, Vector3.zero);
            }
            else
            {
                // Without a manipulator, the object keeps its parent and only its position is
                // reset.
                transform.localPosition = Vector3.zero;
            }
        }

        private void ApplySurfaceLimit()
        {
            if (manipulator != null) manipulator.MinLocalHeight = surfaceHolder != null ? 0f : (float?)null;
        }

        public void SetSelected(bool selected)
        {
            if (indicator != null) indicator.SetVisible(selected);
            // ShowOnStart keeps the label up after deselection.
            if (ShowsLabelOnSelect && label != null)
            {
                SetLabelVisible(selected || Info.ShowOnStart);
            }
        }

        public void SetLabelVisible(bool visible)
        {
            labelWanted = visible;
            // labelWanted is updated even while hidden, so the label appears on re-enable.
            if (label != null) label.SetVisible(visible && IsShown);
        }

        /// <summary>
        /// True while this object is enabled and active; its label only shows then.
        /// </summary>
        private bool IsShown => enabled && gameObject.activeInHierarchy;

        private void OnEnable()
        {
            if (label != null && labelWanted) label.SetVisible(true);
        }

        private void OnDisable()
        {
            // The label is hidden without changing labelWanted, so OnEnable can bring it back.
            if (label != null) label.SetVisible(false);
        }

        public void ToggleLabel()
        {
            // This toggles from what is on screen, not from labelWanted.
            SetLabelVisible(!IsLabelVisible);
        }

        private void OnDestroy()
        {
            // The label and the anchor holder are destroyed along with the object.
            if (label != null) ObjectUtility.SafeDestroy(label.gameObject);
            if (anchorHolder != null) ObjectUtility.SafeDestroy(anchorHolder);
        }
    }
}
