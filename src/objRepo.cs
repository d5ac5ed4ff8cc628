/*
 * Exposes three shared static string-keyed dictionaries of point lists, offset vectors and
 * strings; nothing here synchronizes access to them.
 */
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Security;
using System.Numerics;

namespace OpenGLBrickPile
{
    class objRepo
    {
        public static Dictionary<string, List<Vector3>> Repository = new Dictionary<string, List<Vector3>>();
        public static Dictionary<string, Vector3> OffsetRepository = new Dictionary<string, Vector3>();
        public static Dictionary<string, string> HttpRepository = new Dictionary<string, string>();
    }
}
