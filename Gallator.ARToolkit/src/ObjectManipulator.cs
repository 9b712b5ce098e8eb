using UnityEngine;

namespace Gallator.ARToolkit
{
    /// <summary>
    /// Moves and adjusts one toolkit object. Rotation is about the surface normal (about the
    /// object's forward axis for wall objects) so a table cannot topple; scale is multiplied onto
    /// the placed base scale and is clamped to the limits of the placeable it came from.
    /// </summary>
    public sealed class ObjectManipulator : MonoBehaviour
    {
        private Vector3 baseScale = Vector3.one;
        /// <summary>
        /// These limits apply only until Initialize sets the placeable's own.
        /// </summary>
        private Vector2 scaleLimits = new Vector2(0.2f, 5f);
        private float scaleMultiplier = 1f;
        private Quaternion initialLocalRotation = Quaternion.identity;

        public bool CanMove { get; private set; } = true;
        public float ScaleMultiplier => scaleMultiplier;
        public Vector2 ScaleLimits => scaleLimits;
        /// <summary>Lowest height above the holder, for objects that stand on it; null for hanging ones.</summary>
        internal float? MinLocalHeight { get; set; }
        /// <summary>True for objects mounted flat against a wall; they turn about the wall, not vertically.</summary>
        internal bool OnWall { get; set; }

        /// <summary>Yaw about the parent's up axis (which, inside a placement holder, is the surface normal).</summary>
        public float YawDegrees => Mathf.Repeat(transform.localEulerAngles.y, 360f);

        /// <summary>The axis to spin about: the surface normal of the holder this object sits under.</summary>
        private Vector3 UpAxis => transform.parent != null ? transform.parent.up : Vector3.up;

        private Vector3 initialLocalPosition;

        internal void Initialize(Vector3 placedScale, Vector2 limits, bool canMove = true)
        {
            baseScale = placedScale;
            scaleLimits = limits;
            CanMove = canMove;
            // The pose captured here is what ResetPose returns to.
            initialLocalPosition = transform.localPosition;
            initialLocalRotation = transform.localRotation;
            // The multiplier is 1 clamped to the limits. With limits (2, 5) the object starts at
            // twice its base scale.
            SetScaleMultiplier(1f);
        }

        /// <summary>Move the object to a world position (already snapped by the raycast surface).</summary>
        public void MoveTo(Vector3 position)
        {
            transform.position = position;
        }

        /// <summary>Rotate about the surface normal by <paramref name="degrees"/> (positive = CCW seen from above).</summary>
        public void RotateYaw(float degrees)
        {
            // Wall objects spin about their own forward axis.
            Vector3 axis = OnWall ? transform.forward : UpAxis;
            // The rotation is multiplied on the left, so the axis is taken in world space whatever
            // the current tilt.
            transform.rotation = Quaternion.AngleAxis(degrees, axis) * transform.rotation;
        }

        /// <summary>Move the object up (positive) or down (negative) along the surface normal.</summary>
        public void Raise(float meters)
        {
            transform.position += UpAxis * meters;
            // The clamp works in local space, where the holder's y is the surface normal. A
            // minimum of 0 keeps the object from sinking below the surface.
            if (MinLocalHeight.HasValue && transform.localPosition.y < MinLocalHeight.Value)
            {
                Vector3 local = transform.localPosition;
                local.y = MinLocalHeight.Value;
                transform.localPosition = local;
            }
        }

        /// <summary>
        /// Hang the object under another parent at a local position; the reset rotation keeps the
        /// same world rotation as before.
        /// </summary>
        internal void MoveUnder(Transform parent, Vector3 localPosition)
        {
            // This is built from the placed rotation, not the current one. ResetPose after
            // re-hanging then restores the placed world orientation, while SetParent keeps the
            // current world rotation.
            Quaternion placedWorldRotation = transform.parent != null
                ? transform.parent.rotation * initialLocalRotation
                : initialLocalRotation;
            transform.SetParent(parent, true);
            // This overrides the world position that SetParent kept.
            transform.localPosition = localPosition;
            initialLocalPosition = localPosition;
            initialLocalRotation = parent != null
                ? Quaternion.Inverse(parent.rotation) * placedWorldRotation
                : placedWorldRotation;
        }

        /// <summary>Apply a scale multiplier, clamped to the placeable's limits.</summary>
        public void SetScaleMultiplier(float multiplier)
        {
            scaleMultiplier = ManipulationMath.ClampScale(multiplier, scaleLimits);
            // For example, base scale 0.5 with multiplier 2 gives a local scale of 1.0.
            transform.localScale = baseScale * scaleMultiplier;
        }

        /// <summary>Restore the placed position, rotation and scale.</summary>
        public void ResetPose()
        {
            transform.localPosition = initialLocalPosition;
            transform.localRotation = initialLocalRotation;
            SetScaleMultiplier(1f);
        }
    }
}
