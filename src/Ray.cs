using System.Numerics;

namespace OpenGLBrickPile
{
    /// <summary>
    /// holds methods for checking ray's collisions against objects like cubes or triangles
    /// </summary>
    class Ray
    {
        public static Vector3 V4toV3(Vector4 a)
        {
            return new Vector3(a.X, a.Y, a.Z);
        }

        /// <summary>
        /// The entry point is on the closest wall the ray it comes across.
        /// </summary>
        /// <returns>True if the ray intersects the broader solid that makes up the OBJ space</returns>
        public static bool RayIntersectsCube(Vector3 rayPosition, Vector3 rayDirection, Vector3 cubeSize, Vector3 cubePosition, out Vector3 intersectionPoint)
        {
            intersectionPoint = Vector3.Zero;

            Vector3 cubeMin = cubePosition - cubeSize / 2.0f;
            Vector3 cubeMax = cubePosition + cubeSize / 2.0f;

            // Slab method: each axis gives the ray parameters where it enters and leaves that pair
            // of planes; a zero direction component yields infinities, which the comparisons still
            // order.
            float t1 = (cubeMin.X - rayPosition.X) / rayDirection.X;
            float t2 = (cubeMax.X - rayPosition.X) / rayDirection.X;

            // Order the pair so t1 is the near plane whatever the ray's sign along X.
            if (t1 > t2)
            {
                float temp = t1;
                t1 = t2;
                t2 = temp;
            }

            float t3 = (cubeMin.Y - rayPosition.Y) / rayDirection.Y;
            float t4 = (cubeMax.Y - rayPosition.Y) / rayDirection.Y;

            if (t3 > t4)
            {
                float temp = t3;
                t3 = t4;
                t4 = temp;
            }

            // If one axis is left before the other is entered, the slabs never overlap and the box
            // is missed.
            if ((t1 > t4) || (t3 > t2))
                return false;

            // Keep the latest entry and earliest exit, so [t1, t2] is the span inside every slab
            // so far.
            if (t3 > t1)
                t1 = t3;

            if (t4 < t2)
                t2 = t4;

            float t5 = (cubeMin.Z - rayPosition.Z) / rayDirection.Z;
            float t6 = (cubeMax.Z - rayPosition.Z) / rayDirection.Z;

            if (t5 > t6)
            {
                float temp = t5;
                t5 = t6;
                t6 = temp;
            }

            if ((t1 > t6) || (t5 > t2))
                return false;

            if (t5 > t1)
                t1 = t5;

            if (t6 < t2)
                t2 = t6;

            // A negative entry means the box starts behind the origin, which also rejects rays
            // starting inside the box.
            if (t1 < 0)
                return false;

            // Example: origin (0,0,-5), direction (0,0,1), unit box at origin gives t1 = 4.5 and a
            // hit at (0,0,-0.5).
            intersectionPoint = rayPosition + t1 * rayDirection;
            return true;
        }

        /// <summary>
        /// Gets the specific face of a cube the
        /// ray makes direct contact with using the
        /// <see cref="RayIntersectsTriangle(Vector3, Vector3, Vector3, Vector3, Vector3, out float, out Vector3)">Moeller–Trumbore Algorithm</see>.
        /// </summary>
        public static bool RayIntersectsTriangle(
        Vector3 RayPosition,
        Vector3 RayDirection,
        Vector3 V0,
        Vector3 V1,
        Vector3 V2,
        out float t,
        out Vector3 intersectionPoint)
        {
            t = 0;
            intersectionPoint = Vector3.Zero;
            Vector3 E1 = V1 - V0;
            Vector3 E2 = V2 - V0;
            Vector3 T = RayPosition - V0;
            Vector3 P = Vector3.Cross(RayDirection, E2);
            float determinant = Vector3.Dot(E1, P);

            // A near-zero determinant means the ray is parallel to the triangle's plane.
            if (determinant > -0.0000001f && determinant < 0.0000001f)
                return false;

            float inverseDeterminant = 1.0f / determinant;

            float u = inverseDeterminant * Vector3.Dot(T, P);
            // u and v are barycentric weights; the hit lies inside only when both are non-negative
            // and sum to at most 1.
            if (u < 0 || u > 1)
                return false;

            Vector3 Q = Vector3.Cross(T, E1);
            float v = inverseDeterminant * Vector3.Dot(RayDirection, Q);
            if (v < 0 || u + v > 1)
                return false;

            t = inverseDeterminant * Vector3.Dot(E2, Q);
            // Hits at or behind the ray origin are rejected, so t is always positive on success.
            if (t > 0.0000001f)
            {
                intersectionPoint = RayPosition + RayDirection * t;
                return true;
            }
            else
                return false;
        }
    }
}
