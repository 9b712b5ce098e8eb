/*
 * Moves a fish around a horizontal circle about centre, with a small vertical bob, turning it to
 * face its direction of travel every frame.
 */
using UnityEngine;
namespace Gallator.ARToolkit
{
    /// <summary>A fish looping its path.</summary>
    [AddComponentMenu("Gallator AR Toolkit/Eco/Clear Sea/Sea Fish")]
    public sealed class SeaFish : MonoBehaviour
    {
        [SerializeField, Min(0.1f)] private float radius = 0.8f;
        /// <summary>
        /// A negative speed swims the loop the other way.
        /// </summary>
        [SerializeField] private float speed = 0.5f;   // radians per second

        [SerializeField] private Vector3 centre;
        [SerializeField, Range(0f, 1f), Tooltip("The fish comes back once this share of the plastic is out (0: always there).")] private float returnsAt;
        public float ReturnsAt => returnsAt;

        private float angle;

        internal void Setup(Vector3 loopCentre, float loopRadius, float radiansPerSecond, float comesBack, float startAngle)
        { centre = loopCentre; radius = loopRadius; speed = radiansPerSecond; returnsAt = comesBack; angle = startAngle; }

        private void Update()
        {
            angle += speed * Time.deltaTime;
            // Bobs twice per loop, 0.08 units up and down.
            var position = centre + new Vector3(Mathf.Cos(angle) * radius, Mathf.Sin(angle * 2f) * 0.08f, Mathf.Sin(angle) * radius);
            // Looks 0.1 radians further along the loop, in the direction of travel, to find where
            // to face.
            var ahead = centre + new Vector3(Mathf.Cos(angle + Mathf.Sign(speed) * 0.1f) * radius, 0f,
                                             Mathf.Sin(angle + Mathf.Sign(speed) * 0.1f) * radius);
            transform.localPosition = position;
            // The height is flattened, so the bob never tilts the fish.
            var direction = ahead - new Vector3(position.x, ahead.y, position.z);
            // Skips the turn when the direction is near zero, as with a zero radius.
            if (direction.sqrMagnitude > 1e-5f) transform.localRotation = Quaternion.LookRotation(direction, Vector3.up);
        }
    }
}
