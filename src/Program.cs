/*
 * Runs a brick-building editor. Main creates an SDL window with an OpenGL context, compiles the
 * brick and outline shaders and loads a map, then loops: it polls input, drains queued main-thread
 * actions and console commands, and draws a frame. Bricks live on the CPU as parallel per-vertex
 * lists; createOBJ appends to them, clearVBOs copies them into GPU buffers, and VerticesIdentifier
 * ties each vertex back to its brick id. loadMap and loadMapOld fill these lists from map files,
 * and buildMapString writes them back out. Input handlers only set key flags, angles and drag
 * snapshots, which cameraRender and UpdateCamera read once per frame.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using OpenGL;
using SDL2;
using static SDL2.SDL;
using System.Runtime.InteropServices;
using DiscordRPC;
using System.IO;
using BrickPile;
using System.Drawing;
using System.Text;
using System.Text.Json;
using System.Collections;
using Newtonsoft.Json;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Globalization;
using Colorful;
using static OpenGLBrickPile.Teams;
using System.Numerics;
using Microsoft.VisualBasic;
using System.Collections.Immutable;
using TinyDialogsNet;
using Console = System.Console;
using TextCopy;


namespace OpenGLBrickPile
{
    class Program
    {

        #region VAR
        //screen
        public static int width = 1080, height = 640;

        //Vertices
        public static List<System.Numerics.Vector3> quadVertices = new List<System.Numerics.Vector3>();
        /// <summary>
        /// quadVertices, quadNormals, quadUVs, quadColors and quadTransparencies hold one entry per
        /// vertex each, and every three consecutive vertices form a triangle. createOBJ appends to
        /// all of them together, so one index addresses the same vertex in every list.
        /// </summary>
        public static List<System.Numerics.Vector3> quadNormals = new List<System.Numerics.Vector3>();
        public static List<System.Numerics.Vector2> quadUVs = new();
        public static List<System.Numerics.Vector3> quadColors = new List<System.Numerics.Vector3>();
        /// <summary>
        /// Each entry equals its own position in the list, because createOBJ adds vvcount + y, so
        /// the element buffer draws vertices in list order.
        /// </summary>
        private static List<int> quadElements = new List<int>();
        public static List<float> quadTransparencies = new List<float>();
        /// <summary>
        /// One brick id per vertex, appended alongside quadVertices. BrickActionOnMouse reads it at
        /// a hit triangle's first vertex to learn which brick was hit.
        /// </summary>
        private static List<int> VerticesIdentifier = new List<int>();
        /// <summary>
        /// Maps a brick id to the list index of its first vertex; createOBJ sets it.
        /// </summary>
        public static Dictionary<int, int> VerticesIdentifierReverse = new Dictionary<int, int>();

        /// <summary>
        /// Empty means no tool is active. OnRenderFrame draws the outline, movement and tool layers
        /// only while this is non-empty, and mousemove ray-tests tool handles only then.
        /// </summary>
        public static string selectedTool = "";
        private static DiscordApp discordPresence = new DiscordApp();

        /// <summary>
        /// Frame timer. OnRenderFrame stops it, reads the elapsed seconds as deltaTime and restarts
        /// it, so each frame measures the time since the previous one.
        /// </summary>
        private static System.Diagnostics.Stopwatch watch;

        /// <summary>
        /// clearVBOs recomputes this from the vertex count, in blocks of 36 vertices.
        /// </summary>
        public static double BrickCount = 0;
        public static double ActualBrickCount = 0;

        public static bool lighting = true;
        public static bool fullscreen = false;
        /// <summary>
        /// Set when the window is closed. It stops initializeCommands from starting another console
        /// read and keeps OnReshape from touching the projection during shutdown.
        /// </summary>
        private static bool quitting = false;

        /// <summary>
        /// Clear colour of the frame, given to GL by clearSky. loadMap and loadMapOld replace it
        /// and then call clearSky.
        /// </summary>
        public static System.Drawing.Color skyColor = System.Drawing.Color.FromArgb(173, 216, 229, 255);
        /// <summary>
        /// Held as 0 to 255 per channel. renderLayer multiplies it by 10/255 before passing it to
        /// the shader, and buildMapString divides it by 255 when saving.
        /// </summary>
        public static System.Numerics.Vector3 AmbienceColor = new System.Numerics.Vector3(0, 0, 0);
        public static string mapName = "";
        public static string mapPath = "";
        /// <summary>
        /// Filled by the console reader in initializeCommands. The main loop runs it and resets it
        /// to empty once per iteration.
        /// </summary>
        public static string commandAction = "";
        /// <summary>
        /// Appended to the window title whenever setfps triggers a title refresh.
        /// </summary>
        public static string commandWritten = "";
        public static OpenGL.ShaderProgram program;
        private static OpenGL.ShaderProgram outliningprogram;
        /// <summary>
        /// Vertical field of view in radians. Both projection rebuilds, in loadMap and in
        /// OnReshape, use it.
        /// </summary>
        public static float FOV = 1.2217306f;
        /// <summary>
        /// renderLayer divides this by 450, so a stored 450 reaches the shader as 1.
        /// </summary>
        public static float SunIntensity = 450;

        /// <summary>
        /// changed marks unsaved edits and adds an asterisk to the title. setfps asks the main loop
        /// to rebuild the title once. savable says whether mapPath may be overwritten without
        /// asking for a path. renderPaused makes the loop skip OnRenderFrame while a map loads.
        /// </summary>
        public static bool changed = false;
        public static bool setfps = false;
        public static bool savable = true;
        public static bool renderPaused = false;

        /// <summary>
        /// Holds work that must run on the main thread, where the GL context was made current.
        /// QueueMainThreadAction adds to it, and the main loop drains it once per iteration.
        /// </summary>
        public static Queue<Action> MainThreadTasks = new Queue<Action>();
        /// <summary>
        /// When false, updateVerticesVBO, updateTransparenciesVBO and updateColorsVBO skip their
        /// re-upload.
        /// </summary>
        public static bool updateVbo = true;

        //VBO
        private static OpenGL.VBO<System.Numerics.Vector3> quadVerticesVBO;
        /// <summary>
        /// GPU copies of the quad lists. clearVBOs disposes and rebuilds all six, and the
        /// update*VBO methods rebuild subsets of them.
        /// </summary>
        private static OpenGL.VBO<System.Numerics.Vector3> quadNormalsVBO;
        private static OpenGL.VBO<System.Numerics.Vector3> quadColorsVBO;
        private static OpenGL.VBO<System.Numerics.Vector2> quadUVsVBO;
        static OpenGL.VBO<int> quadElementsVBO;
        private static OpenGL.VBO<float> quadTransparenciesVBO;
        /// <summary>
        /// Tool handle buffers. clearToolsVBO rebuilds them from ToolService's lists, and
        /// renderToolLayer draws them shifted by modelOffset.
        /// </summary>
        public static OpenGL.VBO<System.Numerics.Vector3> toolVerticesVBO;
        public static OpenGL.VBO<System.Numerics.Vector3> toolNormalsVBO;
        public static OpenGL.VBO<System.Numerics.Vector3> toolColorsVBO;
        public static OpenGL.VBO<System.Numerics.Vector2> toolUVsVBO;
        public static OpenGL.VBO<float> toolTransparenciesVBO;
        public static OpenGL.VBO<int> toolElementsVBO;
        /// <summary>
        /// Buffers for the selection being edited. clearFrontLineVBO rebuilds them from Cube's
        /// Moving lists, and they are drawn with the pending move, scale and rotation as a model
        /// matrix.
        /// </summary>
        public static OpenGL.VBO<System.Numerics.Vector3> movementVerticesVBO;
        public static OpenGL.VBO<System.Numerics.Vector3> movementNormalsVBO;
        public static OpenGL.VBO<System.Numerics.Vector3> movementColorsVBO;
        public static OpenGL.VBO<System.Numerics.Vector2> movementUVsVBO;
        public static OpenGL.VBO<float> movementTransparenciesVBO;
        public static OpenGL.VBO<int> movementElementsVBO;

        //TEXTURES
        private static OpenGL.Texture studTexture;
        /// <summary>
        /// CPU copies of the matrices sent to the shaders. pointToRealWorld also reads them to
        /// build picking rays.
        /// </summary>
        private static OpenGL.Matrix4 ProjMatrix;
        private static OpenGL.Matrix4 ViewMatrix;
        /// <summary>
        /// Number of slices that BrickActionOnMouse splits its triangle scan into; the slices run
        /// one after another.
        /// </summary>
        private static int processorCount = 1;
        /// <summary>
        /// loadMap sets this to the baseplate size divided by 100. The fragment shader divides the
        /// base ambient by it, using no less than 0.5, and scales ambience_color by it.
        /// </summary>
        public static float baseMultiplier = 1f;

        //Camera
        public static System.Numerics.Vector3 CameraPosition;
        /// <summary>
        /// A point in front of the camera. cameraRender rebuilds it every frame from rotY and
        /// rotXZ, except while C is held.
        /// </summary>
        public static System.Numerics.Vector3 CameraLookAt;
        public static System.Numerics.Vector3 CameraUp;
        /// <summary>
        /// Direction toward the sun, given to the shader as light_direction, which normalises it.
        /// While R is toggled on, renderLayer turns it back against the view direction.
        /// </summary>
        public static System.Numerics.Vector3 LightDirection;

        /// <summary>
        /// Passes colour and transparency through unchanged. UVs are scaled by uvScale, so a zero
        /// scale samples one texel and hides the stud pattern. Normals are turned by model_matrix
        /// with w = 0, so translation does not affect them, and the world position is handed on for
        /// the specular and point-light terms.
        /// </summary>
        public static string VertexShader = @"
#version 330 core

in vec3 vertexPosition;
in vec3 vertexNormal;
in vec2 vertexUV;
in vec3 vertexColor;
in float vertexTransparency;

out vec3 normal;
out vec2 uv;
out vec3 color;
out float transparency;
out vec3 fragPosWorld;

uniform mat4 projection_matrix;
uniform mat4 view_matrix;
uniform mat4 model_matrix;
uniform vec2 uvScale;

void main(void)
{
    uv = vertexUV * uvScale;

    color = vertexColor;
    transparency = vertexTransparency;
    
    mat4 normalMatrix = model_matrix;
    normal = normalize((normalMatrix * vec4(vertexNormal, 0.0)).xyz);
    
    vec4 worldPosition = model_matrix * vec4(vertexPosition, 1.0);
    fragPosWorld = worldPosition.xyz;
    gl_Position = projection_matrix * view_matrix * model_matrix * vec4(vertexPosition, 1.0);
}
";

        /// <summary>
        /// Adds ambient light, sun diffuse with Blinn-Phong specular, and point lights that fade
        /// linearly to zero at their range; the output alpha is 1 minus transparency. For a point
        /// light of range 10 at distance 4, attenuation is 1 - 4/10 = 0.6. The sun and the point
        /// lights count only while enable_lighting is set, and only the first numLights entries of
        /// lights are read.
        /// </summary>
        public static string FragmentShader = @"
#version 330 core

struct Light {
    vec3 position;
    vec3 color;
    float range;
};

uniform Light lights[100];
uniform int numLights;
uniform vec3 light_direction;
uniform sampler2D texSampler;
uniform bool enable_lighting;
uniform float sun_intensity;
uniform vec3 ambience_color;
uniform bool specularLighting;
uniform float base_multiplier;
uniform vec3 cameraPos;

in vec3 normal;
in vec2 uv;
in vec3 color;
in float transparency;
in vec3 fragPosWorld;

out vec4 fragment;

void main(void)
{
    vec3 norm = normalize(normal);
    vec3 texColor = texture(texSampler, uv).rgb;
    vec3 viewDir = normalize(cameraPos - fragPosWorld);

    float sunint = min(sun_intensity,1000/450);
    float base_size = max(base_multiplier, 0.5f);
    vec3 baseAmbient = vec3(0.5) * sunint / base_size;
    vec3 ambient = baseAmbient * (ambience_color * base_size + vec3(1.0));
    vec3 totalLighting = ambient;

    vec3 specularColor = vec3(1.0);
    float shininess = 32.0;
    float specularStrength = specularLighting ? 0.4 : 0.0;
    

    if (enable_lighting) {
        vec3 sunDir = normalize(light_direction);
        float sunDiffuse = max(dot(norm, sunDir), 0.0);
        
        vec3 halfVector = normalize(sunDir + viewDir);
        float sunSpecular = pow(max(dot(norm, halfVector), 0.0), shininess) * specularStrength;

        vec3 sunLighting = vec3((sunDiffuse + sunSpecular) * sunint);
        totalLighting += sunLighting;

        
        for (int i = 0; i < numLights; i++) {
            vec3 lightDir = normalize(lights[i].position - fragPosWorld);
            float distance = length(lights[i].position - fragPosWorld);

            if (distance < lights[i].range) {
                float attenuation = 1.0 - (distance / lights[i].range);
                float diffuse = max(dot(norm, lightDir), 0.0);

                // Blinn-Phong specular reflection for point lights
                vec3 halfVectorPoint = normalize(lightDir + viewDir);
                float specular = pow(max(dot(norm, halfVectorPoint), 0.0), shininess) * specularStrength;

                vec3 lightContribution = lights[i].color * (diffuse + specular) * attenuation;
                totalLighting += lightContribution;
            }
        }
    }
    vec3 finalColor = color * totalLighting * texColor;
    fragment = vec4(finalColor, 1.0 - transparency);
}
";

        /// <summary>
        /// Pushes each vertex out along its normal by 0.01 times the mean absolute axis distance
        /// from the camera, so the push grows with distance. A vertex 30 units away on each axis is
        /// pushed 0.3 units. Dividing by modelScaleOffset cancels the scaling in model_matrix, so a
        /// stretched selection does not get a thicker outline.
        /// </summary>
        public static string outliningVert = @"
#version 330 core

in vec3 vertexPosition;   
in vec3 vertexNormal;

uniform mat4 projection_matrix;
uniform mat4 view_matrix;
uniform mat4 model_matrix;
uniform float glow;
uniform vec3 cameraPosition;
uniform vec3 modelScaleOffset;
uniform vec3 modelOffset;

out float glowEffect;

void main(void)
{
    glowEffect = glow;
    vec3 normalizedNormal = normalize(vertexNormal);

    vec3 displacedPosition = vertexPosition + normalizedNormal * (0.01*(abs(cameraPosition.x-vertexPosition.x-modelOffset.x)+abs(cameraPosition.y-vertexPosition.y-modelOffset.y)+abs(cameraPosition.z-vertexPosition.z-modelOffset.z))/3)/modelScaleOffset;

    gl_Position = projection_matrix * view_matrix * model_matrix * vec4(displacedPosition, 1.0);
}
";

        /// <summary>
        /// With green set, the outline is a fixed solid colour; AgroupIsSelected supplies that
        /// flag. Otherwise the colour scales with glowEffect, which renderOutlineLayer pulses
        /// between 1 and 2.
        /// </summary>
        public static string outliningFrag = @"
#version 330 core

in float glowEffect;
uniform bool green;

out vec4 fragment;

void main(void)
{
    if (green) {
        fragment = vec4(1.0, 0.34, 0.2, 1);
    } else {
        fragment = vec4(0.145 * glowEffect, 0.611 * (glowEffect / 1.2), 0.768 * glowEffect, 1);
    }
}
";
        /// <summary>
        /// Directory of the executable with a trailing "/", put in front of every asset and shape
        /// file path.
        /// </summary>
        public static string exePath;
        public static IntPtr window;

        /// <summary>
        /// Pressing Tab restores and focuses this window; Main also brings it forward once at
        /// start.
        /// </summary>
        public static IntPtr consoleWindowHandle;

        #endregion VAR

        #region CAMERA AND INPUT

        /// <summary>
        /// Held-key flags. OnKeyDown sets them, OnKeyUp clears them, and cameraRender and
        /// UpdateCamera read them once per frame. KeyR is the exception: each press flips it.
        /// </summary>
        private static bool KeyW = false;
        private static bool KeyA = false;
        private static bool KeyS = false;
        private static bool KeyD = false;
        private static bool KeyE = false;
        private static bool KeyQ = false;
        private static bool KeyF = false;
        private static bool KeyC = false;
        public static bool KeyR = false;
        private static bool KeyUp = false;
        private static bool Space = false;
        private static bool Shift = false;
        private static bool Ctrl = false;
        private static bool KeyDown = false;

        /// <summary>
        /// rotY is yaw and rotXZ is pitch, both in radians. On a right press, tempY and tempXZ
        /// store the current angle plus the press position times turnspeed, so mousemove can set an
        /// absolute angle. Pressing at x = 100 and moving to x = 300 with turnspeed 0.005 lowers
        /// rotY by 1.
        /// </summary>
        private static float rotY = 0;
        private static float tempY = 0;
        private static float rotXZ = 0;
        private static float tempXZ = 0;
        /// <summary>
        /// Radians turned per pixel of mouse travel.
        /// </summary>
        private static float turnspeed = 0.005f;
        public static float deltaTime;
        /// <summary>
        /// Base camera speed, changed in several places. cameraRender caps it at 2 and then adds
        /// deltaTime/200, Shift sets 0.06, Space doubles it, a key release with no movement key
        /// held sets 0.2, and UpdateCamera lifts it back to 0.4 once Shift is up.
        /// </summary>
        public static float movespeed = 0.4f;
        /// <summary>
        /// User speed factor. Wheel steps with the middle button held change it by 0.1 per step,
        /// and it does not go below 0.
        /// </summary>
        public static float movespeedpercent = 1;
        public static bool mouseRightDown = false;
        public static bool mouseLeftDown = false;
        public static bool mouseMiddleDown = false;
        private static float CameraRotX = 0;
        private static float CameraRotY = 0;
        public static bool vsync = true;
        /// <summary>
        /// When false, OnKeyDown clears the movement flags and ignores keys, UpdateCamera does not
        /// move the camera, and typed text goes to plugins.
        /// </summary>
        public static bool focused = true;

        #endregion CAMERA AND INPUT

        #region INTERVAL FUNCTIONS

        /// <summary>
        /// Awaits one console line and stores it in commandAction for the main loop. It then calls
        /// itself to wait for the next line, so one read is pending at a time until quitting is
        /// set.
        /// </summary>
        private static async void initializeCommands()
        {
            commandAction = await ConsoleCommands.initializeCommands();
            if (quitting == false)
            {
                initializeCommands();
            }
        }

        #endregion INTERVAL FUNCTIONS

        #region User Interface Map
        /// <summary>
        /// accumulatedTime and frameCount collect frames until a second has passed; cameraRender
        /// then turns them into fps.
        /// </summary>
        private static double accumulatedTime = 0;
        private static double accumulatedTime2 = 0;
        private static int frameCount = 0;
        public static int fps = 0;
        /// <summary>
        /// Chooses uvScale: 1 shows the stud texture, and 0 samples a single texel.
        /// </summary>
        public static bool studs = true;
        public static bool specularLighting = true;

        /// <summary>
        /// Outline pulse state. renderOutlineLayer moves glow up and down between 1 and 2 and flips
        /// glowUp at each end.
        /// </summary>
        private static bool glowUp = true;
        private static float glow = 1f;

        /// <summary>
        /// Pending transform of the selection while a tool is dragged. The movement and outline
        /// layers apply it through a model matrix; the tool layer uses only modelOffset.
        /// </summary>
        public static Vector3 modelOffset = new Vector3(0, 0, 0);
        public static Vector3 modelScaleOffset = new Vector3(1, 1, 1);
        public static Vector3 modelRotationOffset = new Vector3(0, 0, 0);


        /// <summary>
        /// Pivot, extent and base rotation of the current selection. The pending rotation is
        /// applied on top of modelRotation around modelCenter, and the C and F keys frame the
        /// camera using the largest modelScale component.
        /// </summary>
        public static Vector3 modelCenter = new Vector3(0, 0, 0);
        public static Vector3 modelScale = new Vector3(0, 0, 0);
        public static Vector3 modelRotation = new Vector3(0, 0, 0);

        /// <summary>
        /// Sent to the outline shader as its green uniform.
        /// </summary>
        public static bool AgroupIsSelected = false;
        private static Vector3 mouseClickOrigin = new Vector3(0, 0, 0);
        /// <summary>
        /// Snapshots taken when the left button goes down. They are passed to ToolService.apply
        /// every frame, so a drag is measured from its start rather than from the last frame.
        /// </summary>
        public static Vector3 originModelOffset = new Vector3(0, 0, 0);
        public static Vector3 originScaleOffset = new Vector3(1, 1, 1);
        public static Vector3 originRotationOffset = new Vector3(0, 0, 0);

        public static Vector3 originRotation = new Vector3(0, 0, 0);
        /// <summary>
        /// Camera position at the left press. cameraRender passes the camera's movement since then
        /// to ToolService.apply.
        /// </summary>
        private static Vector3 originCameraPosition = new Vector3(0, 0, 0);
        private static Vector3 initialCamPos;
        /// <summary>
        /// Last pointer position during a middle-button drag. scrollMove pans by the change and
        /// then stores the new position, so panning is incremental.
        /// </summary>
        private static int scrollStartX = 0;
        private static int scrollStartY = 0;

        private static int downX = 0;

        /// <summary>
        /// Keys whose interval is still running. intervalFunction skips any call whose key is
        /// present.
        /// </summary>
        private static Dictionary<string, bool> intervalFunctions = new Dictionary<string, bool>();


        #endregion User Interface Map

        #region UI Wrapper

        /// <summary>
        /// Locks the queue, so callers on other threads can add actions while the main loop drains
        /// it.
        /// </summary>
        public static void QueueMainThreadAction(Action action)
        {
            lock (MainThreadTasks)
            {
                MainThreadTasks.Enqueue(action);
            }
        }
        /// <summary>
        /// Runs every queued action in order on the calling thread while holding the lock. Monitor
        /// locks are re-entrant, so an action that queues another from the same thread adds to the
        /// queue being drained, and the while loop runs it in the same pass. Other threads wait
        /// until the drain ends.
        /// </summary>
        public static void ProcessMainThreadTasks()
        {
            lock (MainThreadTasks)
            {
                while (MainThreadTasks.Count > 0)
                {
                    var task = MainThreadTasks.Dequeue();
                    task.Invoke();
                }
            }
        }
        #endregion UI Wrapper

        #region Text Input
        /// <summary>
        /// SDL stores the typed text as up to 32 bytes of UTF-8 ending in a zero byte. The zero's
        /// position gives the length; with no zero, all 32 bytes are used. Typing "a" gives the
        /// byte 'a' then 0, so the length is 1. The decoded text goes to plugins as onTextInput.
        /// </summary>
        private static unsafe void HandleTextInput(SDL.SDL_TextInputEvent textEvent)
        {
            ReadOnlySpan<byte> textSpan = new ReadOnlySpan<byte>((void*)textEvent.text, 32);
            int length = textSpan.IndexOf((byte)0);
            if (length < 0) length = 32;
            string key = Encoding.UTF8.GetString(textSpan.Slice(0, length));
            PluginService.runEvent("onTextInput", key);
        }




        #endregion Text Input

        /// <summary>
        /// Screen rectangles where clicks and scrolls belong to the UI. Each Vector4 holds two
        /// opposite corners, (X, Y) and (Z, W), in either order. cameraRender empties the
        /// dictionary once a second, so entries must be added again to stay in effect.
        /// </summary>
        public static Dictionary<string, Vector4> UIZone = new Dictionary<string, Vector4>();




        #region MAIN FUNCTION

        /// <summary>
        /// Startup runs in this order: console capture, SDL and GL setup, shaders and texture,
        /// plugins, the first map, then the event and render loop. After quit it releases GL and
        /// SDL and exits the process.
        /// </summary>
        static void Main(string[] args)
        {
            exePath = System.IO.Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName) + "/";
            // Wraps the console writer, so PluginService.ConsoleRecorder sees all text written
            // after this point.
            Console.SetOut(new PluginService.ConsoleRecorder(Console.Out));

            Console.Title = "BrickPile Console";
            ConsoleCommands.clearConsole();

            discordPresence.Initialize("YOUR_DISCORD_APPLICATION_ID");

            // Video must be initialised before any window exists. On failure the error is printed
            // and Main returns without creating a window.
            if (SDL.SDL_Init(SDL.SDL_INIT_VIDEO) < 0)
            {
                Console.WriteLine("SDL could not initialize! SDL_Error: " + SDL.SDL_GetError());
                return;
            }
            // GL attributes take effect only when set before the window and context are created.
            // These ask for double buffering, a 24-bit depth buffer and 4x multisampling;
            // EnableCap.Multisample turns multisampling on later.
            SDL.SDL_GL_SetAttribute(SDL.SDL_GLattr.SDL_GL_DOUBLEBUFFER, 1);
            SDL.SDL_GL_SetAttribute(SDL.SDL_GLattr.SDL_GL_DEPTH_SIZE, 24);
            SDL.SDL_GL_SetAttribute(SDL.SDL_GLattr.SDL_GL_MULTISAMPLEBUFFERS, 1);
            SDL.SDL_GL_SetAttribute(SDL.SDL_GLattr.SDL_GL_MULTISAMPLESAMPLES, 4);

            window = SDL.SDL_CreateWindow("BrickPile", SDL.SDL_WINDOWPOS_CENTERED, SDL.SDL_WINDOWPOS_CENTERED, width, height, SDL.SDL_WindowFlags.SDL_WINDOW_OPENGL | SDL.SDL_WindowFlags.SDL_WINDOW_SHOWN | SDL.SDL_WindowFlags.SDL_WINDOW_RESIZABLE);
            if (window == IntPtr.Zero)
            {
                Console.WriteLine("Window could not be created! SDL_Error: " + SDL.SDL_GetError());
                return;
            }

            // From here the context is current on this thread, so every GL call, shader and buffer
            // creation must come after this point and run on this thread.
            IntPtr glContext = SDL.SDL_GL_CreateContext(window);
            if (glContext == IntPtr.Zero)
            {
                Console.WriteLine("OpenGL context could not be created! SDL_Error: " + SDL.SDL_GetError());
                return;
            }

            Cursors.RegisterCursors();
            NativeMethods.SetWindowIcon("bpicon.ico");

            // Depth testing stays on by default. OnRenderFrame turns it off briefly for the
            // outline and back on afterwards.
            Gl.Enable(EnableCap.DepthTest);

            // Enable blending for transparency
            Gl.Enable(EnableCap.Blend);

            // Back faces are culled and counter-clockwise faces count as front, so model faces
            // wound clockwise as seen from outside are not drawn.
            Gl.Enable(EnableCap.CullFace);
            Gl.CullFace(CullFaceMode.Back);
            Gl.FrontFace(FrontFaceDirection.Ccw);

            Gl.Enable(EnableCap.Multisample);

            // Standard alpha blending. The fragment shader's alpha is 1 minus transparency, so a
            // transparency of 0.25 shows 75 percent of the brick over what was drawn before it.
            Gl.BlendFunc(BlendingFactorSrc.SrcAlpha, BlendingFactorDest.OneMinusSrcAlpha);
            clearSky();

            // Both programs need the live context. The render layers switch between them each
            // frame.
            program = new OpenGL.ShaderProgram(VertexShader, FragmentShader);
            outliningprogram = new OpenGL.ShaderProgram(outliningVert, outliningFrag);
            UIService.initialize();
            // Starting camera and sun before any map loads. loadMap replaces them from the file
            // when it holds camera data.
            CameraPosition = new System.Numerics.Vector3(-30f, 30f, -30f);
            CameraLookAt = new System.Numerics.Vector3(0f, 0f, 0f);
            LightDirection = new System.Numerics.Vector3(-2f, 4f, 2f);
            CameraUp = new System.Numerics.Vector3(0f, 1f, 0f);

            // Initial pitch and yaw in radians. loadMap recomputes both from the loaded camera
            // vectors.
            rotXZ = -0.5235988f;
            rotY = 0.5235988f;



            // Uniforms are set on the program in use, so it is made current before these defaults
            // are written.
            program.Use();

            program["sun_intensity"].SetValue(1f);
            program["ambience_color"].SetValue(AmbienceColor);
            program["base_multiplier"].SetValue(1f);
            program["enable_lighting"].SetValue(lighting);
            program["cameraPos"].SetValue(CameraPosition);
            program["specularLighting"].SetValue(true);

            // Create our texture. This will get referenced by the texSampler
            studTexture = new OpenGL.Texture(exePath + "StudRemake.png");
            // Texture parameters act on the bound texture, so it is bound first. Repeat wrapping
            // lets UVs above 1 tile the image, which createOBJ relies on by scaling cube UVs by
            // brick size. Mipmaps with a negative level-of-detail bias keep distant studs sharper.
            Gl.BindTexture(studTexture);
            Gl.TexParameteri(TextureTarget.Texture2D, TextureParameterName.TextureWrapS, TextureParameter.Repeat);
            Gl.TexParameteri(TextureTarget.Texture2D, TextureParameterName.TextureWrapT, TextureParameter.Repeat);
            Gl.GenerateMipmap(GenerateMipmapTarget.Texture2D);
            Gl.TexParameteri(TextureTarget.Texture2D, TextureParameterName.TextureMinFilter, TextureParameter.LinearMipMapLinear);
            Gl.TexParameteri(TextureTarget.Texture2D, TextureParameterName.TextureMagFilter, TextureParameter.Linear);
            Gl.TexParameterf(TextureTarget.Texture2D, TextureParameterName.TextureLodBias, -0.6f);

            // Plugins start before the first map, so they receive its onMapChanged and
            // onBrickCreated events.
            PluginService.Initialize();
            // A path on the command line opens that map. Otherwise the path that the previous
            // loadMap saved in latest.path is reopened. The template and blank maps are marked
            // unsavable, so saving asks for a new path. Any exception, such as a missing
            // latest.path, falls back to the template.
            if (args.Length > 0)
            {
                loadMap(args[0]);
            }
            else
            {
                try
                {
                    string latestBrk = File.ReadAllText(exePath + "/latest.path");
                    loadMap(latestBrk);
                    if (latestBrk == exePath + "Template.brk" || latestBrk == exePath + "blankMap.brk")
                    {
                        savable = false;
                    }
                }
                catch
                {
                    loadMap(exePath + "Template.brk");
                    savable = false;
                }
            }
            // Timing starts after loading, so the first frame's deltaTime does not include load
            // time.
            watch = System.Diagnostics.Stopwatch.StartNew();

            // A swap interval of 1 matches the default vsync = true, which VSYNC toggles.
            SDL.SDL_GL_SetSwapInterval(1);
            SDL.SDL_GL_SwapWindow(window);

            bool running = true;
            bool Fullscreen = false;

            // Enables drop events for the handler in the loop, maximises the window and brings the
            // console forward.
            SDL.SDL_EventState(SDL.SDL_EventType.SDL_DROPFILE, 1);
            SDL.SDL_MaximizeWindow(window);
            consoleWindowHandle = NativeMethods.GetConsoleWindow();
            NativeMethods.SetForegroundWindow(consoleWindowHandle);

            // Starts the background console reader, sends an update check through the command
            // system, and turns on SDL text events for HandleTextInput.
            initializeCommands();
            ConsoleCommands.runCommand("/checkupdate");
            SDL.SDL_StartTextInput();

            // Each iteration drains all pending SDL events. It then runs queued actions, the title
            // refresh and the pending console command, and finally draws and swaps.
            while (running)
            {
                while (SDL.SDL_PollEvent(out SDL.SDL_Event e) != 0)
                {
                    // quitting is set first, so OnReshape skips the projection update. OnClose
                    // then disposes the GL resources, and the loop ends.
                    if (e.type == SDL.SDL_EventType.SDL_QUIT)
                    {
                        quitting = true;
                        Console.WriteLine("/quit");
                        int newWidth = e.window.data1;
                        int newHeight = e.window.data2;
                        OnReshape(newWidth, newHeight);
                        OnClose();
                        running = false;

                    }
                    else if (e.type == SDL.SDL_EventType.SDL_MOUSEMOTION)
                    {
                        var motionEvent = e.motion;
                        mousemove(motionEvent.x, motionEvent.y);
                    }
                    else if (e.type == SDL.SDL_EventType.SDL_KEYDOWN)
                    {
                        var keyEvent = e.key;
                        // F11 flips a local flag and passes 1 or 0 to SDL; the static fullscreen
                        // field is not touched here.
                        if (SDL.SDL_GetKeyName(keyEvent.keysym.sym) == "F11")
                        {
                            Fullscreen = !Fullscreen;
                            SDL.SDL_SetWindowFullscreen(window, (uint)(Fullscreen ? 1 : 0));
                        }
                        if (SDL.SDL_GetKeyName(keyEvent.keysym.sym) == "Tab")
                        {
                            // Un-minimizes the console before it is brought to the front.
                            NativeMethods.ShowWindow(consoleWindowHandle, NativeMethods.ShowWindowCommands.Restore);
                            NativeMethods.SetForegroundWindow(consoleWindowHandle);
                        }
                        // Each key press goes to KeyboardService, the console key bindings and
                        // OnKeyDown, in that order, after the F11 and Tab handling above.
                        string keyName = SDL.SDL_GetKeyName(keyEvent.keysym.sym);
                        KeyboardService.setKeyDown(keyName);
                        ConsoleCommands.runKey(keyName);
                        OnKeyDown(keyName);

                    }
                    else if (e.type == SDL.SDL_EventType.SDL_KEYUP)
                    {
                        string keyName = SDL.SDL_GetKeyName(e.key.keysym.sym);
                        KeyboardService.setKeyUp(keyName);
                        OnKeyUp(keyName);
                    }
                    else if (e.type == SDL.SDL_EventType.SDL_MOUSEBUTTONDOWN)
                    {
                        var buttonEvent = e.button;
                        Mouse(buttonEvent.button, "Down", buttonEvent.x, buttonEvent.y);
                    }
                    else if (e.type == SDL.SDL_EventType.SDL_TEXTINPUT)
                    {
                        // Text reaches plugins only while the editor is unfocused. It is handled
                        // on a worker thread, so the plugin call runs outside the event loop.
                        if (!focused)
                        {
                            Task.Run(() =>
                            {
                                HandleTextInput(e.text);
                            });
                        }
                    }
                    else if (e.type == SDL.SDL_EventType.SDL_MOUSEBUTTONUP)
                    {
                        var buttonEvent = e.button;
                        Mouse(buttonEvent.button, "Up", buttonEvent.x, buttonEvent.y);
                    }
                    else if (e.type == SDL.SDL_EventType.SDL_MOUSEWHEEL)
                    {
                        // Only the vertical wheel steps are used.
                        OnScroll(e.wheel.y);
                    }
                    else if (e.type == SDL.SDL_EventType.SDL_WINDOWEVENT)
                    {
                        // Both resize notifications pass the new size to OnReshape, so the
                        // projection follows either one.
                        if (e.window.windowEvent == SDL.SDL_WindowEventID.SDL_WINDOWEVENT_RESIZED)
                        {
                            int newWidth = e.window.data1;
                            int newHeight = e.window.data2;
                            OnReshape(newWidth, newHeight);
                        }
                        if (e.window.windowEvent == SDL.SDL_WindowEventID.SDL_WINDOWEVENT_SIZE_CHANGED)
                        {
                            int newWidth = e.window.data1;
                            int newHeight = e.window.data2;
                            OnReshape(newWidth, newHeight);
                        }
                    }
                    else if (e.type == SDL.SDL_EventType.SDL_DROPFILE)
                    {
                        // Reads the path and frees the string that SDL allocated for the event.
                        string filePath = SDL.UTF8_ToManaged(e.drop.file, true);
                        if (filePath != null)
                        {
                            // Every dropped file is read whole and passed to plugins, whatever its
                            // type; a folder or a file that cannot be read is passed over. Only
                            // .brk files also offer to open as a map.
                            try
                            {
                                PluginService.runEvent("onFileDropped", Path.GetFileName(filePath), File.ReadAllText(filePath));
                            }
                            catch { continue; }
                            // The check ignores case, so ".BRK" also qualifies. The question is
                            // raised from a worker thread, and loadMap runs only when the answer
                            // is yes.
                            if (Path.GetExtension(filePath).Equals(".brk", StringComparison.OrdinalIgnoreCase))
                            {
                                Task.Run(async () =>
                                {
                                    PluginService.fireEvent("Questionaire", new object[] { "Dropped a .brk", "Do you want to open this map?", "Yes", "No", (Action<bool>)((success) =>
                                    {
                                        if (success)
                                        {
                                            loadMap(filePath);
                                        }
                                    })});
                                });
                            }

                        }
                    }
                }
                // Leaves before rendering once quit has been handled, because OnClose has already
                // disposed the buffers and the texture.
                if (!running) break;

                // While the window is minimised the frame is not drawn, but the buffer is still
                // swapped.
                bool isMinimized = (SDL.SDL_GetWindowFlags(window) & (uint)SDL.SDL_WindowFlags.SDL_WINDOW_MINIMIZED) != 0;

                ProcessMainThreadTasks();
                // The title shows the map name, an asterisk when changed is set, and the last
                // written command. setfps is cleared so the title is rebuilt only once per
                // request.
                if (setfps)
                {
                    if (changed)
                    {
                        SDL.SDL_SetWindowTitle(window, "Brick Pile | " + mapName + "* | " + commandWritten);
                    }
                    else
                    {
                        SDL.SDL_SetWindowTitle(window, "Brick Pile | " + mapName + " | " + commandWritten);
                    }
                    setfps = false;
                }


                // Runs the command on the main thread, then clears it so it runs only once.
                if (commandAction != "")
                {
                    ConsoleCommands.runCommand(commandAction);
                    commandAction = "";
                }
                if (renderPaused == false && isMinimized == false)
                {
                    OnRenderFrame();
                }
                SDL.SDL_GL_SwapWindow(window);
            }
            // Teardown in reverse order of creation: text input, GL context, window, then SDL.
            // Environment.Exit ends the process, including the console reader still waiting for
            // input.
            SDL.SDL_StopTextInput();
            SDL.SDL_GL_DeleteContext(glContext);
            SDL.SDL_DestroyWindow(window);
            SDL.SDL_Quit();
            Environment.Exit(0);
        }
        /// <summary>
        /// Fetches a model's text by id, then places it where the screen-centre ray hits.
        /// BrickActionOnMouse falls back to the mouse ray, and then to a point in front of the
        /// camera. The object is created five units above that point at unit size, white, opaque
        /// and without collision, and is recorded in history. An empty response skips only the
        /// creation; the buffers are rebuilt either way.
        /// </summary>
        public static void loadHTTPOBJ(string id)
        {
            string output = API.getHttpObjProperties(id);
            BrickActionOnMouse(false, (newPos, a) =>
            {
                if (output != "")
                {
                    Console.ForegroundColor = ConsoleColor.Green;
                    Console.WriteLine("Loaded Model: " + id);
                    Console.ResetColor();

                    int uid = createOBJ(output, id, newPos + new Vector3(0, 5, 0), new Vector3(1, 1, 1), new Vector3(0, 0, 0), 255, 255, 255, 0, false, null, null, null, null, null);
                    HistoryService.writeHistory("History", uid, "create");
                }
            });
            clearVBOs(false);
        }

        public static void loadMapOld(string brk)
        {
            FileService.ReadWorkshopFile(brk);
            mapName = Path.GetFileName(brk);
            mapPath = brk;
            PluginService.runEvent("onMapChanged");

            HistoryService.clearHistoryService();
            Teams.reset();
            Cube.resetList();
            Stopwatch stopwatch = new Stopwatch();
            stopwatch.Start();
            discordPresence.UpdatePresence("Building on " + mapName, "Version 1.0");
            // From here brk holds the file text rather than its path.
            brk = File.ReadAllText(brk);
            // Rendering is paused, and the lists and the Cube list are emptied before any brick is
            // created, so the new map starts with empty vertex lists.
            renderPaused = true;
            clearVBOs(true);
            string[] lines = brk.Split('\n');
            int linecount = 0;
            Color baseplatecolor = Color.FromArgb(255, 127, 255, 127);

            Dictionary<string, int> bricks = new Dictionary<string, int>();
            Dictionary<string, int> uidMap = new Dictionary<string, int>();
            List<List<object>> heldBackBricks = new List<List<object>>();


            foreach (string line in lines)
            {
                // linecount is 1-based because it is raised before the checks, so lines[linecount]
                // below is the line after the current one.
                linecount += 1;
                if (line != "")
                {
                    string[] parts = line.Split(' ');
                    if (linecount == 3)
                    {
                        // Each component is scaled to 0-255 and floored, so 0.5 becomes 127.
                        AmbienceColor = new Vector3((float)Math.Floor((float.Parse(parts[0], CultureInfo.InvariantCulture) * 255)), (float)Math.Floor((float.Parse(parts[1], CultureInfo.InvariantCulture) * 255)), (float)Math.Floor((float.Parse(parts[2], CultureInfo.InvariantCulture) * 255)));
                    }
                    else if (linecount == 4)
                    {
                        // TryParse leaves 0 on bad input, and each channel is clamped to 0-255
                        // after scaling.
                        decimal.TryParse(parts[0], System.Globalization.NumberStyles.Any,
                                     CultureInfo.InvariantCulture, out decimal redValue);
                        int r = (int)Math.Floor(Math.Clamp(redValue * 255, 0, 255));
                        decimal.TryParse(parts[1], System.Globalization.NumberStyles.Any,
                                     CultureInfo.InvariantCulture, out decimal greenValue);
                        int g = (int)Math.Floor(Math.Clamp(greenValue * 255, 0, 255));
                        decimal.TryParse(parts[2], System.Globalization.NumberStyles.Any,
                                     CultureInfo.InvariantCulture, out decimal blueValue);
                        int b = (int)Math.Floor(Math.Clamp(blueValue * 255, 0, 255));
                        decimal.TryParse(parts[3], System.Globalization.NumberStyles.Any,
                                     CultureInfo.InvariantCulture, out decimal alphaValue);

                        int alpha = (int)Math.Floor(Math.Clamp(alphaValue * 255, 0, 255));
                        baseplatecolor = Color.FromArgb(alpha, b, g, r);
                    }
                    else if (linecount == 6)
                    {
                        // The baseplate is created before any brick. buildMapString treats the
                        // first entry of Cube's list as the baseplate and writes it into the
                        // header.
                        float.TryParse(parts[0], out var baseplateSize);
                        createOBJ(exePath + "cube.obj", "Baseplate", new System.Numerics.Vector3(0, -0.005f, 0), new System.Numerics.Vector3(baseplateSize, 0.01f, baseplateSize), new System.Numerics.Vector3(0, 0, 0), baseplatecolor.R, baseplatecolor.G, baseplatecolor.B, 1 - (baseplatecolor.A / 255f), null, null, null, null, null, null);
                        bricks.TryAdd("cube", 1);
                    }
                    else if (linecount == 7)
                    {
                        float.TryParse(parts[0], out var sunIntensity);
                        SunIntensity = sunIntensity;
                    }
                    else if (linecount == 5)
                    {
                        skyColor = System.Drawing.Color.FromArgb(0, (int)Math.Floor(float.Parse(parts[0], CultureInfo.InvariantCulture) * 255), (int)Math.Floor(float.Parse(parts[1], CultureInfo.InvariantCulture) * 255), (int)Math.Floor(float.Parse(parts[2], CultureInfo.InvariantCulture) * 255));
                        clearSky();
                    }
                    else if (linecount > 8 && line != "")
                    {
                        try
                        {
                            float transparency = float.Parse(parts[9], CultureInfo.InvariantCulture);
                            float posX = float.Parse(parts[0], CultureInfo.InvariantCulture);
                            float posY = float.Parse(parts[1], CultureInfo.InvariantCulture);
                            float posZ = float.Parse(parts[2], CultureInfo.InvariantCulture);
                            float sizeX = float.Parse(parts[3], CultureInfo.InvariantCulture);
                            float sizeY = float.Parse(parts[4], CultureInfo.InvariantCulture);
                            float sizeZ = float.Parse(parts[5], CultureInfo.InvariantCulture);
                            float RotX = 0;
                            float RotY = 0;
                            float RotZ = 0;
                            float R, G, B;
                            R = float.Parse(parts[6], CultureInfo.InvariantCulture);
                            G = float.Parse(parts[7], CultureInfo.InvariantCulture);
                            B = float.Parse(parts[8], CultureInfo.InvariantCulture);
                            float LR = 0;
                            float LG = 0;
                            float LB = 0;
                            float LRANGE = -1;
                            string shapeType = "cube";
                            string brickName = "Part";
                            string uid = null;
                            string modelid = "";
                            bool CanCollide = true;
                            int index = 0;
                            // Tag lines follow the brick. lines[linecount + index] starts at the
                            // next line, and the loop goes on while lines contain "+". A malformed
                            // tag ends the tag scan, but the values read so far are kept and the
                            // brick is still created.
                            try
                            {
                                while (lines.Length > linecount + index && lines[linecount + index].IndexOf("+", StringComparison.Ordinal) >= 0)
                                {
                                    string[] miscInfo = lines[linecount + index].Split("+")[1].Split(" ");
                                    if (miscInfo[0] == "NAME")
                                    {
                                        brickName = lines[linecount + index].Split("+NAME ")[1];
                                    }
                                    else if (miscInfo[0] == "NOCOLLISION")
                                    {
                                        CanCollide = false;
                                    }
                                    else if (miscInfo[0] == "UID")
                                    {
                                        uid = lines[linecount + index].Split("+UID ")[1].Trim();
                                    }
                                    else if (miscInfo[0] == "MODEL")
                                    {
                                        modelid = miscInfo[1];
                                    }
                                    else if (miscInfo[0] == "ROT")
                                    {
                                        // With three values, the file's third axis is the engine's
                                        // vertical, as with positions. The values are passed to
                                        // createOBJ as (RotX, RotZ, RotY) to match the engine's
                                        // Y-up axes.
                                        if (miscInfo.Length > 2)
                                        {
                                            float.TryParse(miscInfo[1], System.Globalization.NumberStyles.Any,
                                     CultureInfo.InvariantCulture, out float XVal);
                                            float.TryParse(miscInfo[2], System.Globalization.NumberStyles.Any,
                                     CultureInfo.InvariantCulture, out float YVal);
                                            float.TryParse(miscInfo[3], System.Globalization.NumberStyles.Any,
                                     CultureInfo.InvariantCulture, out float ZVal);
                                            RotX = XVal;
                                            RotY = YVal;
                                            RotZ = ZVal;
                                        }
                                        else
                                        {
                                            float.TryParse(miscInfo[1], System.Globalization.NumberStyles.Any,
                                     CultureInfo.InvariantCulture, out float ZVal);
                                            if (Math.IEEERemainder(ZVal, 90) != 0)
                                            {
                                                RotZ = ZVal + 90;
                                            }
                                        }
                                    }
                                    else if (miscInfo[0] == "SHAPE")
                                    {
                                        // Only the leading shape name is kept, so a value that
                                        // starts with "cylinder" is stored as "cylinder".
                                        // Unmatched names leave "cube". The name picks the .obj
                                        // file loaded from exePath.
                                        if (miscInfo[1].StartsWith("cylinder"))
                                        {
                                            shapeType = miscInfo[1].Substring(0, 8);
                                        }
                                        else if (miscInfo[1].StartsWith("wedge"))
                                        {
                                            shapeType = miscInfo[1].Substring(0, 5);
                                        }
                                        else if (miscInfo[1].StartsWith("slope"))
                                        {
                                            shapeType = miscInfo[1].Substring(0, 5);
                                        }
                                        else if (miscInfo[1].StartsWith("flag"))
                                        {
                                            shapeType = miscInfo[1].Substring(0, 4);
                                        }
                                        else if (miscInfo[1].StartsWith("spawnpoint"))
                                        {
                                            shapeType = miscInfo[1].Substring(0, 10);
                                        }
                                        else if (miscInfo[1].StartsWith("sphere"))
                                        {
                                            shapeType = miscInfo[1].Substring(0, 6);
                                        }
                                        else if (miscInfo[1].StartsWith("arch"))
                                        {
                                            shapeType = miscInfo[1].Substring(0, 4);
                                        }
                                    }
                                    else if (miscInfo[0] == "LIGHT")
                                    {
                                        LR = float.Parse(miscInfo[1], CultureInfo.InvariantCulture);
                                        LG = float.Parse(miscInfo[2], CultureInfo.InvariantCulture);
                                        LB = float.Parse(miscInfo[3], CultureInfo.InvariantCulture);
                                        LRANGE = float.Parse(miscInfo[4], CultureInfo.InvariantCulture);
                                    }
                                    index++;
                                }
                            }
                            catch
                            {
                            }
                            // A brick read without +UID gets a random one, which no group line in
                            // the file can match.
                            uid = uid ?? RNG.random();
                            if (modelid == "")
                            {
                                // A file alpha of 1 or more is opaque, and the brick is built now.
                                // A lower alpha queues the brick with its arguments in createOBJ's
                                // order. The conversion moves the file's minimum corner to the
                                // centre and swaps Y and Z: "0 0 0 2 4 1" gives centre (1, 0.5, 2)
                                // and size (2, 1, 4).
                                if (transparency >= 1)
                                {
                                    int brickId = createOBJ(exePath + shapeType + ".obj", brickName, new System.Numerics.Vector3(posX + sizeX / 2, posZ + sizeZ / 2, posY + sizeY / 2), new System.Numerics.Vector3(sizeX, sizeZ, sizeY), new System.Numerics.Vector3(RotX, RotZ, RotY), R * 255, G * 255, B * 255, 1 - transparency, CanCollide, LR * 255, LG * 255, LB * 255, LRANGE, uid);
                                    // uidMap ties file UIDs to the ids createOBJ returns, so group
                                    // lines can be resolved to bricks.
                                    uidMap.Add(uid, brickId);
                                }
                                else
                                {
                                    heldBackBricks.Add(new List<object>() { exePath + shapeType + ".obj", brickName, new System.Numerics.Vector3(posX + sizeX / 2, posZ + sizeZ / 2, posY + sizeY / 2), new System.Numerics.Vector3(sizeX, sizeZ, sizeY), new System.Numerics.Vector3(RotX, RotZ, RotY), R * 255, G * 255, B * 255, 1 - transparency, CanCollide, LR * 255, LG * 255, LB * 255, LRANGE, uid });
                                }
                            }
                            else
                            {
                                // Model bricks are counted as "Http Object" and also under their
                                // shape below. Their text is fetched by model id, and an empty
                                // response creates nothing.
                                if (bricks.ContainsKey("Http Object"))
                                {
                                    bricks["Http Object"] += 1;
                                }
                                else
                                {
                                    bricks.TryAdd("Http Object", 1);
                                }
                                string output = API.getHttpObjProperties(modelid);
                                if (output != "")
                                {
                                    if (transparency >= 1)
                                    {
                                        int brickId = createOBJ(output, modelid, new System.Numerics.Vector3(posX + sizeX / 2, posZ + sizeZ / 2, posY + sizeY / 2), new System.Numerics.Vector3(sizeX, sizeZ, sizeY), new System.Numerics.Vector3(RotX, RotZ, RotY), R * 255, G * 255, B * 255, 1 - transparency, CanCollide, LR * 255, LG * 255, LB * 255, LRANGE, uid);
                                        uidMap.Add(uid, brickId);
                                    }
                                    else
                                    {
                                        heldBackBricks.Add(new List<object>() { output, modelid, new System.Numerics.Vector3(posX + sizeX / 2, posZ + sizeZ / 2, posY + sizeY / 2), new System.Numerics.Vector3(sizeX, sizeZ, sizeY), new System.Numerics.Vector3(RotX, RotZ, RotY), R * 255, G * 255, B * 255, 1 - transparency, CanCollide, LR * 255, LG * 255, LB * 255, LRANGE, uid });
                                    }
                                }
                            }

                            if (bricks.ContainsKey(shapeType))
                            {
                                bricks[shapeType] += 1;
                            }
                            else
                            {
                                bricks.TryAdd(shapeType, 1);
                            }
                        }
                        catch
                        {

                        }

                    }
                    // Team and group checks run for every nonempty line, header lines included; a
                    // parse error skips only that line.
                    try
                    {
                        if (line.IndexOf(">TEAM", StringComparison.Ordinal) >= 0)
                        {
                            // The team colour comes from the following line, which must hold
                            // "+COLOR r g b" with values from 0 to 1; each is scaled to a byte.
                            var tName = line.Split(">TEAM ")[1];
                            string color = lines[linecount].Split("+COLOR ")[1];
                            float tR = float.Parse(color.Split(" ")[0], CultureInfo.InvariantCulture);
                            float tG = float.Parse(color.Split(" ")[1], CultureInfo.InvariantCulture);
                            float tB = float.Parse(color.Split(" ")[2], CultureInfo.InvariantCulture);
                            Teams.teamTemplate newTeam = Teams.instanceTeam().Item2;
                            newTeam.Name = tName;
                            newTeam.R = (byte)Math.Floor(tR * 255);
                            newTeam.G = (byte)Math.Floor(tG * 255);
                            newTeam.B = (byte)Math.Floor(tB * 255);
                            Teams.addTeam(newTeam);
                            if (bricks.ContainsKey("Teams"))
                            {
                                bricks["Teams"] += 1;
                            }
                            else
                            {
                                bricks.TryAdd("Teams", 1);
                            }
                        }
                        else if (line.IndexOf(">GROUP", StringComparison.Ordinal) >= 0)
                        {

                            // Held-back translucent bricks are created before a group line is
                            // resolved. Otherwise their UIDs would be missing from uidMap, and
                            // they would drop out of the group.
                            foreach (List<object> l in heldBackBricks)
                            {
                                int brickId = createOBJ((string)l[0], (string)l[1], (Vector3)l[2], (Vector3)l[3],
                                    (Vector3)l[4], (float)l[5], (float)l[6], (float)l[7], (float)l[8], (bool)l[9], (float)l[10], (float)l[11],
                                    (float)l[12], (float)l[13], (string)l[14]);
                                uidMap.Add((string)l[14], brickId);
                            }
                            heldBackBricks.Clear();
                            List<int> groupObjects = new List<int>();
                            // After ">GROUP " the tokens are the group id, three rotation values,
                            // then the member UIDs. Every token is looked up in uidMap, so tokens
                            // that are not known UIDs, including the id and the rotation, are
                            // ignored.
                            String[] groupSplit = line.Split(">GROUP ")[1].Split(" ");
                            float rX = float.Parse(groupSplit[1], CultureInfo.InvariantCulture);
                            float rY = float.Parse(groupSplit[2], CultureInfo.InvariantCulture);
                            float rZ = float.Parse(groupSplit[3], CultureInfo.InvariantCulture);


                            foreach (string a in groupSplit)
                            {
                                if (uidMap.ContainsKey(a.Trim()))
                                {
                                    groupObjects.Add(uidMap[a.Trim()]);
                                }
                            }
                            GroupService.groupSpecific(groupObjects, new Vector3(rX, rY, rZ));
                        }
                    }
                    catch { };

                }
            }
            // Translucent bricks still queued after the last group line are created here, after
            // all the others.
            foreach (List<object> l in heldBackBricks)
            {
                int brickId = createOBJ((string)l[0], (string)l[1], (Vector3)l[2], (Vector3)l[3],
                    (Vector3)l[4], (float)l[5], (float)l[6], (float)l[7], (float)l[8], (bool)l[9], (float)l[10], (float)l[11],
                    (float)l[12], (float)l[13], (string)l[14]);
                uidMap.Add((string)l[14], brickId);
            }
            // All vertex data is uploaded once, after loading.
            clearVBOs(false);
            string brickInfo = "";
            foreach (var brick in bricks)
            {
                // Builds "count name," pairs, and the Substring below drops the final comma,
                // giving for example "1 cube,3 cylinder". Elapsed milliseconds are divided by 1000
                // in integer arithmetic, so 1999 ms prints as 1s.
                brickInfo = brickInfo + brick.Value + " " + brick.Key + ",";
            }
            stopwatch.Stop();
            Console.ForegroundColor = ConsoleColor.Green;
            Console.WriteLine("Rewritten Map (" + brickInfo.Substring(0, brickInfo.Length - 1) + ") in " + (stopwatch.ElapsedMilliseconds / 1000).ToString() + "s ");
            Console.ResetColor();
            changed = false;
            setfps = true;
            renderPaused = false;
            LightingService.updateLights();
        }

        /// <summary>
        /// Loads a map through BrkParser.BRK. It resets history, teams and bricks, creates the
        /// baseplate and each brick, then the teams and groups, restores the camera and sun,
        /// uploads the buffers once and rebuilds the matrices. Rendering is paused meanwhile. The
        /// path goes to latest.path first, so the next start reopens it even if loading fails
        /// later.
        /// </summary>
        public static void loadMap(string brk)
        {
            File.WriteAllText(exePath + "/latest.path", brk);
            mapName = Path.GetFileName(brk);
            mapPath = brk;
            PluginService.runEvent("onMapChanged");
            HistoryService.clearHistoryService();
            Teams.reset();
            Cube.resetList();
            Stopwatch stopwatch = new Stopwatch();
            stopwatch.Start();
            discordPresence.UpdatePresence("Building on " + mapName, "Version 0");
            renderPaused = true;
            clearVBOs(true);
            BrkParser.BRK brkf = new BrkParser.BRK(brk);

            Dictionary<string, int> bricks = new Dictionary<string, int>();

            Dictionary<string, int> uidMap = new Dictionary<string, int>(); //raw uids to instanced uids

            AmbienceColor = new System.Numerics.Vector3(brkf.AmbienceColor.R, brkf.AmbienceColor.G, brkf.AmbienceColor.B);
            skyColor = brkf.SkyColor;
            SunIntensity = brkf.SunIntensity;
            clearSky();
            // Shapes outside this list load as cubes, so the .obj path built below always names
            // one of these thirteen shapes.
            List<string> shapes = new List<string>() { "cone", "round", "corner", "dome", "round_slope", "cube", "cylinder", "wedge", "slope", "flag", "spawnpoint", "sphere", "arch" };
            foreach (BrkParser.BRICK b in brkf.bricks)
            {
                if (!shapes.Contains(b.shape))
                {
                    b.shape = "cube";
                }
            }
            // Created before the bricks, because buildMapString treats the first Cube entry as the
            // baseplate. Transparency is 1 minus alpha/255, so an alpha of 255 is opaque.
            createOBJ(exePath + "cube.obj", "Baseplate", new System.Numerics.Vector3(0f, -0.005f, 0f), new System.Numerics.Vector3(brkf.BaseplateSize, 0.01f, brkf.BaseplateSize), new System.Numerics.Vector3(0f, 0f, 0f), brkf.BaseplateColor.R, brkf.BaseplateColor.G, brkf.BaseplateColor.B, 1 - (brkf.BaseplateColor.A / 255f), null, null, null, null, null, null);
            // A baseplate of 100 gives 1, and one of 250 gives 2.5. The shader divides the base
            // ambient by this value, using no less than 0.5.
            baseMultiplier = brkf.BaseplateSize / 100f;
            foreach (BrkParser.BRICK b in brkf.bricks)
            {
                // The UID is filled in before createOBJ, so Cube and uidMap hold the same UID.
                b.uid = b.uid ?? RNG.random();
                if (b.modelid == "")
                {
                    // lightColor holds the range at index 0, then red, green and blue. An alpha of
                    // 255 gives transparency 0, and an alpha of 0 gives 1.
                    int uid = createOBJ(exePath + b.shape.ToLower() + ".obj", b.name, b.position, b.size, b.rotation, b.color.R, b.color.G, b.color.B, (255 - b.color.A) / 255.0f, b.collision, b.lightColor[1], b.lightColor[2], b.lightColor[3], b.lightColor[0], b.uid, b.locked);
                    // TryAdd keeps the first brick when two bricks share a UID, so group members
                    // resolve to that one.
                    uidMap.TryAdd(b.uid, uid);
                }
                else
                {
                    // Model bricks fetch their text by id. An empty response leaves the brick out
                    // of the scene, though it is still counted in the summary.
                    string output = API.getHttpObjProperties(b.modelid);
                    if (output != "")
                    {
                        int uid = createOBJ(output, b.modelid, b.position, b.size, b.rotation, b.color.R, b.color.G, b.color.B, (255 - b.color.A) / 255.0f, b.collision, b.lightColor[1], b.lightColor[2], b.lightColor[3], b.lightColor[0], b.uid, b.locked);
                        uidMap.TryAdd(b.uid, uid);
                    }
                }
            }
            foreach (BrkParser.BRK.TEAM team in brkf.teams)
            {
                Teams.teamTemplate newTeam = Teams.instanceTeam().Item2;
                newTeam.Name = team.name;
                newTeam.R = team.color.R;
                newTeam.G = team.color.G;
                newTeam.B = team.color.B;
                Teams.addTeam(newTeam);
                if (bricks.ContainsKey("Teams"))
                {
                    bricks["Teams"] += 1;
                }
                else
                {
                    bricks.TryAdd("Teams", 1);
                }
            }
            foreach (BrkParser.BRK.GROUP group in brkf.groups)
            {
                List<int> groupObjects = new List<int>();
                // group.uids holds the whole line. The part after ">GROUP " is split on spaces,
                // and tokens missing from uidMap are skipped, such as the leading group id and
                // rotation numbers that buildMapString writes there.
                foreach (string a in group.uids.TrimEnd().Split(">GROUP ")[1].Split(" "))
                {
                    if (uidMap.ContainsKey(a.Trim()))
                    {
                        groupObjects.Add(uidMap[a.Trim()]);
                    }
                }
                GroupService.groupSpecific(groupObjects, group.rotation);
            }

            // With a saved look-at point, the camera is restored as saved. Otherwise position and
            // sun are taken if present, and the look-at is placed from the current angles. Any
            // exception here is swallowed, leaving whatever was assigned before it.
            try
            {
                if (brkf.CameraLookAt != null)
                {
                    CameraPosition = brkf.CameraPosition;
                    CameraLookAt = (Vector3)brkf.CameraLookAt;
                    LightDirection = brkf.SunDirection;
                }
                else
                {
                    try
                    {
                        CameraPosition = brkf.CameraPosition;
                        LightDirection = brkf.SunDirection;
                    }
                    catch { }
                    CameraLookAt.X = CameraPosition.X + (float)Math.Sin(rotY) + (float)(Math.Sin(rotXZ) * Math.Sin(rotY));
                    CameraLookAt.Y = CameraPosition.Y + (float)Math.Sin(rotXZ);
                    CameraLookAt.Z = CameraPosition.Z + (float)Math.Cos(rotY) + (float)(Math.Sin(rotXZ) * Math.Cos(rotY));
                }
            }
            catch
            { }
            string brickInfo = "";
            // Summary counts use the shape name, or "Http Object" for model bricks. The shape is
            // overwritten only on the parsed bricks, which are not used after this.
            foreach (var brick in brkf.bricks)
            {
                if (brick.modelid != "")
                {
                    brick.shape = "Http Object";
                }
                if (bricks.ContainsKey(brick.shape))
                {
                    bricks[brick.shape] += 1;
                }
                else
                {
                    bricks.TryAdd(brick.shape, 1);
                }
            }
            foreach (var brick in bricks)
            {
                brickInfo = brickInfo + brick.Value + " " + brick.Key + ",";
            }
            clearVBOs(false);
            stopwatch.Stop();
            Console.ForegroundColor = ConsoleColor.Green;
            try
            {
                // With no bricks and no teams, brickInfo is empty, Substring gets a length of -1
                // and throws, and the catch skips the summary line.
                Console.WriteLine("Rewritten Map (" + brickInfo.Substring(0, brickInfo.Length - 1) + ") in " + (stopwatch.ElapsedMilliseconds / 1000).ToString() + "s ");
            }
            catch { };
            Console.ResetColor();
            changed = false;
            setfps = true;
            renderPaused = false;
            // Lights are rebuilt after every brick exists, since each brick carries its own light
            // colour and range.
            LightingService.updateLights();
            // Recovers pitch and yaw from the look-at offset. Asin of the vertical offset gives
            // the pitch only when the offset has about unit length, as cameraRender keeps it.
            // Atan2 of the horizontal parts gives the yaw, so an offset of (1, 0, 0) yields rotY =
            // π/2.
            rotXZ = (float)Math.Asin(CameraLookAt.Y - CameraPosition.Y);
            rotY = (float)Math.Atan2((CameraLookAt.X - CameraPosition.X), (CameraLookAt.Z - CameraPosition.Z));

            // Set light direction
            program["light_direction"].SetValue(LightDirection);

            // Projection and view are rebuilt here, so the first frame after loading uses the new
            // camera.
            ProjMatrix = Matrix4.CreatePerspectiveFieldOfView(FOV, (float)width / height, 0.1f, 10000f);
            ViewMatrix = Matrix4.LookAt(CameraPosition, CameraLookAt, CameraUp);
            program["projection_matrix"].SetValue(ProjMatrix);
            program["view_matrix"].SetValue(ViewMatrix);
        }

        /// <summary>
        /// Adds one brick. It loads or reuses the model's triangles and registers a Cube entry with
        /// all its properties. It then appends transformed vertices, colours, transparencies,
        /// elements, normals and UVs to the shared lists and returns the new id. Nothing is
        /// uploaded, so clearVBOs must run before the brick is drawn. obj is either a file path or,
        /// when it starts with "#", the model text itself, named by brickName.
        /// </summary>
        public static int createOBJ(string obj, string brickName, System.Numerics.Vector3 Position, System.Numerics.Vector3 Size, System.Numerics.Vector3 Orientation, float r, float g, float b, float Transparency, bool? CanCollide = null, float? Lr = null, float? Lg = null, float? Lb = null, float? Lrange = null, string uniqueid = null, bool locked = false)
        {
            string shname = "";
            string modelname = "";
            string fileName = "WebModel";
            bool fixedSize = false;

            // File models take their shape from the file name. Flag and dome shapes, and every
            // text model, are marked FixedSize.
            if (!obj.StartsWith("#"))
            {
                shname = Path.GetFileNameWithoutExtension(obj);
                fileName = obj;
                if (shname == "flag" || shname == "dome")
                {
                    fixedSize = true;
                }
            }
            else
            {
                modelname = brickName;
                fileName = brickName;
                fixedSize = true;
            }
            // fileName is cookOBJ's cache key, so each file or model id is parsed once. modelname
            // is empty for files, which tells cookOBJ to read the file from disk.
            var (quadVerticesX, quadNormalsX) = cookOBJ(obj, fileName, modelname);
            int y = 0;
            // The new brick's vertices start at the current end of the shared lists, and its
            // element indices count from here.
            int vvcount = quadVertices.Count;
            int startcount = quadVerticesX.Count;
            var (id, cube) = Cube.instanceCube();
            cube.Name = brickName;
            cube.Xpos = Position.X;
            cube.Ypos = Position.Y;
            cube.Zpos = Position.Z;
            cube.Xsize = Size.X;
            cube.Ysize = Size.Y;
            cube.Zsize = Size.Z;
            cube.Xrot = Orientation.X;
            cube.Yrot = Orientation.Y;
            cube.Zrot = Orientation.Z;
            cube.R = (byte)r;
            cube.G = (byte)g;
            cube.B = (byte)b;
            // Missing light values become 0, and a missing range becomes -1, which buildMapString
            // treats as no light.
            cube.LR = (byte)Lr.GetValueOrDefault();
            cube.LG = (byte)Lg.GetValueOrDefault();
            cube.LB = (byte)Lb.GetValueOrDefault();
            cube.LRange = Lrange ?? -1;
            cube.Transparency = Transparency;
            cube.Shape = shname;
            cube.Model = modelname;
            cube.RepositoryName = fileName;
            cube.CanCollide = CanCollide ?? true;
            cube.FixedSize = fixedSize;
            cube.GROUPID = -1;
            cube.Locked = locked;
            cube.UID = uniqueid ?? RNG.random();
            Cube.addCube(cube);
            // One VerticesIdentifier entry per model vertex ties each vertex to this brick, and
            // the reverse map records the index of the first one. A model with no vertices gets no
            // reverse entry.
            for (int i = 0; i < startcount; i++)
            {
                VerticesIdentifier.Add(id);

                if (i == 0)
                {
                    VerticesIdentifierReverse[id] = VerticesIdentifier.Count - 1;
                }
            }
            // System.Numerics multiplies row vectors, so the left-most matrix acts first: scale,
            // then rotation about X, Z and Y in degrees, then translation. A model vertex (0.5,
            // 0.5, 0.5) with size (2, 1, 4), no rotation and position (1, 0.5, 2) ends at (2, 1,
            // 4).
            var scaling = System.Numerics.Matrix4x4.CreateScale(Size);
            var roll = System.Numerics.Matrix4x4.CreateRotationX(Orientation.X * (float)Math.PI / 180);
            var pitch = System.Numerics.Matrix4x4.CreateRotationZ(Orientation.Z * (float)Math.PI / 180);
            var yaw = System.Numerics.Matrix4x4.CreateRotationY(Orientation.Y * (float)Math.PI / 180);
            var pos = System.Numerics.Matrix4x4.CreateTranslation(Position);
            var matrix = scaling * roll * pitch * yaw * pos;
            foreach (var val in quadVerticesX)
            {

                var translated = System.Numerics.Vector3.Transform(val, matrix);
                quadVertices.Add(translated);
                // Colours arrive as 0-255 and are stored as 0-1 for the shader. r is a float, so
                // 128 gives about 0.502.
                quadColors.Add(new System.Numerics.Vector3(r / 255, g / 255, b / 255));
                quadTransparencies.Add(Transparency);
                // Element indices continue from vvcount, so each brick's indices follow on from
                // the previous brick's.
                quadElements.Add(vvcount + y);
                y += 1;
            }
            y = 0;

            foreach (var val in quadNormalsX)
            {

                // Normals take the inverse transpose of scale and rotation, up to length: the scale
                // by the products of the other two sizes keeps them upright on a stretched slope.
                // The next line normalises them back to unit length for the lighting dot products.
                var translated = System.Numerics.Vector3.TransformNormal(val, System.Numerics.Matrix4x4.CreateScale(Size.Y * Size.Z, Size.X * Size.Z, Size.X * Size.Y) * roll * pitch * yaw);
                translated = System.Numerics.Vector3.Normalize(translated);


                quadNormals.Add(translated);
                // Vertices come in groups of six, two triangles per face, and selected is the face
                // number within each run of six faces. On a cube only face 0 gets stud UVs,
                // stretched by Size.X and Size.Z so the repeating texture tiles once per unit of
                // size. From vertex 6 on, face 1 and later get (0, 0), as every other shape does.
                int selected = (int)Math.Floor(y / 6f) % 6;
                if (shname == "cube")
                {
                    if (selected == 0)
                    {
                        int cs_selected = y % 6;
                        if (cs_selected == 0)
                        {
                            quadUVs.Add(new System.Numerics.Vector2(1 * Size.X, 0f));
                        }
                        else if (cs_selected == 1)
                        {
                            quadUVs.Add(new System.Numerics.Vector2(0f, 0f));
                        }
                        else if (cs_selected == 2)
                        {
                            quadUVs.Add(new System.Numerics.Vector2(1 * Size.X, 1 * Size.Z));
                        }
                        else if (cs_selected == 3)
                        {
                            quadUVs.Add(new System.Numerics.Vector2(0f, 0f));
                        }
                        else if (cs_selected == 4)
                        {
                            quadUVs.Add(new System.Numerics.Vector2(0f, 1 * Size.Z));
                        }
                        else if (cs_selected == 5)
                        {
                            quadUVs.Add(new System.Numerics.Vector2(1 * Size.X, 1 * Size.Z));
                        }

                    }
                    else
                    {
                        quadUVs.Add(new System.Numerics.Vector2(0f, 0f));
                    }
                }
                else
                {
                    quadUVs.Add(new System.Numerics.Vector2(0f, 0f));
                }
                y += 1;
            }
            // A fully transparent brick is also marked through Cube.setTransparency.
            if (Transparency == 1)
            {
                Cube.setTransparency(id, 1);
            }

            // Plugins receive the new brick's full description and its id. The returned id lets
            // callers map file UIDs and history entries to the brick.
            PluginService.runEvent("onBrickCreated", id, new object[] { cube.Name, new System.Numerics.Vector3(cube.Xpos, cube.Ypos, cube.Zpos), new System.Numerics.Vector3(cube.Xsize, cube.Ysize, cube.Zsize), new System.Numerics.Vector3(cube.Xrot, cube.Yrot, cube.Zrot), Color.FromArgb(cube.R, cube.G, cube.B), Color.FromArgb(cube.LR, cube.LG, cube.LB), cube.LRange, cube.Transparency, cube.CanCollide, cube.FixedSize, false, cube.RepositoryName, cube.Invisible, cube.Shape, cube.Model, cube.UID, id });
            return id;
        }

        /// <summary>
        /// Returns a model's triangles as parallel vertex and normal lists, one entry per triangle
        /// corner. They are cached in objRepo under objname, so each model is parsed once. When
        /// objModelId is empty, obj is a file path read from disk; otherwise obj already holds the
        /// text. The returned lists are the cached ones, so callers must only read them.
        /// </summary>
        public static (List<System.Numerics.Vector3>, List<System.Numerics.Vector3>) cookOBJ(string obj, string objname, string objModelId = null)
        {
            objModelId = objModelId ?? "";
            #region WebModel Cooker
            if (objModelId == "")
            {
                obj = File.ReadAllText(obj);
            }
            List<System.Numerics.Vector3> Vertices = new List<System.Numerics.Vector3>();
            List<System.Numerics.Vector3> Normals = new List<System.Numerics.Vector3>();
            List<List<System.Numerics.Vector2>> Quads = new List<List<System.Numerics.Vector2>>();
            List<System.Numerics.Vector3> quadVerticesX = new List<System.Numerics.Vector3>();
            List<System.Numerics.Vector3> quadNormalsX = new List<System.Numerics.Vector3>();
            if (objRepo.Repository.ContainsKey(objname + "_Tris"))
            {
                quadVerticesX = objRepo.Repository[objname + "_Tris"];
                quadNormalsX = objRepo.Repository[objname + "_Norms"];

            }
            else
            {
                // Only "v", "vn" and "f" lines are read. Face corners must be "v/vt/vn" or
                // "v//vn"; the first and third numbers are used as 1-based indices.
                foreach (string line in obj.Split('\n'))
                {
                    string[] lineArr = line.Split(" ");
                    if (lineArr[0] == "v")
                    {
                        float x = float.Parse(lineArr[1], CultureInfo.InvariantCulture);
                        float y = float.Parse(lineArr[2], CultureInfo.InvariantCulture);
                        float z = float.Parse(lineArr[3], CultureInfo.InvariantCulture);
                        Vertices.Add(new System.Numerics.Vector3(x, y, z));
                    }
                    else if (lineArr[0] == "vn")
                    {
                        float x = float.Parse(lineArr[1], CultureInfo.InvariantCulture);
                        float y = float.Parse(lineArr[2], CultureInfo.InvariantCulture);
                        float z = float.Parse(lineArr[3], CultureInfo.InvariantCulture);
                        Normals.Add(new System.Numerics.Vector3(x, y, z));
                    }
                    else if (lineArr[0] == "f")
                    {
                        List<System.Numerics.Vector2> quadFace = new List<System.Numerics.Vector2>();
                        foreach (string quad in lineArr)
                        {

                            if (quad != "f")
                            {
                                string[] q = quad.Split("/");
                                int z = int.Parse(q[0]);
                                int c = int.Parse(q[2]);
                                quadFace.Add(new System.Numerics.Vector2(z, c));
                            }
                        }
                        int y;
                        // Fans each face around its last corner. A quad 0,1,2,3 gives the
                        // triangles (0,1,3) and (1,2,3), and a triangle gives (0,1,2) once.
                        for (y = 0; quadFace.Count - y >= 3; y++)
                        {

                            quadVerticesX.Add(Vertices[((int)quadFace[0 + y].X) - 1]);
                            quadNormalsX.Add(Normals[((int)quadFace[0 + y].Y) - 1]);

                            quadVerticesX.Add(Vertices[((int)quadFace[1 + y].X) - 1]);
                            quadNormalsX.Add(Normals[((int)quadFace[1 + y].Y) - 1]);

                            quadVerticesX.Add(Vertices[((int)quadFace[quadFace.Count - 1].X) - 1]);
                            quadNormalsX.Add(Normals[((int)quadFace[quadFace.Count - 1].Y) - 1]);
                        }
                    }
                }
                #endregion WebModel Cooker
                // Model text is turned half a turn about Y and lowered five units before caching,
                // so cached copies already include this change.
                if (objModelId != "")
                {
                    var rot = System.Numerics.Matrix4x4.CreateRotationY((float)Math.PI * -1);
                    for (int i = 0; i < quadVerticesX.Count; i++)
                    {
                        System.Numerics.Vector3 translated = System.Numerics.Vector3.Transform(quadVerticesX[i], rot);
                        System.Numerics.Vector3 translated2 = System.Numerics.Vector3.Transform(quadNormalsX[i], rot);
                        quadVerticesX[i] = translated - new System.Numerics.Vector3(0, 5, 0);
                        quadNormalsX[i] = translated2;
                    }
                }
                objRepo.Repository[objname + "_Tris"] = quadVerticesX;
                objRepo.Repository[objname + "_Norms"] = quadNormalsX;
            }

            return (quadVerticesX, quadNormalsX);
        }

        /// <summary>
        /// Exports the map as a copy of the NODE-HILL-S folder. It asks for a destination, clones
        /// the folder there and clears its user_scripts. It then saves the map, with groups, to
        /// maps/mainmap.brk inside the copy and makes that the current path. A cancelled dialog
        /// shows an error and changes nothing.
        /// </summary>
        public static void exportNodeHill()
        {
            // This local mapName hides the static field, which is why the static one is written as
            // Program.mapName below.
            string mapName = System.IO.Path.GetFileNameWithoutExtension(mapPath);
            string folder_path = TinyFileDialogs.saveFile("Export Path", mapName, "", "", "", false);

            if (folder_path == null || folder_path == "")
            {
                PluginService.fireEvent("Questionaire", new object[] { "Error!", "Node hill exportation failed", "Okay", "Cancel", (Action<bool>)((success) =>
                {
                })});
                return;
            }
            // The map text is built before the current path changes. buildMapString(false) keeps
            // groups and the camera line.
            string brkString = buildMapString(false);

            string pathClone = exePath + "/NODE-HILL-S";

            string pathTo = folder_path + "/" + mapName;
            PathCloner.ClonePath(pathClone, pathTo);
            savable = true;
            Program.mapName = "mainmap.brk";

            Program.mapPath = pathTo + "/maps/mainmap.brk";
            PathCloner.CleanFiles(pathTo + "/user_scripts", false);
            File.WriteAllText(mapPath, brkString);
            changed = false;

            setfps = true;

            Task.Run(async () =>
            {
                PluginService.fireEvent("Questionaire", new object[] { "Success!", "Node hill exportation successful", "Okay", "Cancel", (Action<bool>)((success) =>
                {
                })});
            });
        }

        /// <summary>
        /// Saves the map. When the map is unsavable or a new file is wanted, the text goes through
        /// the save dialog, and a returned path becomes the current map. Otherwise the text
        /// overwrites mapPath directly. DontSaveGroups drops UIDs, groups and the camera line. A
        /// cancelled dialog leaves changed and the title as they were.
        /// </summary>
        public static void exportMap(bool ExportAsNewFile, bool DontSaveGroups = false)
        {
            string brkString = buildMapString(DontSaveGroups);
            if (savable == false || ExportAsNewFile == true)
            {
                string savedPath = TinyFileDialogs.saveFile("Save BRK File", mapName, brkString, "BRK files", "brk", true);

                if (savedPath != "")
                {
                    savable = true;
                    mapPath = savedPath;
                    mapName = Path.GetFileName(mapPath);
                    changed = false;
                    setfps = true;
                }


            }
            else
            {
                File.WriteAllText(mapPath, brkString);
                changed = false;
                setfps = true;
            }

        }

        /// <summary>
        /// Rounds val to the given number of decimals through decimal, whose Math.Round rounds
        /// halves to even. 1.23456 with 3 digits gives 1.235, and 0.125 with 2 digits gives 0.12,
        /// not 0.13.
        /// </summary>
        private static float compressDigit(float val, int digits)
        {
            return (float)Math.Round((decimal)(val * Math.Pow(10, digits))) / (float)Math.Pow(10, digits);
        }

        /// <summary>
        /// Writes the map in the text layout that loadMapOld reads line by line. A header and a
        /// blank line come first, then ambience, baseplate colour, sky colour, baseplate size and
        /// sun intensity, each on its own line. One block follows per live brick, then the teams,
        /// groups and camera. noGroups leaves out the +UID tags, group lines and camera line.
        /// </summary>
        internal static string buildMapString(bool noGroups)
        {
            StringBuilder brkString = new StringBuilder();
            brkString.Append("B R I C K  W O R K S H O P  V0.2.0.0\n\n")
                .Append((AmbienceColor.Z / 255).ToString(System.Globalization.CultureInfo.InvariantCulture))
                .Append(" ")
                .Append((AmbienceColor.Y / 255).ToString(System.Globalization.CultureInfo.InvariantCulture))
                .Append(" ")
                .Append((AmbienceColor.X / 255).ToString(System.Globalization.CultureInfo.InvariantCulture));

            List<Cube.cubeTemplate> cubeInstances = Cube.getList();
            // The first Cube entry is treated as the baseplate. It is written into the header and
            // skipped by the brick loop.
            Cube.cubeTemplate baseplate = cubeInstances[0];

            // The baseplate colour is written as blue, green, red, then alpha, the order
            // loadMapOld reads back through FromArgb(alpha, b, g, r). Its size is the mean of X
            // and Z.
            brkString.Append("\n")
                .Append((baseplate.B / 255f).ToString(System.Globalization.CultureInfo.InvariantCulture))
                .Append(" ")
                .Append((baseplate.G / 255f).ToString(System.Globalization.CultureInfo.InvariantCulture))
                .Append(" ")
                .Append((baseplate.R / 255f).ToString(System.Globalization.CultureInfo.InvariantCulture))
                .Append(" ")
                .Append((1 - baseplate.Transparency).ToString(System.Globalization.CultureInfo.InvariantCulture))
                .Append("\n")
                .Append((skyColor.R / 255f).ToString(System.Globalization.CultureInfo.InvariantCulture))
                .Append(" ")
                .Append((skyColor.G / 255f).ToString(System.Globalization.CultureInfo.InvariantCulture))
                .Append(" ")
                .Append((skyColor.B / 255f).ToString(System.Globalization.CultureInfo.InvariantCulture))
                .Append("\n")
                .Append(((baseplate.Xsize + baseplate.Zsize) / 2).ToString(System.Globalization.CultureInfo.InvariantCulture))
                .Append("\n")
                .Append(SunIntensity)
                .Append("\n");

            // Starts at 1 to skip the baseplate and skips deleted bricks. A failure on one brick
            // leaves it out without stopping the save.
            for (int i = 1; i < cubeInstances.Count; i++)
            {
                try
                {
                    var currentCube = cubeInstances[i];

                    if (!currentCube.Deleted)
                    {
                        // Positions go back to the file's minimum corner with Y and Z swapped, the
                        // inverse of the loaders. Centre (1, 0.5, 2) with size (2, 1, 4) is
                        // written as "0 0 0 2 4 1". Positions and sizes keep three decimals, and
                        // colours two.
                        brkString.Append("\n")
                            .Append(compressDigit((currentCube.Xpos - currentCube.Xsize / 2), 3).ToString(System.Globalization.CultureInfo.InvariantCulture))
                            .Append(" ")
                            .Append(compressDigit((currentCube.Zpos - currentCube.Zsize / 2), 3).ToString(System.Globalization.CultureInfo.InvariantCulture))
                            .Append(" ")
                            .Append(compressDigit((currentCube.Ypos - currentCube.Ysize / 2), 3).ToString(System.Globalization.CultureInfo.InvariantCulture))
                            .Append(" ")
                            .Append(compressDigit(currentCube.Xsize, 3).ToString(System.Globalization.CultureInfo.InvariantCulture))
                            .Append(" ")
                            .Append(compressDigit(currentCube.Zsize, 3).ToString(System.Globalization.CultureInfo.InvariantCulture))
                            .Append(" ")
                            .Append(compressDigit(currentCube.Ysize, 3).ToString(System.Globalization.CultureInfo.InvariantCulture))
                            .Append(" ")
                            .Append(compressDigit(currentCube.R / 255f, 2).ToString(System.Globalization.CultureInfo.InvariantCulture))
                            .Append(" ")
                            .Append(compressDigit(currentCube.G / 255f, 2).ToString(System.Globalization.CultureInfo.InvariantCulture))
                            .Append(" ")
                            .Append(compressDigit(currentCube.B / 255f, 2).ToString(System.Globalization.CultureInfo.InvariantCulture))
                            .Append(" ")
                            .Append(compressDigit(1 - currentCube.Transparency, 2).ToString(System.Globalization.CultureInfo.InvariantCulture))
                            .Append("\n\t+NAME " + currentCube.Name);

                        if (!noGroups)
                        {
                            brkString.Append("\n\t+UID " + currentCube.UID);
                        }

                        // Only non-zero rotations are written, in X, Z, Y order to undo the
                        // loaders' swap.
                        if (currentCube.Xrot != 0 || currentCube.Zrot != 0 || currentCube.Yrot != 0)
                        {
                            brkString.Append("\n\t+ROT ")
                                .Append(currentCube.Xrot.ToString(System.Globalization.CultureInfo.InvariantCulture))
                                .Append(" ")
                                .Append(currentCube.Zrot.ToString(System.Globalization.CultureInfo.InvariantCulture))
                                .Append(" ")
                                .Append(currentCube.Yrot.ToString(System.Globalization.CultureInfo.InvariantCulture));
                        }

                        if (!currentCube.CanCollide)
                        {
                            brkString.Append("\n\t+NOCOLLISION");
                        }

                        if (currentCube.Locked)
                        {
                            brkString.Append("\n\t+LOCKED");
                        }

                        if (currentCube.Shape != "" && currentCube.Shape != "cube")
                        {
                            brkString.Append("\n\t+SHAPE " + currentCube.Shape);
                        }
                        if (currentCube.Model != "")
                        {
                            brkString.Append("\n\t+MODEL " + currentCube.Model);
                        }

                        // An LRange of -1 means no light, so the tag is left out.
                        if (currentCube.LRange != -1)
                        {
                            brkString.Append("\n\t+LIGHT ")
                                .Append(compressDigit(currentCube.LR / 255f, 2).ToString(System.Globalization.CultureInfo.InvariantCulture))
                                .Append(" ")
                                .Append(compressDigit(currentCube.LG / 255f, 2).ToString(System.Globalization.CultureInfo.InvariantCulture))
                                .Append(" ")
                                .Append(compressDigit(currentCube.LB / 255f, 2).ToString(System.Globalization.CultureInfo.InvariantCulture))
                                .Append(" ")
                                .Append(currentCube.LRange.ToString(System.Globalization.CultureInfo.InvariantCulture));
                        }
                    }
                }
                catch { }
            }

            brkString.Append("\n");

            // Writes one team line per team, with its colour as 0-1 values on the following +COLOR
            // line, where loadMapOld looks for it.
            foreach (teamTemplate team in TeamObjects)
            {
                brkString.Append("\n>TEAM ")
                    .Append(team.Name)
                    .Append("\n\t+COLOR " + (team.R / 255f).ToString(System.Globalization.CultureInfo.InvariantCulture) + " " + (team.G / 255f).ToString(System.Globalization.CultureInfo.InvariantCulture) + " " + (team.B / 255f).ToString(System.Globalization.CultureInfo.InvariantCulture));
            }
            int groupIndex = 0; int savedGroupId = 0;
            if (!noGroups)
            {
                foreach (var a in GroupService.ObjectGroups)
                {
                    if (a.Count > 0)
                    {

                        // groupIndex indexes every group slot, including empty ones, so it matches
                        // GroupRotations. savedGroupId numbers only the groups actually written,
                        // keeping the saved ids contiguous.
                        Vector3 GroupRotation = GroupService.GroupRotations[groupIndex];

                        brkString.Append("\n>GROUP ").Append(savedGroupId).Append(" ")
                            .Append(GroupRotation.X.ToString(System.Globalization.CultureInfo.InvariantCulture)).Append(" ")
                            .Append(GroupRotation.Y.ToString(System.Globalization.CultureInfo.InvariantCulture)).Append(" ")
                            .Append(GroupRotation.Z.ToString(System.Globalization.CultureInfo.InvariantCulture));
                        foreach (var b in a)
                        {
                            // Group members are stored as brick indexes and written as their UIDs.
                            // The loaders map UIDs back to new indexes through uidMap.
                            brkString.Append(" ").Append(cubeInstances[b].UID);
                        }
                        savedGroupId++;
                    }
                    groupIndex++;
                }

                // The camera line holds position, look-at point and sun direction, nine numbers in
                // all. loadMap restores them from it.
                brkString.Append("\n>CAM BRICK PILE " + CameraPosition.X.ToString(System.Globalization.CultureInfo.InvariantCulture) + " " + CameraPosition.Y.ToString(System.Globalization.CultureInfo.InvariantCulture) + " " + CameraPosition.Z.ToString(System.Globalization.CultureInfo.InvariantCulture) + " " + CameraLookAt.X.ToString(System.Globalization.CultureInfo.InvariantCulture) + " " + CameraLookAt.Y.ToString(System.Globalization.CultureInfo.InvariantCulture) + " " + CameraLookAt.Z.ToString(System.Globalization.CultureInfo.InvariantCulture) + " " + LightDirection.X.ToString(System.Globalization.CultureInfo.InvariantCulture) + " " + LightDirection.Y.ToString(System.Globalization.CultureInfo.InvariantCulture) + " " + LightDirection.Z.ToString(System.Globalization.CultureInfo.InvariantCulture));
            }
            return brkString.ToString();
        }

        /// <summary>
        /// Sets skyColor as the GL clear colour in 0-1 units; it takes effect at the next Clear in
        /// OnRenderFrame.
        /// </summary>
        public static void clearSky()
        {
            Gl.ClearColor(skyColor.R/255f, skyColor.G / 255f, skyColor.B / 255f, skyColor.A / 255f);
        }

        /// <summary>
        /// Rebuilds all six brick buffers from the CPU lists. With reset, the lists,
        /// VerticesIdentifier and the Cube list are first emptied and their memory trimmed, and a
        /// collection is forced after the old buffers are disposed. Any change that adds or removes
        /// vertices needs this call before the next frame draws.
        /// </summary>
        public static void clearVBOs(bool reset = false)
        {
            if (reset)
            {
                quadVertices.Clear();
                quadNormals.Clear();
                quadUVs.Clear();
                quadElements.Clear();
                quadColors.Clear();
                quadTransparencies.Clear();
                VerticesIdentifier.Clear();
                Cube.resetList();

                quadVertices.TrimExcess();
                quadNormals.TrimExcess();
                quadUVs.TrimExcess();
                quadElements.TrimExcess();
                quadColors.TrimExcess();
                quadTransparencies.TrimExcess();
                VerticesIdentifier.TrimExcess();
            }

            // The buffers exist only after the first call, so the first call just creates them.
            if (quadVerticesVBO != null)
            {
                quadVerticesVBO.Dispose();
                quadNormalsVBO.Dispose();
                quadUVsVBO.Dispose();
                quadElementsVBO.Dispose();
                quadColorsVBO.Dispose();
                quadTransparenciesVBO.Dispose();
            }

            if (reset)
            {
                GC.Collect();
            }

            // Counts bricks in blocks of 36 vertices, floored to one decimal. 73 vertices with
            // none deleted gives (73 - 1) / 36 = 2.
            BrickCount = Math.Floor((quadVertices.Count - 1 - Cube.deletedTriangles) / 36 * 10d) / 10d;

            quadVerticesVBO = new VBO<System.Numerics.Vector3>(quadVertices.ToArray());
            quadNormalsVBO = new VBO<System.Numerics.Vector3>(quadNormals.ToArray());
            quadUVsVBO = new VBO<System.Numerics.Vector2>(quadUVs.ToArray());
            quadElementsVBO = new VBO<int>(quadElements.ToArray(), OpenGL.BufferTarget.ElementArrayBuffer);
            quadColorsVBO = new VBO<System.Numerics.Vector3>(quadColors.ToArray());
            quadTransparenciesVBO = new VBO<float>(quadTransparencies.ToArray());
        }

        /// <summary>
        /// Re-uploads only positions, normals and UVs. It fits edits that move vertices without
        /// changing their number; the element, colour and transparency buffers keep their old
        /// contents.
        /// </summary>
        public static void updateVerticesVBO()
        {
            if (quadVerticesVBO != null && updateVbo)
            {
                quadVerticesVBO.Dispose();
                quadNormalsVBO.Dispose();
                quadUVsVBO.Dispose();
                quadVerticesVBO = new VBO<System.Numerics.Vector3>(quadVertices.ToArray());
                quadNormalsVBO = new VBO<System.Numerics.Vector3>(quadNormals.ToArray());
                quadUVsVBO = new VBO<System.Numerics.Vector2>(quadUVs.ToArray());
            }

        }
        /// <summary>
        /// Re-uploads only the transparencies, for edits that change them in place.
        /// </summary>
        public static void updateTransparenciesVBO()
        {

            if (quadTransparencies != null && updateVbo)
            {
                quadTransparenciesVBO.Dispose();
                quadTransparenciesVBO = new VBO<float>(quadTransparencies.ToArray());
            }

        }

        /// <summary>
        /// Re-uploads only the colours, for edits that change them in place.
        /// </summary>
        public static void updateColorsVBO()
        {

            if (quadColors != null && updateVbo)
            {
                quadColorsVBO.Dispose();
                quadColorsVBO = new VBO<System.Numerics.Vector3>(quadColors.ToArray());
            }

        }


        /// <summary>
        /// Rebuilds the six tool-handle buffers from ToolService's lists. renderToolLayer binds
        /// them, so this must have run before a tool is first drawn.
        /// </summary>
        public static void clearToolsVBO()
        {
            if (toolVerticesVBO != null)
            {
                toolVerticesVBO.Dispose();
                toolNormalsVBO.Dispose();
                toolUVsVBO.Dispose();
                toolElementsVBO.Dispose();
                toolColorsVBO.Dispose();
                toolTransparenciesVBO.Dispose();
            }

            toolVerticesVBO = new VBO<System.Numerics.Vector3>(ToolService.toolVertices.ToArray());
            toolNormalsVBO = new VBO<System.Numerics.Vector3>(ToolService.toolNormals.ToArray());
            toolUVsVBO = new VBO<System.Numerics.Vector2>(ToolService.toolUVs.ToArray());
            toolElementsVBO = new VBO<int>(ToolService.toolElements.ToArray(), OpenGL.BufferTarget.ElementArrayBuffer);
            toolColorsVBO = new VBO<System.Numerics.Vector3>(ToolService.toolColors.ToArray());
            toolTransparenciesVBO = new VBO<float>(ToolService.toolTransparencies.ToArray());
        }

        /// <summary>
        /// Rebuilds the selection buffers from Cube's Moving lists. renderMovementLayer and
        /// renderOutlineLayer draw them.
        /// </summary>
        public static void clearFrontLineVBO()
        {
            if (movementVerticesVBO != null)
            {
                movementVerticesVBO.Dispose();
                movementNormalsVBO.Dispose();
                movementUVsVBO.Dispose();
                movementElementsVBO.Dispose();
                movementColorsVBO.Dispose();
                movementTransparenciesVBO.Dispose();
            }
            movementVerticesVBO = new VBO<System.Numerics.Vector3>(Cube.MovingVertices.ToArray());
            movementNormalsVBO = new VBO<System.Numerics.Vector3>(Cube.MovingNormals.ToArray());
            movementUVsVBO = new VBO<System.Numerics.Vector2>(Cube.MovingUVs.ToArray());
            movementElementsVBO = new VBO<int>(Cube.MovingElements.ToArray(), OpenGL.BufferTarget.ElementArrayBuffer);
            movementColorsVBO = new VBO<System.Numerics.Vector3>(Cube.MovingColors.ToArray());
            movementTransparenciesVBO = new VBO<float>(Cube.MovingTransparencies.ToArray());
        }

        /// <summary>
        /// Turns a mouse pixel into a world-space ray direction from the camera. Pixels map to
        /// -1..1 with y flipped: the centre pixel (540, 320) of a 1080 by 640 window gives (0, 0),
        /// and the top-left corner gives (-1, 1).
        /// </summary>
        public static System.Numerics.Vector3 pointToRealWorld(int X, int Y)
        {
            float screenX = (2.0f * X) / width - 1.0f;
            float screenY = 1.0f - (2.0f * Y) / height;
            float screenZ = 1.0f; // Adjust as needed for Z depth

            System.Numerics.Vector3 ndcRayDirection = new System.Numerics.Vector3(screenX, screenY, screenZ);

            // Clip space coordinates
            System.Numerics.Vector4 clipSpaceCoords = new System.Numerics.Vector4(ndcRayDirection.X, ndcRayDirection.Y, -1.0f, 1.0f);

            // Apply the inverse projection matrix to get eye (camera) space coordinates
            System.Numerics.Vector4 eyeSpaceCoords = ProjMatrix.Inverse() * clipSpaceCoords;

            // Make ray direction forward
            eyeSpaceCoords = new System.Numerics.Vector4(eyeSpaceCoords.X, eyeSpaceCoords.Y, -1.0f, 0.0f);


            // Apply the view matrix to get real-world coordinates (raycast direction)
            System.Numerics.Vector3 realWorldRayDirection = Ray.V4toV3(ViewMatrix * eyeSpaceCoords);
            realWorldRayDirection.Normalize();

            // The resulting realWorldRayDirection is the direction of the raycast in the real world
            return realWorldRayDirection;
        }

        /// <summary>
        /// Finds the tool handle under the mouse. Every tool triangle is shifted by modelOffset, as
        /// renderToolLayer draws it, and tested against the mouse ray. The nearest hit's
        /// first-vertex index goes to ToolService.selectedToolIndex, or -1 when nothing is hit.
        /// Mouse uses that value to choose between dragging a handle and picking a brick.
        /// </summary>
        public static async void rayHitTool()
        {

            SDL.SDL_GetMouseState(out int X, out int Y);
            System.Numerics.Vector3 RayDir = pointToRealWorld(X, Y);

            bool foundPosition = false;
            double mag = 99999;
            int selectedTri = 0;
            for (int i = 0; i < ToolService.toolVertices.Count - 1; i += 3)
            {
                if (Ray.RayIntersectsTriangle(CameraPosition, RayDir, ToolService.toolVertices[i] + modelOffset, ToolService.toolVertices[i + 1] + modelOffset, ToolService.toolVertices[i + 2] + modelOffset, out float distance, out System.Numerics.Vector3 intersectionPoint))
                {
                    double intersection_distance = magnitude.comparison3D(CameraPosition, intersectionPoint);
                    if (intersection_distance < mag)
                    {
                        foundPosition = true;
                        mag = intersection_distance;
                        selectedTri = i;

                    }
                }
            }
            if (foundPosition)
            {
                ToolService.selectedToolIndex = selectedTri;
            }
            else
            {
                ToolService.selectedToolIndex = -1;
            }
        }
        /// <summary>
        /// Returns true when the point lies strictly inside any UIZone rectangle. Each branch
        /// handles one corner order, so (10, 20, 110, 70) and (110, 70, 10, 20) cover the same
        /// area. With either, (50, 30) is inside, but (10, 30) lies on the edge and is not.
        /// </summary>
        public static bool hitUI(int x, int y)
        {
            bool stop = false;
            foreach (var obj in UIZone)
                {
                    if (obj.Value.X < obj.Value.Z)
                    {
                        if (x > obj.Value.X && x < obj.Value.Z)
                        {
                            if (obj.Value.Y < obj.Value.W)
                            {
                                if (y > obj.Value.Y && y < obj.Value.W)
                                {
                                    stop = true;
                                    break;
                                }
                            }
                            else
                            {
                                if (y < obj.Value.Y && y > obj.Value.W)
                                {
                                    stop = true;
                                    break;
                                }
                            }
                        }
                    }
                    else
                    {
                        if (x < obj.Value.X && x > obj.Value.Z)
                        {
                            if (obj.Value.Y < obj.Value.W)
                            {
                                if (y > obj.Value.Y && y < obj.Value.W)
                                {
                                    stop = true;
                                    break;
                                }
                            }
                            else
                            {
                                if (y < obj.Value.Y && y > obj.Value.W)
                                {
                                    stop = true;
                                    break;
                                }
                            }
                        }
                    }
                }
            return stop;
        }

        /// <summary>
        /// Casts a ray and finds the nearest brick triangle it hits. It hands the hit point to func
        /// with a brick id, or to fetchTri with the triangle's first-vertex index when fetchTri is
        /// given, then rebuilds the buffers. Clicks over UI are ignored unless ignoreUI is set.
        /// With mouseRay false the centre ray is tried first, then the mouse ray. If both miss,
        /// func gets the point five units in front of the camera and the brick owning the first
        /// vertex. scanSlice never awaits, so the scan finishes before the method returns.
        /// </summary>
        public static async void BrickActionOnMouse(bool mouseRay, Action<System.Numerics.Vector3, int> func, bool ignoreUI = false, Action<System.Numerics.Vector3, int> fetchTri = null)
        {
            SDL.SDL_GetMouseState(out int X, out int Y);
            if (ignoreUI == false) {
                if (hitUI(X, Y))
                {
                    return;
                }
            }
            

            System.Numerics.Vector3 RayDir = Vector3Extensions.Normalize(CameraLookAt - CameraPosition);
            if (mouseRay == true)
            {
                RayDir = pointToRealWorld(X, Y);
            }
            System.Numerics.Vector3 newPos = new System.Numerics.Vector3();

            bool foundPosition = false;
            double mag = 99999;
            int selectedTri = 0;
            int selectedcube = -1;
            var cubeArray = Cube.getList();

            // The vertex list is cut into processorCount slices scanned one after another. With
            // one slice and 9 vertices, k takes 0, 3 and 6, so each triangle is tested once.
            for (int i = 0; i < processorCount; i++)
            {
                int currentProcessor = i;
                var scanSlice = async () =>
                {

                    for (int k = (int)(((decimal)currentProcessor) * decimal.Floor((decimal)quadVertices.Count / (decimal)processorCount)); (decimal)k < (decimal)((decimal)(currentProcessor + 1) * (decimal.Ceiling((decimal)quadVertices.Count / (decimal)processorCount)) - 1); k += 3)
                    {
                        if (Ray.RayIntersectsTriangle(CameraPosition, RayDir, quadVertices[k], quadVertices[k + 1], quadVertices[k + 2], out float distance, out System.Numerics.Vector3 intersectionPoint))
                        {
                            double intersection_distance = magnitude.comparison3D(CameraPosition, intersectionPoint);
                            // The closest hit wins, measured from the camera. mag starts at 99999,
                            // so hits farther away are ignored.
                            if (intersection_distance < mag)
                            {

                                newPos = intersectionPoint;

                                mag = intersection_distance;
                                selectedTri = k;

                                foundPosition = true;

                            }
                        }
                    }
                };
                await scanSlice();
            }
            if (foundPosition)
            {
                if (fetchTri == null)
                {
                    // selectedcube stays -1, so the id comes from VerticesIdentifier at the hit
                    // triangle.
                    func.Invoke(newPos, selectedcube != -1 ? selectedcube : VerticesIdentifier[selectedTri]);
                    clearVBOs(false);
                }
                else
                {
                    fetchTri.Invoke(newPos, selectedcube != -1 ? selectedcube : selectedTri);
                    clearVBOs(false);
                }
            }
            else if (mouseRay == false)
            {
                if (fetchTri == null)
                {
                    BrickActionOnMouse(true, func);
                }
                else
                {
                    BrickActionOnMouse(true, func, ignoreUI, fetchTri);
                }
            }
            else
            {
                RayDir = Vector3Extensions.Normalize(CameraLookAt - CameraPosition);
                newPos = RayDir * 5 + CameraPosition;
                func.Invoke(newPos, selectedcube != -1 ? selectedcube : VerticesIdentifier[selectedTri]);
                clearVBOs(false);
            }

        }

        #region MAIN RENDERING FUNCTION
        /// <summary>
        /// Per-frame camera update. It also produces fps once a second and, while the left button
        /// drags a tool handle, applies the tool from the press snapshots.
        /// </summary>
        private static void cameraRender(float deltaTime)
        {
            // movespeed is capped at 2 and then grows by deltaTime/200 each frame, so speed creeps
            // up between resets; at 60 fps it gains about 0.00008 per frame.
            if (movespeed > 2f)
            {
                movespeed = 2f;
            }
            movespeed = movespeed + (deltaTime / 200f);
            accumulatedTime += deltaTime;
            frameCount++;
            // For example, 120 frames in 1.01 s gives an fps of 118. UIZone is cleared and a title
            // refresh requested at the same moment.
            if (accumulatedTime >= 1)
            {
                fps = (int)Math.Floor(frameCount / accumulatedTime);
                UIZone.Clear();
                setfps = true;
                frameCount = 0;
                accumulatedTime = 0;
            }

            // Holding C orbits the selection. The look-at follows the selection centre plus the
            // offset, and the camera sits 1.2 times the largest selection extent from that point
            // along its current direction, so turning with the right button circles the selection.
            if (KeyC)
            {
                if (Cube.SelectedCubeUIDS.Count > 0)
                {
                    var biggestSize = Math.Max(modelScale.X, Math.Max(modelScale.Y, modelScale.Z));
                    CameraLookAt.X = modelCenter.X + modelOffset.X + (float)Math.Sin(rotY) + (float)(Math.Sin(rotXZ) * Math.Sin(rotY));
                    CameraLookAt.Y = modelCenter.Y + modelOffset.Y + (float)Math.Sin(rotXZ);
                    CameraLookAt.Z = modelCenter.Z + modelOffset.Z + (float)Math.Cos(rotY) + (float)(Math.Sin(rotXZ) * Math.Cos(rotY));
                    CameraPosition = modelCenter + (modelOffset) + Vector3Extensions.Normalize(CameraPosition - CameraLookAt) * new Vector3(biggestSize, biggestSize, biggestSize) * 1.2f;
                }
                ViewMatrix = Matrix4.LookAt(CameraPosition, CameraLookAt, CameraUp);
            }
            else
            {
                // Holding F moves the camera to 1.2 times the largest selection extent from the
                // selection centre, keeping its direction.
                if (KeyF)
                {
                    if (Cube.SelectedCubeUIDS.Count > 0)
                    {
                        var biggestSize = Math.Max(modelScale.X, Math.Max(modelScale.Y, modelScale.Z));

                        CameraPosition = modelCenter + (modelOffset) + Vector3Extensions.Normalize(CameraPosition - CameraLookAt) * new Vector3(biggestSize, biggestSize, biggestSize) * 1.2f;
                        CameraLookAt = modelCenter + (modelOffset);
                    }
                }
                else
                {
                    UpdateCamera(deltaTime);
                }
                // The look-at point is rebuilt from pitch (rotXZ) and yaw (rotY) every frame. It
                // stays about one unit ahead, which loadMap relies on when it recovers the
                // angles.
                CameraLookAt.X = CameraPosition.X + (float)(Math.Cos(rotXZ) * (Math.Sin(rotY) + (Math.Sin(rotXZ) * Math.Sin(rotY))));
                CameraLookAt.Y = CameraPosition.Y + (float)Math.Sin(rotXZ);
                CameraLookAt.Z = CameraPosition.Z + (float)(Math.Cos(rotXZ) * (Math.Cos(rotY) + (Math.Sin(rotXZ) * Math.Cos(rotY))));
                ViewMatrix = Matrix4.LookAt(CameraPosition, CameraLookAt, CameraUp);
            }
            if (mouseLeftDown)
            {
                SDL.SDL_GetMouseState(out int mouseX, out int mouseY);
                if (mouseClickOrigin.X != 0)
                {
                    // The tool receives the press position, the current mouse position, the
                    // offsets at press time and how far the camera has moved since the press, so
                    // camera movement during a drag is accounted for.
                    ToolService.apply((int)mouseClickOrigin.Y, (int)mouseClickOrigin.Z, mouseX, mouseY,
                        originModelOffset, originScaleOffset, originRotationOffset, CameraPosition - originCameraPosition);


                }
            }

        }

        /// <summary>
        /// Draws the selection as an outline with the outlining program. The model matrix moves the
        /// selection to the origin, undoes its base rotation, applies the pending scale in the
        /// selection's own axes, applies base plus pending rotation, and moves it to the centre
        /// plus the offset. glow moves back and forth between 1 and 2 at one unit per second, so a
        /// full pulse takes two seconds.
        /// </summary>
        private static void renderOutlineLayer(float deltaTime)
        {
            Gl.UseProgram(outliningprogram);

            // Pass view and projection matrices to the shader
            outliningprogram["view_matrix"].SetValue(ViewMatrix);

            var model_matrix = Matrix4.CreateTranslation(-modelCenter) * Matrix4.CreateRotationY(-modelRotation.Y * (float)Math.PI / 180) * Matrix4.CreateRotationZ(-modelRotation.Z * (float)Math.PI / 180) * Matrix4.CreateRotationX(-modelRotation.X * (float)Math.PI / 180) * Matrix4.CreateScaling(modelScaleOffset) * Matrix4.CreateRotationX((modelRotationOffset.X + modelRotation.X) * (float)Math.PI / 180) * Matrix4.CreateRotationZ((modelRotationOffset.Z + modelRotation.Z) * (float)Math.PI / 180) * Matrix4.CreateRotationY((modelRotationOffset.Y + modelRotation.Y) * (float)Math.PI / 180) * Matrix4.CreateTranslation(modelCenter + modelOffset);
            outliningprogram["modelOffset"].SetValue(modelOffset);
            outliningprogram["modelScaleOffset"].SetValue(modelScaleOffset);
            outliningprogram["cameraPosition"].SetValue(CameraPosition);
            outliningprogram["model_matrix"].SetValue(model_matrix);
            outliningprogram["projection_matrix"].SetValue(ProjMatrix);
            // A deltaTime of 0 resets glow to 1.2. Values outside 1..2 are clamped before the
            // step, so an overshoot such as 1.9 + 0.2 = 2.1 is pulled back to 2 on the next frame
            // and then falls.
            if (deltaTime == 0f)
            {
                glow = 1.2f;
            }
            if (glow > 2)
            {
                glow = 2;
            }
            if (glow < 1)
            {
                glow = 1;
            }
            if (glowUp == true)
            {
                glow += deltaTime;
                if (glow >= 2)
                {
                    glowUp = false;
                }
            }
            else
            {
                glow -= deltaTime;
                if (glow <= 1)
                {
                    glowUp = true;
                }
            }
            outliningprogram["glow"].SetValue(glow);
            outliningprogram["green"].SetValue(AgroupIsSelected);


            Gl.BindBufferToShaderAttribute(movementVerticesVBO, outliningprogram, "vertexPosition");
            Gl.BindBufferToShaderAttribute(movementNormalsVBO, outliningprogram, "vertexNormal");
            Gl.BindBuffer(movementElementsVBO);

            Gl.DrawElements(BeginMode.Triangles, movementElementsVBO.Count, DrawElementsType.UnsignedInt, IntPtr.Zero);

            Gl.BindBuffer(BufferTarget.ArrayBuffer, 0);

        }
        public void renderOutlineStencil()
        {
            Gl.Enable(EnableCap.StencilTest);

            // Write to stencil buffer where the object is drawn
            Gl.StencilMask(0xFF); // Enable writing to stencil buffer
            Gl.StencilFunc(StencilFunction.Always, 1, 0xFF); // Set reference value to 1
            Gl.StencilOp(StencilOp.Keep, StencilOp.Keep, StencilOp.Replace); // Keep stencil where the object is not drawn	


            // Disable stencil testing for the outline pass
            Gl.StencilFunc(StencilFunction.Equal, 1, 0xFF); // Only pass if stencil is 1
            Gl.StencilMask(0x00); // Disable writing to stencil buffer

            Gl.Disable(EnableCap.StencilTest);
        }
        /// <summary>
        /// Draws all bricks with the main program. Vertices are already in world space, so the
        /// model matrix is the identity (a rotation by 0). sun_intensity is reset here each frame,
        /// after renderToolLayer has set it to 1.
        /// </summary>
        private static void renderLayer()
        {
            Gl.BindTexture(studTexture);

            Gl.UseProgram(program);

            // Pass view matrix to the shader
            program["view_matrix"].SetValue(ViewMatrix);

            program["model_matrix"].SetValue(Matrix4.CreateRotationX(0f));
            program["enable_lighting"].SetValue(lighting);
            program["sun_intensity"].SetValue(SunIntensity / 450f);
            program["base_multiplier"].SetValue(baseMultiplier);
            program["cameraPos"].SetValue(CameraPosition);
            // Ambience reaches the shader as the value times 10/255, so a stored 25.5 becomes 1.0.
            program["ambience_color"].SetValue(AmbienceColor * 10 / 255);

            if (specularLighting)
            {
                program["specularLighting"].SetValue(true);
            }
            else
            {
                program["specularLighting"].SetValue(false);
            }

            if (studs)
            {
                program["uvScale"].SetValue(new Vector2(1f, 1f));
            }
            else
            {
                program["uvScale"].SetValue(new Vector2(0.0f, 0.0f));
            }

            // With R toggled on, the sun points against the view direction, so faces turned toward
            // the camera get full sun. The value is kept in LightDirection, so it stays after R is
            // turned off and is written on save.
            if (KeyR)
            {
                System.Numerics.Vector3 viewDirection = CameraLookAt - CameraPosition;
                viewDirection.Normalize();
                LightDirection = viewDirection * -1;
                program["light_direction"].SetValue(LightDirection);
            }

            Gl.BindBufferToShaderAttribute(quadVerticesVBO, program, "vertexPosition");
            Gl.BindBufferToShaderAttribute(quadUVsVBO, program, "vertexUV");
            Gl.BindBufferToShaderAttribute(quadColorsVBO, program, "vertexColor");
            Gl.BindBufferToShaderAttribute(quadTransparenciesVBO, program, "vertexTransparency");
            Gl.BindBufferToShaderAttribute(quadNormalsVBO, program, "vertexNormal");
            Gl.BindBuffer(quadElementsVBO);

            Gl.DrawElements(BeginMode.Triangles, quadElementsVBO.Count, DrawElementsType.UnsignedInt, IntPtr.Zero);

            Gl.BindBuffer(BufferTarget.ArrayBuffer, 0);
        }

        /// <summary>
        /// Draws the selection's moving copy with the same model matrix as the outline. Only the
        /// view, model, lighting and uvScale uniforms are set here; the others keep the values
        /// renderLayer set earlier in the same frame. uvScale follows modelScaleOffset, so the stud
        /// texture repeats more as the selection is stretched.
        /// </summary>
        private static void renderMovementLayer()
        {
            Gl.BindTexture(studTexture);

            Gl.UseProgram(program);

            // Pass view matrix to the shader
            program["view_matrix"].SetValue(ViewMatrix);
            var model_matrix = Matrix4.CreateTranslation(-modelCenter) * Matrix4.CreateRotationY(-modelRotation.Y * (float)Math.PI / 180) * Matrix4.CreateRotationZ(-modelRotation.Z * (float)Math.PI / 180) * Matrix4.CreateRotationX(-modelRotation.X * (float)Math.PI / 180) * Matrix4.CreateScaling(modelScaleOffset) * Matrix4.CreateRotationX((modelRotation.X + modelRotationOffset.X) * (float)Math.PI / 180) * Matrix4.CreateRotationZ((modelRotation.Z + modelRotationOffset.Z) * (float)Math.PI / 180) * Matrix4.CreateRotationY((modelRotation.Y + modelRotationOffset.Y) * (float)Math.PI / 180) * Matrix4.CreateTranslation(modelCenter + modelOffset);
            program["model_matrix"].SetValue(model_matrix);
            program["enable_lighting"].SetValue(lighting);

            if (studs)
            {
                program["uvScale"].SetValue(new Vector2(modelScaleOffset.X, modelScaleOffset.Z));
            }
            else
            {
                program["uvScale"].SetValue(new Vector2(0.0f, 0.0f));
            }
            Gl.BindBufferToShaderAttribute(movementVerticesVBO, program, "vertexPosition");
            Gl.BindBufferToShaderAttribute(movementUVsVBO, program, "vertexUV");
            Gl.BindBufferToShaderAttribute(movementColorsVBO, program, "vertexColor");
            Gl.BindBufferToShaderAttribute(movementTransparenciesVBO, program, "vertexTransparency");
            Gl.BindBufferToShaderAttribute(movementNormalsVBO, program, "vertexNormal");
            Gl.BindBuffer(movementElementsVBO);

            Gl.DrawElements(BeginMode.Triangles, movementElementsVBO.Count, DrawElementsType.UnsignedInt, IntPtr.Zero);

            Gl.BindBuffer(BufferTarget.ArrayBuffer, 0);
        }

        /// <summary>
        /// Draws the tool handles at full sun intensity, shifted by modelOffset so they follow the
        /// dragged selection. The sun_intensity set here stays until the next renderLayer.
        /// </summary>
        private static void renderToolLayer()
        {
            Gl.BindTexture(studTexture);

            Gl.UseProgram(program);

            program["sun_intensity"].SetValue(1f);
            program["view_matrix"].SetValue(ViewMatrix);
            program["model_matrix"].SetValue(Matrix4.CreateTranslation(modelOffset));
            program["enable_lighting"].SetValue(lighting);

            Gl.BindBufferToShaderAttribute(toolVerticesVBO, program, "vertexPosition");
            Gl.BindBufferToShaderAttribute(toolUVsVBO, program, "vertexUV");
            Gl.BindBufferToShaderAttribute(toolColorsVBO, program, "vertexColor");
            Gl.BindBufferToShaderAttribute(toolTransparenciesVBO, program, "vertexTransparency");
            Gl.BindBufferToShaderAttribute(toolNormalsVBO, program, "vertexNormal");
            Gl.BindBuffer(toolElementsVBO);

            Gl.DrawElements(BeginMode.Triangles, toolElementsVBO.Count, DrawElementsType.UnsignedInt, IntPtr.Zero);

            Gl.BindBuffer(BufferTarget.ArrayBuffer, 0);
        }
        /// <summary>
        /// The order matters. First come the camera update, viewport, clear and bricks. With a tool
        /// selected, it then draws the wireframe outline with depth off so it shows through bricks,
        /// the real-time tool update and the moving copy. The tool comes last, with depths squeezed
        /// into the near half so it lands in front of most brick fragments. Plugin UI is drawn
        /// after everything with depth writes off, and the depth mask and range are restored for
        /// the next frame.
        /// </summary>
        private static void OnRenderFrame()
        {
            watch.Stop();
            // Stopwatch ticks divided by ticks per second give seconds: 16,667 ticks at 1,000,000
            // per second is about 0.0167.
            float deltaTime = (float)watch.ElapsedTicks / (float)Stopwatch.Frequency;
            watch.Restart();
            cameraRender(deltaTime);
            Gl.Viewport(0, 0, width, height);
            Gl.Clear(ClearBufferMask.ColorBufferBit | ClearBufferMask.DepthBufferBit);
            renderLayer();
            if (selectedTool != "")
            {
                Gl.DepthMask(false);
                Gl.Disable(EnableCap.DepthTest);

                Gl.PolygonMode(MaterialFace.FrontAndBack, PolygonMode.Line);
                renderOutlineLayer(deltaTime);
                Gl.PolygonMode(MaterialFace.FrontAndBack, PolygonMode.Fill);
                Gl.Enable(EnableCap.DepthTest);
                Gl.DepthMask(true);
                //--RAY--//
                ToolService.realTimeToolRender();
                //-------//
                renderMovementLayer();
                Gl.DepthRange(0, 0.5);
                renderToolLayer();
            }




            Gl.DepthMask(false);
            if (PluginService.UIBinded)
            {
                PluginService.uiloop();
            }
            Gl.DepthMask(true);
            Gl.DepthRange(0, 1);




        }

        #endregion MAIN RENDERING FUNCTION
        /// <summary>
        /// Toggles vsync. A swap interval of 1 waits for the display refresh, and 0 swaps at once.
        /// </summary>
        public static void VSYNC()
        {
            vsync = !vsync;
            if (vsync == true)
            {
                SDL.SDL_GL_SetSwapInterval(1);
                Console.WriteLine("VSYNC Enabled");
            }
            else
            {
                SDL.SDL_GL_SetSwapInterval(0);
                Console.WriteLine("VSYNC Disabled");
            }

        }
        /// <summary>
        /// Releases the brick buffers, stud texture, presence client, main program (with
        /// DisposeChildren set first) and cursors. It runs only on quit, before the loop ends.
        /// </summary>
        private static void OnClose()
        {

            quadVerticesVBO.Dispose();
            quadNormalsVBO.Dispose();
            quadUVsVBO.Dispose();
            quadColorsVBO.Dispose();
            quadTransparenciesVBO.Dispose();
            studTexture.Dispose();
            quadElementsVBO.Dispose();
            discordPresence.Dispose();
            program.DisposeChildren = true;
            program.Dispose();
            Cursors.CleanupCursors();
        }
        /// <summary>
        /// Moves the camera from held keys. Forward follows yaw and pitch, and left is horizontal
        /// at yaw plus 90 degrees. The vertical vector's Y part is Math.Round(cos pitch): 1 up to
        /// 60 degrees from level, and 0 beyond, where only its horizontal part remains. adjusted is
        /// deltaTime times 200, so at 60 fps and movespeed 0.4 the camera moves 1.33 units per
        /// frame, or 80 per second.
        /// </summary>
        private static void UpdateCamera(float deltaTime)
        {
            System.Numerics.Vector3 forwardVector = new System.Numerics.Vector3(
                (float)(Math.Sin(rotY) * Math.Cos(rotXZ)),
                (float)(Math.Sin(rotXZ)),
                (float)(Math.Cos(rotY) * Math.Cos(rotXZ))
            );
            System.Numerics.Vector3 leftVector = new System.Numerics.Vector3(
                (float)Math.Sin(rotY + Math.PI / 2),
                0,
                (float)Math.Cos(rotY + Math.PI / 2)
            );

            System.Numerics.Vector3 verticalVector = new System.Numerics.Vector3(
                (float)(Math.Sin(rotY) * Math.Sin(rotXZ + Math.PI)),
                (float)Math.Round(Math.Cos(rotXZ)),
                (float)(Math.Cos(rotY) * Math.Sin(rotXZ + Math.PI))
            );
            float adjusted = deltaTime * 100 * 2;
            // The vectors are built before these checks; while unfocused or during a middle-button
            // drag, nothing moves.
            if (!focused) return;
            if (mouseMiddleDown) return;

            if (KeyW)
            {
                CameraPosition += forwardVector * movespeed * movespeedpercent * adjusted;
            }
            if (KeyS)
            {
                CameraPosition -= forwardVector * movespeed * movespeedpercent * adjusted;
            }
            // Shift forces the slow speed after W and S have already used this frame's speed.
            // Releasing it restores at least 0.4.
            if (Shift)
            {
                movespeed = 0.06f;
            }
            else
            {
                if (movespeed < 0.4f)
                {
                    movespeed = 0.4f;
                }

            }
            if (KeyA)
            {
                CameraPosition += leftVector * movespeed * movespeedpercent * adjusted;
            }
            if (KeyD)
            {
                CameraPosition -= leftVector * movespeed * movespeedpercent * adjusted;
            }
            if (KeyE)
            {
                CameraPosition += movespeed * movespeedpercent * adjusted * verticalVector;
            }
            if (KeyQ)
            {
                CameraPosition -= movespeed * movespeedpercent * adjusted * verticalVector;
            }
        }

        #region CAMERA MOVEMENT
        /// <summary>
        /// SDL numbers the buttons 1 for left, 2 for middle and 3 for right. Right sets up turning
        /// and middle sets up panning. Left either picks a brick or starts a tool drag, depending
        /// on whether rayHitTool found a handle under the mouse; releasing left commits the tool
        /// through ToolService.modify.
        /// </summary>
        private static async void Mouse(int button, string state, int x, int y)
        {
            if (button == 3 && state == "Down")
            {
                tempY = rotY + (x * turnspeed);
                tempXZ = rotXZ + (y * turnspeed);
                mouseRightDown = true;
                PluginService.runEvent("onMouseRight", true);
            }
            else if (button == 3)
            {
                mouseRightDown = false;
                mouseClickOrigin = new Vector3(0, 0, 0);
                PluginService.runEvent("onMouseRight", false);
            }
            // A left press over the UI with no handle under the mouse returns early, so the origin
            // snapshots below are not taken.
            if (button == 1 && state == "Down")
            {
                mouseLeftDown = true;
                PluginService.runEvent("onMouseLeft", true);
                var isBlockedByUI = hitUI(x, y);
                if (ToolService.selectedToolIndex == -1)
                {
                    if (isBlockedByUI) { return; }
                    PluginService.fireEvent("mouseLeftButtonNoClickThrough", new object[] {true});

                    // An id of 0 clears the selection. Locked bricks cannot be selected. Otherwise
                    // the brick's group is selected if it has one, and holding Left Alt selects
                    // the single brick instead.
                    BrickActionOnMouse(true, (newPos, uid) =>
                    {
                        downX = x;
                        if (uid == 0)
                        {
                            uid = -1;
                            Cube.selectCube(uid, -1, false);
                        }
                        else
                        {
                            if (Cube.getList()[uid].Locked == false)
                            {
                                if (!KeyboardService.isKeyDown("Left Alt"))
                                {
                                    if (!GroupService.selectGroupIfExist(uid))
                                    {
                                        Cube.selectCube(uid, -1, false);
                                    }
                                }
                                else
                                {
                                    Cube.selectCube(uid, -1, false);
                                }
                            }
                        }

                    });
                    ConsoleCommands.runCommand("/togglefocus true");
                }
                else
                {
                    // X = 1 marks that a tool handle was grabbed, and Y and Z keep the press
                    // position. cameraRender applies the tool only while X is non-zero, and
                    // releasing the left or right button resets it to zero.
                    mouseClickOrigin = new Vector3(1, x, y);
                }


                // Snapshots for ToolService.apply. originRotation combines the pending and base
                // rotation at the moment of the press.
                originModelOffset = modelOffset;
                originScaleOffset = modelScaleOffset;
                originCameraPosition = CameraPosition;
                originRotationOffset = modelRotationOffset;
                originRotation = modelRotationOffset + modelRotation;
            }
            else if (button == 1)
            {
                if (ToolService.selectedToolIndex != -1)
                {
                    ToolService.modify(false);
                }


                mouseLeftDown = false;
                mouseClickOrigin = new Vector3(0, 0, 0);
                PluginService.runEvent("onMouseLeft", false);
                PluginService.fireEvent("mouseLeftButtonNoClickThrough", new object[] {false});

            }
            if (button == 2 && state == "Down")
            {
                initialCamPos = CameraPosition;
                mouseMiddleDown = true;
                PluginService.runEvent("onMouseMiddle", true);
                scrollStartX = x;
                scrollStartY = y;
            }
            else if (button == 2)
            {
                PluginService.runEvent("onMouseMiddle", false);
                mouseMiddleDown = false;
                // "null" matches no key, so this only reruns OnKeyUp's final check, which resets
                // movespeed when nothing else is held.
                OnKeyUp("null");
            }

        }

        /// <summary>
        /// Pans the camera along its left and vertical directions by the pointer's movement. At
        /// movespeed 0.4 and a speed factor of 1, a 10-pixel horizontal move shifts it 0.8 units
        /// along the left vector.
        /// </summary>
        private static void scrollMove(int x, int y)
        {
            System.Numerics.Vector3 leftVector = new System.Numerics.Vector3(
                (float)Math.Sin(rotY + Math.PI / 2),
                0,
                (float)Math.Cos(rotY + Math.PI / 2)
            );


            System.Numerics.Vector3 verticalVector = new System.Numerics.Vector3(
                (float)(Math.Sin(rotY) * Math.Sin(rotXZ + Math.PI)),
                (float)Math.Round(Math.Cos(rotXZ)),
                (float)(Math.Cos(rotY) * Math.Sin(rotXZ + Math.PI))
            );
            CameraPosition += (leftVector * (x - scrollStartX) * movespeed * movespeedpercent / 5) + (verticalVector * (y - scrollStartY) * movespeed * movespeedpercent / 5);

            scrollStartX = x;
            scrollStartY = y;
        }

        /// <summary>
        /// A right drag sets yaw and pitch from the press position. A pitch outside ±1.5 radians is
        /// ignored and the last valid value is kept, so dragging cannot tilt the view past that
        /// limit.
        /// </summary>
        private static void mousemove(int x, int y)
        {
            if (mouseRightDown)
            {
                rotY = tempY - (x * turnspeed);
                float turn = tempXZ - (y * turnspeed);
                if (turn < 1.5 && turn > -1.5)
                {
                    rotXZ = turn;
                }
            }
            // The hover test for tool handles runs only while a tool is active and the left button
            // is up, so the grabbed handle does not change during a drag.
            if (selectedTool != "" && !mouseLeftDown)
            {
                rayHitTool();
            }
            if (mouseMiddleDown)
            {
                scrollMove(x, y);
            }
        }
        #endregion CAMERA MOVEMENT

        /// <summary>
        /// Runs func at once unless Key is in its cooldown, then keeps Key blocked for the given
        /// number of seconds. Calls made during the cooldown are dropped, not deferred.
        /// </summary>
        private static async void intervalFunction(string Key, float seconds, Action func)
        {
            if (!intervalFunctions.ContainsKey(Key))
            {
                intervalFunctions[Key] = true;
                func();
                await Task.Delay((int)(seconds * 1000));
                intervalFunctions.Remove(Key);
            }

        }

        /// <summary>
        /// Handles Ctrl shortcuts, tool number keys and movement flags. When unfocused, it clears
        /// the held flags and ignores the key. While Ctrl is held, letter keys trigger only their
        /// shortcuts: the early return stops Ctrl+S or Ctrl+D from also moving the camera.
        /// </summary>
        private static void OnKeyDown(string key)
        {
            if (!focused)
            {
                Ctrl = false;
                Shift = false;
                KeyW = false;
                KeyA = false;
                KeyS = false;
                KeyD = false;
                KeyE = false;
                KeyQ = false;
                Space = false;
                return;
            }
            // Ctrl is tracked from key names rather than SDL modifiers, so only Left Ctrl counts.
            // Ctrl+E clears it at once.
            if (key == "Left Ctrl")
            {
                Ctrl = true;
            }
            if (key == "E" && Ctrl == true)
            {
                Ctrl = false;
                ConsoleCommands.runCommand("/openfile");
            }
            if (key == "S" && Ctrl == true && Shift == true)
            {
                ConsoleCommands.runCommand("/savefileas");
            }
            if (key == "S" && Ctrl == true && Shift == false)
            {
                ConsoleCommands.runCommand("/savefile");
            }
            if (key == "B" && Ctrl == true)
            {
                ConsoleCommands.runCommand("/createshape cube");
            }
            if (key == "N" && Ctrl == true)
            {
                ConsoleCommands.runCommand("/createshape cylinder");
            }
            if (key == "M" && Ctrl == true)
            {
                ConsoleCommands.runCommand("/createshape slope");
            }

            if (key == "X" && Ctrl == true)
            {
                ConsoleCommands.runCommand("/cut");
            }
            if (key == "C" && Ctrl == true)
            {
                ConsoleCommands.runCommand("/copy");
            }
            if (key == "D" && Ctrl == true)
            {
                ConsoleCommands.runCommand("/duplicate");
            }
            if (key == "G" && Ctrl == true)
            {
                ConsoleCommands.runCommand("/group");
            }
            if (key == "U" && Ctrl == true)
            {
                ConsoleCommands.runCommand("/ungroup");
            }
            if (key == "V" && Ctrl == true)
            {
                ConsoleCommands.runCommand("/paste");
            }
            if (key == "A" && Ctrl == true)
            {
                Cube.selectAll();
            }
            if (key == "Delete")
            {
                ConsoleCommands.runCommand("/delete");
            }
            if (key == "Z" && Ctrl == true)
            {
                ConsoleCommands.runCommand("/undo");
            }
            if (key == "Y" && Ctrl == true)
            {
                ConsoleCommands.runCommand("/redo");
            }
            // Shift is recorded before the Ctrl return, so pressing Shift while Ctrl is held still
            // counts for Ctrl+Shift+S.
            if (key == "Left Shift")
            {
                Shift = true;
            }
            if (Ctrl == true) { return; }// Creation and grouping
            if (key == "1")
            {
                ConsoleCommands.runCommand("/tool move");
            }
            if (key == "2")
            {
                ConsoleCommands.runCommand("/tool scale");
            }
            if (key == "3")
            {
                ConsoleCommands.runCommand("/tool rotate");
            }
            if (key == "4")
            {
                ConsoleCommands.runCommand("/tool color");
            }

            if (key == "W")
            {
                KeyW = true;
            }
            if (key == "A")
            {
                KeyA = true;
            }
            if (key == "S")
            {
                KeyS = true;
            }
            if (key == "D")
            {
                KeyD = true;
            }
            if (key == "E")
            {
                KeyE = true;
            }
            // Arrow keys share the letter flags: Up works as E to rise, Down as Q to sink, and
            // Left and Right as A and D to strafe.
            if (key == "Up")
            {
                KeyE = true;
            }
            if (key == "Down")
            {
                KeyQ = true;
            }
            if (key == "Left")
            {
                KeyA = true;
            }
            if (key == "Right")
            {
                KeyD = true;
            }
            if (key == "F")
            {
                KeyF = true;
            }
            if (key == "C")
            {
                KeyC = true;
            }
            // R flips on every key-down event rather than while held.
            if (key == "R")
            {
                KeyR = !KeyR;
            }
            if (key == "Q")
            {
                KeyQ = true;
            }
            if (key == "V")
            {
                ConsoleCommands.runCommand("/togglevsync");
            }

            // Space doubles movespeed once per press, because the Space flag ignores the repeated
            // key-down events SDL sends while the key is held.
            if (key == "Space" && Space == false)
            {
                movespeed = movespeed * 2;
            }
            if (key == "Space")
            {
                Space = true;
            }
            // L toggles lighting, which renderLayer passes to the shader as enable_lighting each
            // frame.
            if (key == "L")
            {
                lighting = !lighting;
            }
            if (key == "Escape")
            {
                Cube.unselectObjects();
            }
        }

        /// <summary>
        /// Clears the flags that OnKeyDown set. When no movement key, Shift or middle button is
        /// still held, movespeed drops to 0.2, undoing the Space doubling and cameraRender's slow
        /// growth.
        /// </summary>
        private static void OnKeyUp(string key)
        {
            if (key == "Left Ctrl")
            {
                Ctrl = false;
            }
            if (key == "W")
            {
                KeyW = false;
            }
            if (key == "A")
            {
                KeyA = false;
            }
            if (key == "S")
            {
                KeyS = false;
            }
            if (key == "D")
            {
                KeyD = false;
            }
            if (key == "E")
            {
                KeyE = false;
            }
            if (key == "C")
            {
                KeyC = false;
            }
            if (key == "F")
            {
                KeyF = false;
            }
            if (key == "Q")
            {
                KeyQ = false;
            }
            if (key == "Up")
            {
                KeyE = false;
            }
            if (key == "Down")
            {
                KeyQ = false;
            }
            if (key == "Left")
            {
                KeyA = false;
            }
            if (key == "Right")
            {
                KeyD = false;
            }
            if (key == "Space")
            {
                Space = false;
            }
            if (key == "Left Shift")
            {
                Shift = false;
            }
            if (mouseMiddleDown == false && Shift == false && KeyW == false && KeyA == false && KeyS == false && KeyD == false && KeyE == false && KeyQ == false)
            {
                movespeed = 0.2f;
            }
        }

        /// <summary>
        /// Outside the UI and without the middle button, each wheel step moves the camera 5 units
        /// along the view. Plugins always receive onMouseScroll. With the middle button held, each
        /// step changes movespeedpercent by 0.1 instead, with a floor of 0: a factor of 1 and three
        /// steps back give 0.7.
        /// </summary>
        private static void OnScroll(int delta)
        {
            SDL.SDL_GetMouseState(out int X, out int Y);
            if (!hitUI(X, Y))
            {
                System.Numerics.Vector3 forwardVector = new System.Numerics.Vector3(
                    (float)(Math.Sin(rotY) * Math.Cos(rotXZ)),
                    (float)(Math.Sin(rotXZ)),
                    (float)(Math.Cos(rotY) * Math.Cos(rotXZ))
                );
                if (mouseMiddleDown == false)
                {
                    CameraPosition += forwardVector * 5 * delta;
                }
            }
            PluginService.runEvent("onMouseScroll", delta);
            if (mouseMiddleDown == true)
            {
                movespeedpercent = Math.Max(movespeedpercent + delta / 10f, 0);
            }

        }


        /// <summary>
        /// Null arguments keep the current size. Unless quitting, the projection is rebuilt from
        /// the new aspect ratio (1920 by 1080 gives 1.78). The program is made current first so the
        /// uniform reaches it.
        /// </summary>
        public static void OnReshape(int? width = null, int? height = null)
        {
            Program.width = width ?? Program.width;
            Program.height = height ?? Program.height;
            program.Use();
            if (!quitting)
            {
                ProjMatrix = Matrix4.CreatePerspectiveFieldOfView(FOV, (float)Program.width / Program.height, 0.1f, 10000f);
                // Update the projection matrix to preserve the perspective
                program["projection_matrix"].SetValue(ProjMatrix);
            }

        }
        #endregion MAIN FUNCTION
    }
}
