using UnityEngine;

namespace Gallator.ARToolkit
{
    /// <summary>
    /// A walk of the ground grid from one point to another, reporting every cell it crosses
    /// and how far along the way it was.
    /// </summary>
    internal struct GridRay
    {
        /// <summary>
        /// Cells are 5 cm; the 2D point's y is the grid's z.
        /// </summary>
        const float CellSize = 0.05f;

        int x, z, stepX, stepZ;
        float nextX, nextZ, deltaX, deltaZ;
        float reached;
        bool started;

        public Vector2Int Cell => new Vector2Int(x, z);

        public void Start(Vector2 origin, Vector2 end)
        {
            x = Mathf.FloorToInt(origin.x / CellSize);
            z = Mathf.FloorToInt(origin.y / CellSize);

            var direction = end - origin;
            stepX = direction.x > 0f ? 1 : -1;
            stepZ = direction.y > 0f ? 1 : -1;
            // Distances are fractions of the segment, 0 at the origin and 1 at the end, because
            // the direction is not normalised.
            deltaX = Mathf.Abs(direction.x) > 1e-9f ? CellSize / Mathf.Abs(direction.x) : float.PositiveInfinity;
            deltaZ = Mathf.Abs(direction.y) > 1e-9f ? CellSize / Mathf.Abs(direction.y) : float.PositiveInfinity;

            float boundaryX = (direction.x > 0f ? x + 1 : x) * CellSize;
            float boundaryZ = (direction.y > 0f ? z + 1 : z) * CellSize;
            // For x from 0.01 to 0.11: deltaX 0.5 and nextX 0.4, so cells 0, 1 and 2 come out with
            // exits 0.4, 0.9 and 1.
            nextX = float.IsInfinity(deltaX)? float.PositiveInfinity : (boundaryX - origin.x) / direction.x;
            nextZ = float.IsInfinity(deltaZ) ? float.PositiveInfinity : (boundaryZ - origin.y) / direction.y;

            reached = 0f;
            started = false;
        }

        /// <summary>
        /// The first call yields the origin's cell with an enter of zero; each call after
        /// moves to the next cell boundary crossed, with `exit` the distance at which the
        /// segment left the cell just returned and `enter` where it entered. Returns false
        /// when the end has been reached.
        /// </summary>
        public bool Next(out Vector2Int cell, out float enter, out float exit)
        {
            if (started)
            {
                if (reached >= 1f) { cell = default; enter = exit = 1f; return false; }

                // On an exact corner z steps first, and the x step then follows with a zero-length
                // cell.
                if (nextX < nextZ)
                {
                    x += stepX;
                    nextX += deltaX;
                }
                else
                {
                    z += stepZ;
                    nextZ += deltaZ;
                }
            }

            started = true;
            cell = new Vector2Int(x, z);
            enter = reached;
            // Capped at 1, so the last cell exits at the end point and the next call returns
            // false.
            reached = Mathf.Min(Mathf.Min(nextX, nextZ), 1f);
            exit = reached;
            return true;
        }
    }
}
