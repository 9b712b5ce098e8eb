using System.Collections.Generic;
using UnityEngine;

namespace Gallator.ARToolkit
{
    /// <summary>
    /// One moment of the scan: the depth points it could see, each with the
    /// camera's own confidence in it, relative to where the scan began.
    /// </summary>
    public sealed class ScanFrame
    {
        /// <summary>The confidence given to a point added without one.</summary>
        public const byte FullConfidence = 255;

        /// <summary>
        /// The points are relative to this origin, and Transform moves it with them.
        /// </summary>
        public Vector3 Origin
        {
            get;
            private set;
        }

        public bool HasNormals
        {
            get;
            private set;
        }

        /// <summary>
        /// When this moment was captured, held with the frame rather than stamped as it
        /// is placed.
        /// </summary>
        public double Time
        {
            get;
            set;
        }

        public int Count => points.Count;

        public Vector3 PointAt(int index)
        {
            return points[index];
        }

        public bool IsUpFacing(int index)
        {
            return upFacing[index];
        }

        public byte ConfidenceAt(int index)
        {
            return confidence[index];
        }

        /// <summary>
        /// Brings back every default and empties the points, so one frame object can be reused per
        /// capture.
        /// </summary>
        public void Reset(Vector3 origin, bool hasNormals)
        {
            Origin = origin;
            HasNormals = hasNormals;
            Rotation = Quaternion.identity;
            Weight = 1f;
            Time = 0.0;
            AllowCarving = true;

            points.Clear();
            upFacing.Clear();
            confidence.Clear();
        }

        public void Add(Vector3 point, bool facesUp)
        {
            Add(point, facesUp, FullConfidence);
        }

        /// <summary>
        /// The three lists stay in step, so index i means the same point in each.
        /// </summary>
        public void Add(Vector3 point, bool facesUp, byte pointConfidence)
        {
            points.Add(point);
            upFacing.Add(facesUp);
            confidence.Add(pointConfidence);
        }

        /// <summary>
        /// The orientation of the camera at the moment this was captured, relative to the origin's
        /// heading.
        /// </summary>
        public Quaternion Rotation
        {
            get;
            set;
        } = Quaternion.identity;

        /// <summary>
        /// How much this frame counts when it is folded into the room.
        /// </summary>
        public float Weight
        {
            get;
            set;
        } = 1f;

        /// <summary>
        /// Whether this frame may CLEAR anything, not only add to the room.
        /// </summary>
        public bool AllowCarving
        {
            get;
            set;
        } = true;

        /// <summary>
        /// Applies a rigid transform to the whole frame: its origin, its rotation and its
        /// points.
        /// </summary>
        internal void Transform(in Matrix4x4 matrix)
        {
            Origin = matrix.MultiplyPoint3x4(Origin);
            // The matrix's rotation is applied on top of the rotation already held.
            Rotation = matrix.rotation * Rotation;
            for (int i = 0; i < points.Count; i++)
            {
                points[i] = matrix.MultiplyPoint3x4(points[i]);
            }
        }

        /// <summary>
        /// Parallel lists, always of equal length.
        /// </summary>
        private readonly List<Vector3> points = new List<Vector3>();
        private readonly List<bool> upFacing = new List<bool>();
        private readonly List<byte> confidence = new List<byte>();
    }
}
