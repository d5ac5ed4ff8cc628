namespace OpenGLBrickPile.global.Section.Services
{
    /// <summary>
    /// Hands the light bricks to the scene shader's lights array.
    /// </summary>
    class LightingService
    {
        public const int MaxLights = 100;

        public static void updateLights()
        {
            int count = 0;
            foreach (Cube.cubeTemplate cube in Cube.getList())
            {
                if (count == MaxLights)
                {
                    break;
                }
                if (cube.Deleted || cube.LRange == -1)
                {
                    continue;
                }
                Program.program["lights[" + count + "].position"].SetValue(new System.Numerics.Vector3(cube.Xpos, cube.Ypos, cube.Zpos));
                Program.program["lights[" + count + "].color"].SetValue(new System.Numerics.Vector3(cube.LR / 255f, cube.LG / 255f, cube.LB / 255f));
                Program.program["lights[" + count + "].range"].SetValue(cube.LRange);
                count++;
            }
            Program.program["numLights"].SetValue(count);
        }
    }
}
