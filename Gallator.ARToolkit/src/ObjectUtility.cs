/*
 * Helpers for Unity objects in both edit and play mode. They destroy an object the way the current
 * mode allows, measure the combined renderer bounds of a hierarchy, and add a collider sized to
 * those bounds when the hierarchy has none. EnsureCollider relies on GetRendererBounds for its
 * box.
 */
using UnityEngine;

namespace Gallator.ARToolkit
{
    public static class ObjectUtility
    {
        public static void SafeDestroy(Object target)
        {
            if (target == null)
            {
                return;
            }

            // In play mode, Destroy removes the object at the end of the frame. In edit mode,
            // DestroyImmediate is used because Destroy is not allowed there. The null check above
            // uses Unity's overloaded equality, so already destroyed objects are skipped too.
            if (Application.isPlaying)
            {
                Object.Destroy(target);
            }
            else
            {
                Object.DestroyImmediate(target);
            }
        }

        public static Bounds GetRendererBounds(GameObject root)
        {
            Renderer[] renderers = root.GetComponentsInChildren<Renderer>();
            bool hasBounds = false;
            Bounds bounds = new Bounds(root.transform.position, Vector3.zero);

            foreach (Renderer r in renderers)
            {
                // Line and particle renderers are left out of the measured bounds.
                if (r is LineRenderer || r is ParticleSystemRenderer)
                {
                    continue;
                }

                // The first renderer seeds the bounds, so the root position is not merged in.
                if (!hasBounds)
                {
                    bounds = r.bounds;
                    hasBounds = true;
                }
                else
                {
                    bounds.Encapsulate(r.bounds);
                }
            }

            if (!hasBounds)
            {
                // With no usable renderer, a 0.1 m cube at the root position is returned.
                return new Bounds(root.transform.position, Vector3.one * 0.1f);
            }

            return bounds;
        }

        public static Collider EnsureCollider(GameObject root)
        {
            // Any collider already on the root or one of its children is reused.
            Collider existing = root.GetComponentInChildren<Collider>();
            if (existing != null)
            {
                return existing;
            }

            Bounds bounds = GetRendererBounds(root);
            BoxCollider box = root.AddComponent<BoxCollider>();
            Transform t = root.transform;
            Vector3 lossyScale = t.lossyScale;

            // A missing or empty Renderer does not make the object untappable.
            box.center = t.InverseTransformPoint(bounds.center);
            // Renderer bounds are in world space, so each size is divided by the absolute lossy
            // scale: a 2 m world width under a scale of -0.5 gives a local size of 4.
            box.size = new Vector3(
                SafeDivide(bounds.size.x, lossyScale.x),
                SafeDivide(bounds.size.y, lossyScale.y),
                SafeDivide(bounds.size.z, lossyScale.z));

            return box;
        }

        /// <summary>
        /// A divisor below 0.0001 in magnitude leaves the value unchanged instead of dividing by
        /// it.
        /// </summary>
        static float SafeDivide(float value, float divisor)
        {
            if (Mathf.Abs(divisor) < 0.0001f)
            {
                return value;
            }

            return value / Mathf.Abs(divisor);
        }
    }
}
