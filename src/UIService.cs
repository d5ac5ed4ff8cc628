/*
 * Draws two kinds of graphics with OpenGL: 3D brick scenes held in viewports, and flat 2D shapes
 * and text placed in window pixels. A Viewport collects per-vertex lists through add, which calls
 * createObject to load a mesh with Program.cookOBJ, bake its scale, rotation and position into the
 * vertices, and append colors, transparencies, indices, normals and UVs. updateVbos copies those
 * lists into GPU buffers, and draw renders them into a screen rectangle with the brick shader.
 * initialize must run first, since every draw uses the shader programs and stud texture it
 * creates. Text is rasterized with System.Drawing, uploaded by LoadTexture and cached by key in
 * the static dictionaries; the 2D draws flip y from top-down window coordinates to a bottom-up
 * projection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Numerics;
using OpenGL;
using System.Drawing;
using System.Drawing.Text;

namespace OpenGLBrickPile;

/// <summary>
/// All members are static, so the caches, viewports, shaders and texture are shared by every caller
/// in the program.
/// </summary>
class UIService
{

    /// <summary>
    /// Maps a cache key to a GL texture id. LoadTexture checks it before loading and adds to it
    /// after uploading, so each key is uploaded at most once.
    /// </summary>
    public static Dictionary<string, int> textureList = new();
    /// <summary>
    /// Pixel width and height of each rendered text, under the same key as textureList.
    /// CreateTextTexture reads both dictionaries on a cache hit, so the two must hold the same
    /// keys.
    /// </summary>
    public static Dictionary<string, Vector2> textSizes = new();
    public static int nextViewportId = 0;
    
    public static Dictionary<int,Viewport> viewports = new();
    /// <summary>
    /// CPU-side mesh for one 3D view, kept as parallel lists. draw reads only the VBO fields, so
    /// changes to the lists show up only after updateVbos has rebuilt the buffers.
    /// </summary>
    public class Viewport {
        public List<Vector3> Vertices = new();
        public List<Vector3> Normals = new();
        public List<Vector2> UVs = new();
        public List<Vector3> Colors = new();
        public List<int> Elements = new();
        public List<float> Transparencies = new();
        /// <summary>
        /// Set by updateVbos while it swaps buffers; draw returns at once while it is true.
        /// </summary>
        public bool renderPaused;
        public VBO<Vector3> VerticesVBO;
        public VBO<Vector3> NormalsVBO;
        public VBO<Vector3> ColorsVBO;
        public VBO<Vector2> UVsVBO;
        public VBO<int> ElementsVBO;
        public VBO<float> TransparenciesVBO;

        /// <summary>
        /// Builds the mesh path from Program.exePath plus the lowercased shape name, e.g. "Cube"
        /// becomes exePath + "cube.obj". Color channels are passed as 0–255 values and divided by
        /// 255 in createObject. Transparency ends up as alpha 1 − transparency in the fragment
        /// shader, so 0 is opaque. Returns this for chaining; the new part is not drawn until
        /// updateVbos runs.
        /// </summary>
        public Viewport add(string Shape, 
            Vector3 Position, 
            Vector3 Size, 
            Vector3 Rotation, 
            Color color, 
            float transparency)
        {
            UIService.createObject(Program.exePath + Shape.ToLower() +".obj", 
                "Part",
                Position, 
                Size, 
                Rotation,
                color.R,
                color.G, 
                color.B, 
                transparency, 
                this);
            return this;
        }

        /// <summary>
        /// Empties every list and then rebuilds the buffers, so the next draw issues a draw of zero
        /// indices and shows nothing.
        /// </summary>
        public Viewport clear()
        {
            Vertices.Clear();
            Normals.Clear();
            UVs.Clear();
            Elements.Clear();
            Colors.Clear();
            Transparencies.Clear();
            updateVbos();
            return this;
        }
        
        /// <summary>
        /// Disposes the old buffers (the ?. skips them on the first call, when none exist yet) and
        /// creates new ones from array snapshots of the lists. Every call re-uploads the whole
        /// mesh. The index buffer goes to the element array target, so renderLoop can bind it for
        /// DrawElements.
        /// </summary>
        public Viewport updateVbos()
        {
            renderPaused = true;
            VerticesVBO?.Dispose();
            NormalsVBO?.Dispose();
            ColorsVBO?.Dispose();
            UVsVBO?.Dispose();
            TransparenciesVBO?.Dispose();
            ElementsVBO?.Dispose();
            VerticesVBO = new VBO<Vector3>(Vertices.ToArray());
            UVsVBO = new VBO<Vector2>(UVs.ToArray());
            ColorsVBO = new VBO<Vector3>(Colors.ToArray());
            TransparenciesVBO = new VBO<float>(Transparencies.ToArray());
            NormalsVBO = new VBO<Vector3>(Normals.ToArray());
            ElementsVBO = new VBO<int>(Elements.ToArray(), BufferTarget.ElementArrayBuffer, BufferUsageHint.StaticDraw);
            renderPaused = false;
            return this;
        }
        /// <summary>
        /// Renders the mesh into the window rectangle between (x, y) and (x2, y2). These are
        /// top-left-origin pixel corners and may be given in any order, since only their minimums
        /// and absolute differences are used.
        /// </summary>
        public void draw(
            float x,
            float y,
            float x2,
            float y2,
            Vector3 CameraPosition,
            Vector3 LookAt,
            Vector3 LightDirection
            )
        {

            if (renderPaused)
            {
                return;
            }
            
            // View and projection matrices
            Matrix4 view = Matrix4.LookAt(CameraPosition, LookAt, Vector3.UnitY);
            // Vertical field of view of 1.5 radians (about 86 degrees), with near and far planes
            // at 0.1 and 100. The aspect ratio is width over height, e.g. an 800 by 600 rectangle
            // gives 1.333.
            Matrix4 projection =
                Matrix4.CreatePerspectiveFieldOfView(1.5f, Math.Abs(x2 - x) / (float)Math.Abs(y2 - y), 0.1f, 100.0f);
            
            // Setup viewport
            int viewportX = (int)Math.Min(x,x2);
            int viewportY = (int)Math.Min(y,y2);
            int viewportWidth = (int)Math.Abs(x2-x);
            int viewportHeight = (int)Math.Abs(y2-y);
            // GL places viewports from the bottom-left corner, so the top edge is flipped. With
            // Program.height 720, a top of 100 and a height of 200, the lower edge lands at 720 −
            // 100 − 200 = 420.
            Gl.Viewport(viewportX, Program.height - viewportY - viewportHeight, viewportWidth, viewportHeight);

            // Use the shader program and set matrices
            Gl.UseProgram(UIService.shaderProgram);
            // The fragment shader multiplies each color by this texture at the vertex UVs.
            // Vertices given UV (0,0) all take the color at that one texture corner.
            Gl.BindTexture(studTexture);
            UIService.shaderProgram["light_direction"].SetValue(LightDirection);
            UIService.shaderProgram["view_matrix"].SetValue(view);
            UIService.shaderProgram["projection_matrix"].SetValue(projection);
            // A rotation of zero is the identity, because createObject has already baked each
            // part's transform into its vertex positions.
            UIService.shaderProgram["model_matrix"].SetValue(Matrix4.CreateRotationX(0.0f));
            UIService.shaderProgram["enable_lighting"].SetValue(true);
            // A scale of 1,1 passes the stored UVs through unchanged.
            UIService.shaderProgram["uvScale"].SetValue(new Vector2(1f, 1f));

            // Bind VBOs to the shaders
            Gl.BindBufferToShaderAttribute(VerticesVBO, UIService.shaderProgram, "vertexPosition");
            Gl.BindBufferToShaderAttribute(UVsVBO, UIService.shaderProgram, "vertexUV");
            Gl.BindBufferToShaderAttribute(ColorsVBO, UIService.shaderProgram, "vertexColor");
            Gl.BindBufferToShaderAttribute(TransparenciesVBO, UIService.shaderProgram, "vertexTransparency");
            Gl.BindBufferToShaderAttribute(NormalsVBO, UIService.shaderProgram, "vertexNormal");

            // Render
            renderLoop();
            // Unbinds the stud texture and restores the full-window viewport, so 2D drawing that
            // follows covers the whole window again.
            Gl.BindTexture(TextureTarget.Texture2D, 0);
            Gl.Viewport(0,0,Program.width, Program.height);
        }
     

        /// <summary>
        /// Draws every stored index as triangles in one call, so each three consecutive indices
        /// form one triangle. Depth writes are on only for this call and are left off afterwards;
        /// code that needs depth writes later must enable them itself. Unbinding the array buffer
        /// also lets the 2D draws pass client-memory pointers.
        /// </summary>
        public void renderLoop()
        {
            Gl.BindBuffer(ElementsVBO);
            
            // Enable depth mask
            Gl.DepthMask(true);

            // Render scene using Gl
            Gl.DrawElements(BeginMode.Triangles, ElementsVBO.Count, DrawElementsType.UnsignedInt, IntPtr.Zero);

            // Disable depth mask
            Gl.DepthMask(false);

            // Unbind buffers
            Gl.BindBuffer(BufferTarget.ElementArrayBuffer, 0);
            Gl.BindBuffer(BufferTarget.ArrayBuffer, 0);
        }
    }



    /// <summary>
    /// A path not starting with "#" sets shape to its file name, e.g. ".../cube.obj" gives "cube".
    /// That is the only case that takes the cube UV branch. A "#" name leaves shape empty and uses
    /// brickName as both name and icon for Program.cookOBJ.
    /// </summary>
    private static void createObject(string obj, string brickName, Vector3 Position, Vector3 Size, Vector3 Orientation, float r, float g, float b, float Transparency, Viewport viewport)
    {
        string shape = "";
        string icon = "";
        string name = "WebModel";
        if (!obj.StartsWith("#"))
        {
            shape = Path.GetFileNameWithoutExtension(obj);
            name = obj;
        }
        else
        {
            icon = brickName;
            name = brickName;
        }

        
        var (vertices, normals) = Program.cookOBJ(
            obj, name, icon);
        
        Matrix4x4 scale = Matrix4x4.CreateScale(Size);
        // Angles are in degrees, e.g. 90 becomes π/2. System.Numerics multiplies row vectors from
        // the left, so the order is: scale, then rotate about X, then Z, then Y, then translate.
        Matrix4x4 rotation = Matrix4x4.CreateRotationX(Orientation.X * (float)Math.PI / 180) * 
                             Matrix4x4.CreateRotationZ(Orientation.Z * (float)Math.PI / 180) * 
                             Matrix4x4.CreateRotationY(Orientation.Y * (float)Math.PI / 180);
        Matrix4x4 translation = Matrix4x4.CreateTranslation(Position);
        Matrix4x4 t = scale * rotation * translation;
        int c = 0;
        // Index of the first vertex this call adds. Every vertex gets its own index offset + c,
        // with no sharing. For example, a second 36-vertex part added after a first one gets
        // indices 36 to 71.
        int offset = viewport.Vertices.Count;
        foreach (Vector3 vertex in vertices)
        {
            Vector3 tVertex = Vector3.Transform(vertex, t);
            viewport.Vertices.Add(tVertex);
            // r, g and b are floats, so the division is not truncated; 255 becomes 1.0 and 128
            // about 0.502.
            viewport.Colors.Add(new Vector3(r/255, g/255, b/255));
            viewport.Transparencies.Add(Transparency);
            viewport.Elements.Add(offset+c);
            c++;
        }

        // UVs are appended once per normal rather than once per vertex, so the UV list grows with
        // the normals list.
        c = 0;
        foreach (Vector3 normal in normals)
        {
            // Normals take the inverse transpose of scale and rotation, up to length: the scale by
            // the products of the other two sizes keeps them upright on a stretched slope.
            // Normalizing again undoes the length change.
            Vector3 tnormal = Vector3.TransformNormal(normal, Matrix4x4.CreateScale(Size.Y * Size.Z, Size.X * Size.Z, Size.X * Size.Y) * rotation);
            tnormal = Vector3.Normalize(tnormal);
            viewport.Normals.Add(tnormal);

            //fixed unholy way to do UVs
            int p = (((int)Math.Floor(((float)c / 6)))) % 6;
            if (shape == "cube" && p == 0)
            {
                // Position within the group of six, which picks one corner. U runs up to Size.X
                // and V up to Size.Z, so a part 2 wide and 3 deep gets UVs up to (2, 3). Texture
                // coordinates therefore grow with the part's size.
                int ce = c % 6;
                if (ce == 0)
                {
                    viewport.UVs.Add(new Vector2(1 * Size.X, 0));
                }
                else if (ce == 1)
                {
                    viewport.UVs.Add(new Vector2(0, 0));
                }
                else if (ce == 2)
                {
                    viewport.UVs.Add(new Vector2(1 * Size.X, 1 * Size.Z));
                }
                else if (ce == 3)
                {
                    viewport.UVs.Add(new Vector2(0, 0));
                }
                else if (ce == 4)
                {
                    viewport.UVs.Add(new Vector2(0, 1 * Size.Z));
                }
                else if (ce == 5)
                {
                    viewport.UVs.Add(new Vector2(1 * Size.X, 1 * Size.Z));
                }
            }
            else
            {
                // Every other normal, and every normal of a non-cube shape, gets UV (0,0).
                viewport.UVs.Add(new Vector2(0, 0));
            }

            c++;
        }
    }

    // Shader program for UI and Brick
    private static ShaderProgram UIshaderProgram;
    /// <summary>
    /// Brick shader, used by Viewport.draw. UIshaderProgram above serves the 2D draws.
    /// </summary>
    private static ShaderProgram shaderProgram;
    private static Texture studTexture;
    /// <summary>
    /// Needs a current GL context, since it compiles both programs and uploads PerStud.png from the
    /// executable's folder. The default light direction set here is overwritten by each
    /// Viewport.draw.
    /// </summary>
    public static void initialize()
    {
        UIshaderProgram = new(uiVertexShader, uiFragShader);
        shaderProgram = new(VertexShader, FragmentShader);
        studTexture = new Texture(Program.exePath + "PerStud.png");
        shaderProgram["light_direction"].SetValue(new Vector3(-2, 4, 2));
    }

    /// <summary>
    /// Returns a texture id and a pixel size for the text. The key joins the text, color, font
    /// name, size and antialiasing flag, so any change in these makes a new texture. On a cache hit
    /// the method returns the stored id and size without rendering anything.
    /// </summary>
    public static (int,Vector2) CreateTextTexture(string text, string fontName, float fontSize, System.Drawing.Color textColor, bool antialiasing)
    {
        Vector2 returnSize;
        string id = text + textColor.ToString() + fontName + fontSize.ToString() + antialiasing.ToString();
        int returnInt;
        if (textureList.ContainsKey(id))
        {
            returnInt = textureList[id];
            returnSize = textSizes[id];
            return (returnInt, returnSize);
        }
        using Font font = new(fontName, fontSize);
        using System.Drawing.Bitmap measureBitmap = new(1, 1);
        Graphics graphics = Graphics.FromImage(measureBitmap);
        RectangleF layoutArea = new RectangleF(0, 0, 1000, 1000);
        using StringFormat stringFormat = new StringFormat();
        // One range over the whole string, so the measurement yields exactly one region; its
        // bounds are the text's ink box.
        CharacterRange[] characterRanges = new[] { new CharacterRange(0, text.Length) };
        stringFormat.SetMeasurableCharacterRanges(characterRanges);
        Region[] stringRegions = graphics.MeasureCharacterRanges(text, font, layoutArea, stringFormat);
        RectangleF boundingBox = stringRegions[0].GetBounds(graphics);
        foreach (Region region in stringRegions) region.Dispose();
        graphics.Dispose();

        // Rounded up to whole pixels, e.g. a width of 37.2 becomes 38.
        var textWidth = (int)Math.Ceiling(boundingBox.Width);
        var textHeight = (int)Math.Ceiling(boundingBox.Height);

        // An empty text measures 0 wide, and a bitmap needs at least one pixel each way.
        using System.Drawing.Bitmap bitmap = new(Math.Max(1, textWidth), Math.Max(1, textHeight), System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
        Graphics textGraphics = Graphics.FromImage(bitmap);
  
        // The same flag is passed on to LoadTexture, where it chooses linear or nearest texture
        // filtering to match.
        if (antialiasing)
        {
            textGraphics.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;
            textGraphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            textGraphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBilinear;
            textGraphics.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
            textGraphics.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceOver; 
            textGraphics.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality; 
        }
        else
        {
            textGraphics.TextRenderingHint = TextRenderingHint.SingleBitPerPixelGridFit;
            textGraphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.None;
            textGraphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor;
            textGraphics.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.None;
        }
        // Starts every pixel at alpha 0 so only the shadow and the glyphs are visible when the
        // texture is drawn.
        textGraphics.Clear(Color.Transparent);

        float offset = 1f;
        using (System.Drawing.Brush shadowBrush = new SolidBrush(Color.FromArgb(125, 0, 0, 0)))  // Semi-transparent black
        {
            // Subtracting the box's Left and Top moves the measured ink to pixel (0,0). The shadow
            // is drawn first, one pixel right and down in 125-alpha black, so the main text covers
            // it. For example, with Left 2.5 the shadow starts at x = −1.5 and the text at x =
            // −2.5.
            textGraphics.DrawString(text, font, shadowBrush, offset - boundingBox.Left, offset - boundingBox.Top);
        }

        // Draw the main text on top of the shadow
        using (System.Drawing.Brush mainBrush = new SolidBrush(textColor))
        {
            textGraphics.DrawString(text, font, mainBrush, -boundingBox.Left, -boundingBox.Top);
        }
        textGraphics.Dispose();
        byte[] imageData;
        using (var memoryStream = new MemoryStream())
        {
            // The bitmap is encoded as PNG bytes, which LoadTexture decodes again through its
            // byte-array path.
            bitmap.Save(memoryStream, System.Drawing.Imaging.ImageFormat.Png);
            imageData = memoryStream.ToArray();
        }
        // Stores the measured size, not the bitmap's clamped one, so empty text reports 0 by 0.
        // The same id is passed to LoadTexture, so textureList gets the matching key.
        textSizes.Add(id, new Vector2(textWidth, textHeight));
        int textureId = LoadTexture(imageData, id, antialiasing);
        return (textureId, textSizes[id]);
    }
    /// <summary>
    /// Any failure, including the null or empty check thrown inside the try, is caught and replaced
    /// by PerStud.Png. That file name is relative to the current working directory, not
    /// Program.exePath. An exception from that fallback load is not caught here.
    /// </summary>
    public static System.Drawing.Bitmap LoadBitmapFromByteArray( byte[] pngData)
    {
        try
        {
            if (pngData == null || pngData.Length == 0)
            {
                throw new ArgumentException("Byte array cannot be null or empty.", nameof(pngData));
            }

            // Create a MemoryStream from the byte array
            using (MemoryStream ms = new MemoryStream(pngData))
            using (System.Drawing.Image image = System.Drawing.Image.FromStream(ms))
            {
                // A copy of the image, which does not need the stream that is closed here
                return new System.Drawing.Bitmap(image);
            }
        }
        catch
        {
            return new System.Drawing.Bitmap("PerStud.Png");
        }
    }
    /// <summary>
    /// filePath may be a file path string or encoded image bytes. Any other type returns 0, which
    /// the 2D draws treat as no texture. The id only serves as the cache key and need not equal the
    /// path.
    /// </summary>
    public static int LoadTexture(object filePath, string id, bool hasantialiasing = false)
    {
        if (textureList.ContainsKey(id))
        {
            return textureList[id];
        }
        System.Drawing.Bitmap bitmap;

        // Handle either file path (string) or byte array
        if (filePath is string pathString)
        {
            bitmap = new System.Drawing.Bitmap(pathString);
        }
        else if (filePath is byte[] byteArray)
        {
            bitmap = LoadBitmapFromByteArray(byteArray);
        }
        else
        {
            return 0;
        }

        int width = bitmap.Width;
        int height = bitmap.Height;

        // Lock bits for faster pixel access under Gl
        var bitmapData = bitmap.LockBits(new System.Drawing.Rectangle(0, 0, bitmap.Width, bitmap.Height),
            System.Drawing.Imaging.ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppPArgb);

        // Generate Gl texture and upload pixel data
        uint textureId = Gl.GenTexture();
        // Binding leaves texture unit 0 pointing at the new texture until it is unbound below.
        Gl.BindTexture(TextureTarget.Texture2D, textureId);

        // Set texture parameters
        Gl.TexParameteri(TextureTarget.Texture2D, TextureParameterName.TextureWrapS, TextureParameter.ClampToEdge); // Texture wrapping
        Gl.TexParameteri(TextureTarget.Texture2D, TextureParameterName.TextureWrapT, TextureParameter.ClampToEdge);
        if (hasantialiasing)
        {
            Gl.TexParameteri(TextureTarget.Texture2D, TextureParameterName.TextureMinFilter, TextureParameter.Linear); // Texture filtering
            Gl.TexParameteri(TextureTarget.Texture2D, TextureParameterName.TextureMagFilter, TextureParameter.Linear);
        }
        else
        {
            Gl.TexParameteri(TextureTarget.Texture2D, TextureParameterName.TextureMinFilter, TextureParameter.Nearest); // Texture filtering
            Gl.TexParameteri(TextureTarget.Texture2D, TextureParameterName.TextureMagFilter, TextureParameter.Nearest);
        }

        // Upload texture data to Gl
        Gl.TexImage2D(TextureTarget.Texture2D, 0, PixelInternalFormat.Rgba, width, height, 0, 
            OpenGL.PixelFormat.Bgra, PixelType.UnsignedByte, bitmapData.Scan0);

        // Generate mipmaps
        Gl.GenerateMipmap(GenerateMipmapTarget.Texture2D);

        // Unbind texture
        Gl.BindTexture(TextureTarget.Texture2D, 0);

        // Unlock the bits from memory
        bitmap.UnlockBits(bitmapData);
        bitmap.Dispose();
    
        textureList.Add(id, (int)textureId);
        return (int)textureId;
    }
    // Draws a rectangle, optionally textured
    public static void DrawRectangle(float pX, float pY, float pX2, float pY2, Color color, int? textureId)
    {
        // Null or 0 both draw a plain colored rectangle.
        if (textureId == null)
        {
            textureId = 0;
        }
        // Converts top-down window y to the bottom-up projection, e.g. with height 720, y = 100
        // becomes 620.
        pY = Program.height - pY;
        pY2 = Program.height - pY2;
        uint textureIdCopy = (uint)textureId;
        float width = pX2 - pX;
        float height = pY - pY2;
        // The swaps leave pX on the left and pY as the top edge after the flip, so corners given
        // in any order produce the same quad with upright texture coordinates.
        if (width < 0)
        {
            float t = pX;
            pX = pX2;
            pX2 = t;
        }

        if (height < 0)
        {
            float t = pY;
            pY = pY2;
            pY2 = t;
        }

        unsafe{
            // Interleaved x, y, u, v per corner, giving a 16-byte stride. The attribute pointers
            // below read position at offset 0 and UV at offset 2 floats.
            float[] vertices =
            [
                pX, pY2, 0f, 1f,  // Bottom-left (position) / (texture coordinates)
                pX2, pY2, 1f, 1f,  // Bottom-right
                pX2, pY, 1f, 0f,   // Top-right
                pX, pY, 0f, 0f   // Top-left
            ];
            // Use the shader program
            Gl.UseProgram(UIshaderProgram);
            
            // Maps 0 to width and 0 to height in pixels onto clip space, with the origin at the
            // bottom-left.
            Matrix4 projectionMatrix = Matrix4.CreateOrthographicOffCenter(0, Program.width, 0, Program.height, -1, 1);
            int attribPosition = Gl.GetAttribLocation(UIshaderProgram.ProgramID, "aPos");
            int attribTexCoord = Gl.GetAttribLocation(UIshaderProgram.ProgramID, "aTexCoord");
            int uniformProjection = Gl.GetUniformLocation(UIshaderProgram.ProgramID, "projection_matrix");
            int uniformColor = Gl.GetUniformLocation(UIshaderProgram.ProgramID, "inputColor");
            int uniformUseTexture = Gl.GetUniformLocation(UIshaderProgram.ProgramID, "useTexture");

            // Check if uniforms and attributes are valid
            if (uniformProjection == -1 || uniformColor == -1 || attribPosition == -1 || uniformUseTexture == -1)
            {
                Console.WriteLine("Failed to find attributes/uniforms in the shader.");
                return;
            }
            
            // Set uniforms
            Gl.UniformMatrix4fv(uniformProjection, projectionMatrix);
            // The UI fragment shader multiplies the texture by this color, so white shows a
            // texture unchanged and the alpha fades it.
            Gl.Uniform4f(uniformColor, color.R / 255f, color.G / 255f, color.B / 255f, color.A / 255f);

            // Bind the texture
            if (textureIdCopy != 0)
            {
                Gl.Uniform1i(uniformUseTexture, 1);
                Gl.BindTexture(TextureTarget.Texture2D, textureIdCopy);
            }
            else
            {
                Gl.Uniform1i(uniformUseTexture, 0);
            }

            Gl.EnableVertexAttribArray(attribPosition);
            Gl.EnableVertexAttribArray(attribTexCoord);
            // fixed pins the array so its address stays valid during the draw. With no buffer
            // bound to the array target, GL reads the vertices straight from this client memory.
            fixed (float* ptr = &vertices[0])
            {
                Gl.VertexAttribPointer(attribPosition, 2, VertexAttribPointerType.Float, false, 4 * sizeof(float), (IntPtr)ptr);
                Gl.VertexAttribPointer(attribTexCoord, 2, VertexAttribPointerType.Float, false, 4 * sizeof(float), (IntPtr)(ptr + 2));
                // Four corners in the order bottom-left, bottom-right, top-right, top-left fan
                // into two triangles.
                Gl.DrawArrays(BeginMode.TriangleFan, 0, 4);
            }
            Gl.DisableVertexAttribArray(attribPosition);
            Gl.DisableVertexAttribArray(attribTexCoord);
            
            // Unbind the texture
            if (textureIdCopy != 0)
            {
                Gl.BindTexture(TextureTarget.Texture2D, 0);
            }
        }
    }

    /// <summary>
    /// Returns the text's pixel size. anchorPoint sets which point lands on (pX, pY): 2 the
    /// top-right, 3 the bottom-left, 4 the bottom-right, 5 the center, and any other value the
    /// top-left. In the flipped y, adding size.Y moves the quad up. For center anchoring, a 37 by
    /// 15 text shifts by ceil(18.5) = 19 left and ceil(7.5) = 8 up.
    /// </summary>
    public static Vector2 DrawText(string text, float pX, float pY, float fontSize, Color color, int anchorPoint, string fontName, bool antialiasing)
    {

        var textureDetails = CreateTextTexture(text, fontName, fontSize, color, antialiasing);
        int textureId = textureDetails.Item1;
        Vector2 size = textureDetails.Item2;
        float nX2 = pX + size.X;
        float nY2 = pY + size.Y;
        pY = Program.height - pY;
        nY2 = Program.height - nY2;
        if (anchorPoint == 2)
        {
            pX -= size.X;
            nX2 -= size.X;
        }
        if (anchorPoint == 3)
        {
            pY += size.Y;
            nY2 += size.Y;
        }
        if (anchorPoint == 4)
        {
            pY += size.Y;
            nY2 += size.Y;
            pX -= size.X;
            nX2 -= size.X;
        } if (anchorPoint == 5)
        {
            pX -= (int)Math.Ceiling(size.X / 2);
            nX2 -= (int)Math.Ceiling(size.X / 2);
            pY += (int)Math.Ceiling(size.Y / 2);
            nY2 += (int)Math.Ceiling(size.Y / 2);
        }

        float width = nX2 - pX;
        float height = pY - nY2;
        if (width < 0)
        {
            float t = pX;
            pX = nX2;
            nX2 = t;
        }

        if (height < 0)
        {
            float t = pY;
            pY = nY2;
            nY2 = t;
         
        }
        unsafe{
            float[] vertices =
            [
                pX, nY2, 0f, 1f,  // Bottom-left (position) / (texture coordinates)
                nX2, nY2, 1f, 1f,  // Bottom-right
                nX2, pY, 1f, 0f,   // Top-right
                pX, pY, 0f, 0f   // Top-left
            ];
            // Use the shader program
            Gl.UseProgram(UIshaderProgram);

            Matrix4 projectionMatrix = Matrix4.CreateOrthographicOffCenter(0, Program.width, 0, Program.height, -1, 1);
            int attribPosition = Gl.GetAttribLocation(UIshaderProgram.ProgramID, "aPos");
            int attribTexCoord = Gl.GetAttribLocation(UIshaderProgram.ProgramID, "aTexCoord");
            int uniformProjection = Gl.GetUniformLocation(UIshaderProgram.ProgramID, "projection_matrix");
            int uniformColor = Gl.GetUniformLocation(UIshaderProgram.ProgramID, "inputColor");
            int uniformUseTexture = Gl.GetUniformLocation(UIshaderProgram.ProgramID, "useTexture");

            // Check if uniforms and attributes are valid
            if (uniformProjection == -1 || uniformColor == -1 || attribPosition == -1 || uniformUseTexture == -1)
            {
                Console.WriteLine("Failed to find attributes/uniforms in the shader.");
                // The size is returned even when the shader lookup fails and nothing is drawn.
                return size;
            }

            // Set uniforms
            Gl.UniformMatrix4fv(uniformProjection, projectionMatrix);
            Gl.Uniform4f(uniformColor, color.R / 255f, color.G / 255f, color.B / 255f, color.A / 255f);

            // Bind the texture
            if (textureId != 0)
            {
                Gl.Uniform1i(uniformUseTexture, 1);
                Gl.BindTexture(TextureTarget.Texture2D, (uint)textureId);
            }
            else
            {
                Gl.Uniform1i(uniformUseTexture, 0);
            }

            Gl.EnableVertexAttribArray(attribPosition);
            Gl.EnableVertexAttribArray(attribTexCoord);
            fixed (float* ptr = &vertices[0])
            {
                Gl.VertexAttribPointer(attribPosition, 2, VertexAttribPointerType.Float, false, 4 * sizeof(float), (IntPtr)ptr);
                Gl.VertexAttribPointer(attribTexCoord, 2, VertexAttribPointerType.Float, false, 4 * sizeof(float), (IntPtr)(ptr + 2));
                Gl.DrawArrays(BeginMode.TriangleFan, 0, 4);
            }
            Gl.DisableVertexAttribArray(attribPosition);
            Gl.DisableVertexAttribArray(attribTexCoord);

            // Unbind the texture
            if (textureId != 0)
            {
                Gl.BindTexture(TextureTarget.Texture2D, 0);
            }
        }
     
        return size;
    }

    /// <summary>
    /// Fills an ellipse inscribed in the rectangle, approximated by segments edges. The array holds
    /// the center plus segments + 1 rim points; the last rim point repeats the first at angle 2π
    /// and closes the fan. For example, 4 segments give 6 points and a diamond. Points start at the
    /// rightmost rim point and run counterclockwise in the flipped coordinates.
    /// </summary>
    public static unsafe void DrawPolygon(float posX, float posY, float posX2, float posY2, Color color, int segments)
    {
        posY = Program.height - posY;
        posY2 = Program.height - posY2;
        float[] vertices = new float[2 * (segments + 2)];
        float centerX = (posX + posX2) / 2f;
        float centerY = (posY + posY2) / 2f;
        float radiusX = Math.Abs(posX2 - posX) / 2f;
        float radiusY = Math.Abs(posY2 - posY) / 2f;

        float angleStep = 2 * MathF.PI / segments;

        vertices[0] = centerX;
        vertices[1] = centerY;

        for (int i = 0; i <= segments; i++)
        {
            float angle = i * angleStep;
            float x = centerX + radiusX * (float)Math.Cos(angle);
            float y = centerY + radiusY * (float)Math.Sin(angle);

            vertices[2 * (i + 1)] = x;
            vertices[2 * (i + 1) + 1] = y;
        }

        Gl.UseProgram(UIshaderProgram);

        int attribPosition = Gl.GetAttribLocation(UIshaderProgram.ProgramID, "aPos");

        int uniformProjection = Gl.GetUniformLocation(UIshaderProgram.ProgramID, "projection_matrix");
        int uniformColor = Gl.GetUniformLocation(UIshaderProgram.ProgramID, "inputColor");
        int uniformUseTexture = Gl.GetUniformLocation(UIshaderProgram.ProgramID, "useTexture");

        // Check if uniforms and attributes are valid
        if (uniformProjection == -1 || uniformColor == -1 || attribPosition == -1 || uniformUseTexture == -1)
        {
            Console.WriteLine("Failed to find attributes/uniforms in the shader.");
            return;
        }

        Matrix4 projectionMatrix = Matrix4.CreateOrthographicOffCenter(0, Program.width, 0, Program.height, -1, 1);

        Gl.UniformMatrix4fv(uniformProjection, projectionMatrix);

        Gl.Uniform4f(uniformColor, color.R / 255f, color.G / 255f, color.B / 255f, color.A / 255f);
        // No texture coordinates are supplied, so texturing is turned off for the shape.
        Gl.Uniform1i(uniformUseTexture, 0);

        Gl.EnableVertexAttribArray(attribPosition);
        fixed (float* ptr = &vertices[0])
        {
            Gl.VertexAttribPointer(attribPosition, 2, VertexAttribPointerType.Float, false, 2 * sizeof(float), (IntPtr)ptr);
            Gl.DrawArrays(BeginMode.TriangleFan, 0, segments + 2);
        }
        Gl.DisableVertexAttribArray(attribPosition);
    }
    /// <summary>
    /// Draws the segment as a quad of the given thickness centered on the line. The half-width
    /// offset is the unit direction turned 90 degrees. For example, (0,0) to (10,0) with thickness
    /// 4 gives an offset of (0,2) and corners (0,2), (0,−2), (10,−2) and (10,2).
    /// </summary>
    public static unsafe void DrawLine(float startX, float startY, float endX, float endY, Color color, int? textureId, float thickness)
    {
        startY = Program.height - startY;
        endY = Program.height - endY;
        // A null textureId becomes 0, meaning untextured.
        uint textureIdCopy = (uint)textureId.GetValueOrDefault();

        // Calculate direction vector
        float dirX = endX - startX;
        float dirY = endY - startY;

        // Normalize direction vector
        float length = MathF.Sqrt(dirX * dirX + dirY * dirY);
        // A zero-length line draws nothing.
        if (length == 0) return; // Avoid division by zero
        dirX /= length;
        dirY /= length;

        // Calculate perpendicular vector
        float perpX = -dirY * thickness / 2f;
        float perpY = dirX * thickness / 2f;

        // Define vertices for a rectangle (quad) representing the line with texture coordinates
        float[] vertices =
        {
            // Positions              // Texture Coordinates
            startX + perpX, startY + perpY, 0, 1,  // Top-left
            startX - perpX, startY - perpY, 0, 1,  // Bottom-left
            endX - perpX, endY - perpY, 0, 0, // Bottom-right
            endX + perpX, endY + perpY, 0, 0  // Top-right
        };

        // Set up Gl shader program
        Gl.UseProgram(UIshaderProgram);
        Matrix4 projectionMatrix = Matrix4.CreateOrthographicOffCenter(0, Program.width, 0, Program.height, -1, 1);
        int attribPosition = Gl.GetAttribLocation(UIshaderProgram.ProgramID, "aPos");
        int attribTexCoord = Gl.GetAttribLocation(UIshaderProgram.ProgramID, "aTexCoord");
        int uniformProjection = Gl.GetUniformLocation(UIshaderProgram.ProgramID, "projection_matrix");
        int uniformColor = Gl.GetUniformLocation(UIshaderProgram.ProgramID, "inputColor");
        int uniformUseTexture = Gl.GetUniformLocation(UIshaderProgram.ProgramID, "useTexture");

        // Check if uniforms and attributes are valid
        if (uniformProjection == -1 || uniformColor == -1 || attribPosition == -1 || uniformUseTexture == -1)
        {
            Console.WriteLine("Failed to find attributes/uniforms in the shader.");
            return;
        }

        // Set uniforms
        Gl.UniformMatrix4fv(uniformProjection, projectionMatrix);
        Gl.Uniform4f(uniformColor, color.R / 255f, color.G / 255f, color.B / 255f, color.A / 255f);

        // Bind the texture
        if (textureIdCopy != 0)
        {
            Gl.Uniform1i(uniformUseTexture, 1);
            Gl.BindTexture(TextureTarget.Texture2D, textureIdCopy);
        }
        else
        {
            Gl.Uniform1i(uniformUseTexture, 0);
        }

        // Enable vertex attributes
        Gl.EnableVertexAttribArray(attribPosition);
        Gl.EnableVertexAttribArray(attribTexCoord);

        fixed (float* ptr = &vertices[0])
        {
            Gl.VertexAttribPointer(attribPosition, 2, VertexAttribPointerType.Float, false, 4 * sizeof(float), (IntPtr)ptr);
            Gl.VertexAttribPointer(attribTexCoord, 2, VertexAttribPointerType.Float, false, 4 * sizeof(float), (IntPtr)(ptr + 2));
            Gl.DrawArrays(BeginMode.TriangleFan, 0, 4);
        }

        // Disable vertex attributes
        Gl.DisableVertexAttribArray(attribPosition);
        Gl.DisableVertexAttribArray(attribTexCoord);

        // Unbind texture if used
        if (textureIdCopy != 0)
        {
            Gl.BindTexture(TextureTarget.Texture2D, 0);
        }
    }

    /// <summary>
    /// The 2D draws look up aPos and projection_matrix by name; renaming either makes the lookup
    /// return −1, and those draws print a message and skip.
    /// </summary>
    public static string uiVertexShader = @"
#version 330 core
layout (location = 0) in vec2 aPos;      // Position of the vertex
layout (location = 1) in vec2 aTexCoord; // Texture coordinate of the vertex

out vec2 TexCoord;  // Pass the texture coordinates to the fragment shader

uniform mat4 projection_matrix;

void main()
{
    gl_Position = projection_matrix * vec4(aPos, 0.0, 1.0);
    TexCoord = aTexCoord;  // Pass texture coordinates
}

";

    /// <summary>
    /// useTexture and inputColor are set by each 2D draw. The texture1 sampler is never assigned,
    /// so it keeps the default unit 0, where the draws bind their textures.
    /// </summary>
    public static string uiFragShader = @"
#version 330 core
out vec4 FragColor;

in vec2 TexCoord;  // Texture coordinates from the vertex shader

uniform sampler2D texture1;  // The texture sampler
uniform vec4 inputColor;     // Input color for plain color or tinting
uniform bool useTexture;     // Boolean to determine if we should use a texture

void main()
{
    if (useTexture)
    {
        FragColor = texture(texture1, TexCoord) * inputColor;  // Texture color tinted by inputColor
    }
    else
    {
        FragColor = inputColor;  // Plain color
    }
}

";

    /// <summary>
    /// The attribute names must match the ones Viewport.draw binds. Normals are multiplied by
    /// model_matrix, which draw sets to the identity.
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

uniform mat4 projection_matrix;
uniform mat4 view_matrix;
uniform mat4 model_matrix;
uniform vec2 uvScale;

void main(void)
{
    uv = vertexUV * uvScale;

    color = vertexColor;
    transparency = vertexTransparency;
    
    // Transform normal using a matrix, ensuring the matrix functions are supported
    mat4 normalMatrix = model_matrix; // Use an identity matrix if inverse/transpose not supported
    normal = normalize((normalMatrix * vec4(vertexNormal, 0.0)).xyz);
    
    gl_Position = projection_matrix * view_matrix * model_matrix * vec4(vertexPosition, 1.0);
}
";

    /// <summary>
    /// Lighting runs from 0.5 (ambient only) to 1.5 for a face turned straight to the light, or
    /// stays at 1 when lighting is disabled. Alpha is 1 − transparency, e.g. 0.25 gives 0.75.
    /// </summary>
    public static string FragmentShader = @"
#version 330 core

uniform vec3 light_direction;
uniform sampler2D texSampler;
uniform bool enable_lighting;

in vec3 normal;
in vec2 uv;
in vec3 color;
in float transparency;

out vec4 fragment;

void main(void)
{
    vec3 norm = normalize(normal); // Ensure the normal is normalized
    vec3 lightDir = normalize(light_direction); // Ensure the light direction is normalized

    float diffuse = max(dot(norm, lightDir), 0.0);
    float ambient = 0.5;
    float lighting = (enable_lighting ? (ambient + diffuse) : 1.0);


    vec3 texColor = texture(texSampler, uv).xyz;
    fragment = vec4(color * lighting * texColor, 1.0 - transparency);
}
";
}
