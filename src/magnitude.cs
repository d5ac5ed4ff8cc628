/*
 * Stateless Vector3 helpers: Euclidean distance and its squared form, per-component IEEE remainder
 * and absolute value, and the mean of the components.
 */
using System;
using System.Security.Cryptography;
using System;
using System.Security;
using System.Numerics;

namespace OpenGLBrickPile
{
    class magnitude
    {
        public static double from3D(Vector3 p1, Vector3 p2)
        {
            return Math.Sqrt(Math.Pow(p1.X - p2.X, 2) +
                               Math.Pow(p1.Z - p2.Z, 2) + Math.Pow(p1.Y - p2.Y, 2));
        }
        /// <summary>
        /// IEEERemainder rounds the quotient to nearest, so results can be negative: 5 with 3 gives
        /// -1, not 2.
        /// </summary>
        public static Vector3 vectorFmod(Vector3 p1, float angle)
        {
            return new Vector3((float)Math.IEEERemainder(p1.X, angle),
                        (float)Math.IEEERemainder(p1.Y, angle),
                        (float)Math.IEEERemainder(p1.Z, angle)); ;
        }
        public static Vector3 vectorAbs(Vector3 p1)
        {
            return new Vector3((float)Math.Abs(p1.X), (float)Math.Abs(p1.Y), (float)Math.Abs(p1.Z));
        }
        public static float commonize(Vector3 p1)
        {
            return (float)(p1.X + p1.Y + p1.Z)/3;
        }
        /// <summary>
        /// Squared distance without Sqrt; it ranks point pairs the same way from3D does.
        /// </summary>
        public static double comparison3D(Vector3 p1, Vector3 p2)
        {
            return Math.Pow(p1.X - p2.X, 2) +
                               Math.Pow(p1.Z - p2.Z, 2) + Math.Pow(p1.Y - p2.Y, 2);
        }
    }
}
