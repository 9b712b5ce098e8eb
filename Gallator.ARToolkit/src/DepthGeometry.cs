using UnityEngine;

namespace Gallator.ARToolkit
{
    /// <summary>Texture orientation with its index-order candidates made explicit.</summary>
    public readonly struct DepthImageMapping
    {
        public DepthImageMapping(bool transposed, bool flipRows)
        {
            Transposed = transposed;
            FlipRows = flipRows;
        }

        public bool Transposed { get; }
        public bool FlipRows { get; }

        public Vector2 ToTextureUv(Vector2 viewport, Matrix4x4 display)
        {
            // Transposed multiplies the matrix by a column vector (x, y, 1). Otherwise (x, y, 1)
            // is a row vector times the matrix.
            return Transposed
                ? new Vector2(
                    viewport.x * display.m00 + viewport.y * display.m01 + display.m02,
                    viewport.x * display.m10 + viewport.y * display.m11 + display.m12)
                : new Vector2(
                    viewport.x * display.m00 + viewport.y * display.m10 + display.m20,
                    viewport.x * display.m01 + viewport.y * display.m11 + display.m21);
        }

        /// <summary>Inverse of the display mapping, from texture UV back to the viewport.</summary>
        public bool TryGetViewport(Vector2 uv, Matrix4x4 display, out Vector2 viewport)
        {
            float a, b, c, d, tx, ty;
            if (Transposed)
            {
                a = display.m00; b = display.m01; tx = display.m02;
                c = display.m10; d = display.m11; ty = display.m12;
            }
            else
            {
                a = display.m00; b = display.m10; tx = display.m20;
                c = display.m01; d = display.m11; ty = display.m21;
            }

            // Determinant of the 2x2 linear part. A near-zero value has no inverse.
            float det = a * d - b * c;
            if (Mathf.Abs(det) < 1e-8f)
            {
                viewport = default;
                return false;
            }

            float u = uv.x - tx;
            float v = uv.y - ty;
            // With a = d = 0, b = c = 1 and no offset, det is -1 and uv (0.2, 0.7) maps back to
            // viewport (0.7, 0.2).
            viewport = new Vector2((d * u - b * v) / det, (a * v - c * u) / det);
            return true;
        }

        /// <summary>Viewport bounds of the whole texture UV square.</summary>
        public bool TryGetImageBounds(Matrix4x4 display, out Rect bounds)
        {
            // On failure the caller still gets the unit rectangle, the full viewport.
            bounds = new Rect(0f, 0f, 1f, 1f);
            if (!TryGetViewport(new Vector2(0f, 0f), display, out var a) ||
                !TryGetViewport(new Vector2(1f, 0f), display, out var b) ||
                !TryGetViewport(new Vector2(1f, 1f), display, out var c) ||
                !TryGetViewport(new Vector2(0f, 1f), display, out var d))
            {
                return false;
            }

            // An axis-aligned box over all four corners, so rotated and flipped mappings are
            // covered.
            bounds = Rect.MinMaxRect(
                Mathf.Min(Mathf.Min(a.x, b.x), Mathf.Min(c.x, d.x)),
                Mathf.Min(Mathf.Min(a.y, b.y), Mathf.Min(c.y, d.y)),
                Mathf.Max(Mathf.Max(a.x, b.x), Mathf.Max(c.x, d.x)),
                Mathf.Max(Mathf.Max(a.y, b.y), Mathf.Max(c.y, d.y)));
            return bounds.width > 0.0001f && bounds.height > 0.0001f;
        }

        public bool TryGetPixel(Vector2 viewport, Matrix4x4 display, int width, int height,
            out int x, out int y)
        {
            var uv = ToTextureUv(viewport, display);
            // A uv of exactly 1 floors to `width` and falls outside.
            x = Mathf.FloorToInt(uv.x * width);
            var ty = Mathf.FloorToInt(uv.y * height);
            // The range check uses the unflipped row. Flipping a valid row stays in range: height
            // 90 with uv.y 0.5 gives row 45, flipped to 44.
            y = FlipRows ? height - 1 - ty : ty;
            return x >= 0 && x < width && ty >= 0 && ty < height;
        }

        public override string ToString() =>
            (Transposed ? "transposed" : "row-vector") + (FlipRows ? ", rows flipped" : string.Empty);

        /// <summary>
        /// All four orientation combinations, in a fixed order.
        /// </summary>
        public static readonly DepthImageMapping[] Candidates =
        {
            new DepthImageMapping(false, false),
            new DepthImageMapping(false, true),
            new DepthImageMapping(true, false),
            new DepthImageMapping(true, true),
        };
    }

    public static class DepthGeometry
    {
        /// <summary>
        /// Native depth is plane distance along the optical axis. Dividing by the ray's axial
        /// cosine turns that sample into the 3D point on this viewport ray.
        /// </summary>
        public static Vector3 PointFromDepth(Vector3 cameraPosition, Vector3 cameraForward,
            Vector3 rayDirection, float depth)
        {
            var axial = Vector3.Dot(rayDirection, cameraForward);
            // A ray at or behind a right angle to the view axis returns the camera position. For
            // example, depth 2 with axial 0.8 gives a point 2.5 m along the ray.
            return axial <= 1e-4f ? cameraPosition : cameraPosition + rayDirection * (depth / axial);
        }

        /// <summary>World-space ray direction for a normalized screen viewport point.</summary>
        public static Vector3 ViewDirection(Matrix4x4 inverseProjection, Vector2 viewport)
        {
            var ndcX = viewport.x * 2f - 1f;
            var ndcY = viewport.y * 2f - 1f;
            // Points on the near and far clip planes, at NDC z -1 and 1. Normalizing their
            // difference removes the near-plane distance.
            var near = inverseProjection.MultiplyPoint(new Vector3(ndcX, ndcY, -1f));
            var far = inverseProjection.MultiplyPoint(new Vector3(ndcX, ndcY, 1f));
            return (far - near).normalized;
        }

        /// <summary>
        /// True when a triangle whose edge tangents are the two vectors given faces up: its normal
        /// points above the horizon and above `minCosine` of the angle from it.
        /// </summary>
        public static bool IsUpFacing(Vector3 tangentA, Vector3 tangentB, Vector3 toCamera, float minCosine)
        {
            var normal = Vector3.Cross(tangentA, tangentB);
            var magnitude = normal.magnitude;
            // A degenerate triangle has no normal.
            if (magnitude <= 1e-8f) return false;

            // The surface can be wound either way: flip the normal to the camera's side before
            // reading its slope.
            if (Vector3.Dot(normal, toCamera) < 0f) normal = -normal;
            // Comparing against minCosine times the magnitude avoids normalizing. A minCosine of
            // 0.9 allows about 26 degrees from vertical.
            return normal.y >= minCosine * magnitude;
        }

        /// <summary>
        /// True when the triangle is horizontal: its normal, wound either way, has a vertical
        /// cosine of at least `minCosine`.
        /// </summary>
        public static bool IsHorizontal(Vector3 tangentA, Vector3 tangentB, float minCosine)
        {
            var normal = Vector3.Cross(tangentA, tangentB);
            var magnitude = normal.magnitude;
            // The absolute value accepts either winding.
            return magnitude > 1e-8f && Mathf.Abs(normal.y) >= minCosine * magnitude;
        }
    }
}
