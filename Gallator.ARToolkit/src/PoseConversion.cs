using UnityEngine;

namespace Gallator.ARToolkit
{
    /// <summary>Turns a pose estimated by a right-handed, Y-down library into Unity's space.</summary>
    public static class PoseConversion
    {
        /// <summary>
        /// A pose estimated by a right-handed, Y-down library into Unity's
        /// left-handed, Y-up camera space: every axis has its Y mirrored, the
        /// negated second axis becomes forward and the negated third axis up.
        /// </summary>
        public static Pose OpenCvToUnityCamera(double[,] rotation, double[] translation)
        {
            // Rotation columns are the target's axes in camera space. Each has Y mirrored because
            // the library's Y points down.
            var forward = -FlipY(Column(rotation, 1));
            var up = -FlipY(Column(rotation, 2));
            // The columns of a proper rotation are orthogonal, so forward and up are never
            // parallel here.
            var rotationOut = Quaternion.LookRotation(forward, up);
            // Only Y is mirrored. Units stay those of the library's translation, and at least
            // three elements are read.
            var position = FlipY(new Vector3((float)translation[0], (float)translation[1], (float)translation[2]));
            return new Pose(position, rotationOut);
        }

        private static Vector3 Column(double[,] matrix, int column)
        {
            return new Vector3((float)matrix[0, column], (float)matrix[1, column], (float)matrix[2, column]);
        }

        private static Vector3 FlipY(Vector3 value) => new Vector3(value.x, -value.y, value.z);
    }
}
