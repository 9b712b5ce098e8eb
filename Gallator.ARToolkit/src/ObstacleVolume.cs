/*
 * An immutable box obstacle with queries in the box's own frame. ContainsXZ and Raycast both take
 * the query into that frame with the inverse rotation and then compare against half-extents; at
 * that stage x and z are centred but y runs from 0 up to Size.y. At returns a copy of the box
 * moved to a new pose.
 */
using UnityEngine;

namespace Gallator.ARToolkit
{
    // One obstacle: a box in world space. Pose.position is the centre of its
    // footprint at the bottom, and the box rises Size.y along the pose's up.
    public readonly struct ObstacleVolume
    {
        private const float Epsilon = 1e-7f;

        public ObstacleVolume(
            int id,
            Pose pose,
            Vector3 size,
            ObstacleKind kind,
            float confidence,
            float age)
        {
            Id = id;
            Pose = pose;
            Size = size;
            Kind = kind;
            Confidence = confidence;
            Age = age;
        }

        public int Id { get; }
        public Pose Pose { get; }
        public Vector3 Size { get; }
        public ObstacleKind Kind { get; }
        public float Confidence { get; }
        public float Age { get; }

        /// <summary>
        /// Top adds Size.y to position.y whatever the rotation, so it matches the true top only
        /// while the pose's up is world up.
        /// </summary>
        public float Top => Pose.position.y + Size.y;

        /// <summary>
        /// Local y is not checked, so the result ignores height. The margin widens each
        /// half-extent: with Size.x of 2 and a margin of 0.1, a point passes for |x| up to 1.1.
        /// </summary>
        public bool ContainsXZ(Vector3 point, float margin = 0f)
        {
            var local = Quaternion.Inverse(Pose.rotation) * (point - Pose.position);
            return Mathf.Abs(local.x) <= Size.x * 0.5f + margin
                   && Mathf.Abs(local.z) <= Size.z * 0.5f + margin;
        }

        /// <summary>
        /// Slab test in the box's frame. Near starts at 0, so hits behind the origin are not
        /// reported, and an origin inside the box returns true with distance 0. The rotation keeps
        /// lengths, so the distance is measured along the ray in world units.
        /// </summary>
        public bool Raycast(Ray ray, out float distance)
        {
            distance = 0f;
            var inverse = Quaternion.Inverse(Pose.rotation);
            var origin = inverse * (ray.origin - Pose.position);
            var direction = inverse * ray.direction;
            var min = new Vector3(-Size.x * 0.5f, 0f, -Size.z * 0.5f);
            var max = new Vector3(Size.x * 0.5f, Size.y, Size.z * 0.5f);
            var near = 0f;
            var far = float.MaxValue;
            for (var axis = 0; axis < 3; axis++)
            {
                // A ray parallel to this pair of faces misses unless its origin already lies
                // between them.
                if (Mathf.Abs(direction[axis]) < Epsilon)
                {
                    if (origin[axis] < min[axis] || origin[axis] > max[axis]) return false;
                    continue;
                }

                var t0 = (min[axis] - origin[axis]) / direction[axis];
                var t1 = (max[axis] - origin[axis]) / direction[axis];
                // With a negative direction component, t0 belongs to the far face, so the two
                // values are swapped.
                if (t0 > t1)
                {
                    (t0, t1) = (t1, t0);
                }

                near = Mathf.Max(near, t0);
                far = Mathf.Min(far, t1);
                if (near > far) return false;
            }

            distance = near;
            return true;
        }

        /// <summary>
        /// Only the pose changes. Id, size, kind, confidence and age carry over.
        /// </summary>
        internal ObstacleVolume At(Pose pose) =>
            new(Id, pose, Size, Kind, Confidence, Age);
    }
}
