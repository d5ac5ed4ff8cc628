/*
 * Builds and drives on-screen move, scale and rotate handles for the selected cubes. selectTool
 * loads a handle mesh and stores its vertex count in toolWeight. realTimeToolRender refills the
 * shared static vertex, normal, UV, colour, element and transparency lists with several
 * transformed copies of that mesh around Program.modelCenter. A picked element index in
 * selectedToolIndex is divided by toolWeight to find which copy was hit, and apply turns a mouse
 * drag on it into pending Program offset values. modify commits those values to the cubes through
 * Cube.matrixOffset and records undo and redo, and clearTool resets the state.
 */
using System;
using System.Collections.Generic;
using System.Numerics;

namespace OpenGLBrickPile
{
    class ToolService
    {
        /// <summary>
        /// These six lists are filled together by renderToolHandle, one entry per vertex, so index
        /// i in each list describes the same vertex; toolElements holds that vertex's running index
        /// across all handles.
        /// </summary>
        public static List<Vector3> toolVertices = new List<Vector3>();
        public static List<Vector3> toolNormals = new List<Vector3>();
        public static List<Vector2> toolUVs = new List<Vector2>();
        public static List<Vector3> toolColors = new List<Vector3>();
        public static List<int> toolElements = new List<int>();
        public static List<float> toolTransparencies = new List<float>();
        /// <summary>
        /// Vertex count of one handle mesh, used as the divisor that maps a picked element index to
        /// a handle number; 0 means no tool geometry is loaded, and apply, modify and
        /// realTimeToolRender then do nothing.
        /// </summary>
        public static int toolWeight = 0;

        /// <summary>
        /// Element index of the picked handle vertex, or -1 when nothing is picked; with -1 every
        /// handleIndex and squareIndex below comes out negative, so no handle matches.
        /// </summary>
        public static int selectedToolIndex = -1;
        /// <summary>
        /// Keeps the last chosen tool name even after clearTool blanks Program.selectedTool.
        /// </summary>
        public static string lastTool = "Positioner";

        public static int counter = 0;

        /// <summary>
        /// Grid step in world units for studSnap; values at or below 0.001 fall back to a 0.001
        /// step.
        /// </summary>
        public static float snapping = 1.0f;
        /// <summary>
        /// Step in degrees for angleSnap; values at or below 0.1 fall back to a 0.1 step.
        /// </summary>
        public static float anglesnapping = 15.0f;

        /// <summary>
        /// Does nothing unless at least one cube is selected. clearTool(true) drops the old
        /// geometry but keeps the pending offsets, so switching tools mid-edit does not lose a move
        /// or scale. Only the Positioner branch loads a second mesh and builds its lists right
        /// away; Scaler and Rotator leave the lists empty until realTimeToolRender runs.
        /// </summary>
        public static void selectTool(string toolName)
        {
            if (Cube.SelectedCubeUIDS.Count < 1)
                { return; }
            clearTool(true);
            Program.selectedTool = toolName;
            lastTool = toolName;

            if (toolName == "Positioner")
            {
                var ResultTriangles = Program.cookOBJ(Program.exePath+"positioner.obj", toolName).Item1;
                // Item1 holds one entry per vertex, so this count is the block size each handle
                // copy occupies in toolElements.
                toolWeight = ResultTriangles.Count;
                // The square mesh is read back from objRepo under Positioner_Square_Tris and
                // Positioner_Square_Norms by apply and realTimeToolRender.
                Program.cookOBJ(Program.exePath+"positionerSquare.obj", toolName+"_Square");
                realTimeToolRender();
            }
            if (toolName == "Scaler")
            {
                var ResultTriangles = Program.cookOBJ(Program.exePath+"scaler.obj", toolName).Item1;
                toolWeight = ResultTriangles.Count;
            }
            if (toolName == "Rotator")
            {
                var ResultTriangles = Program.cookOBJ(Program.exePath+"rotator.obj", toolName).Item1;
                toolWeight = ResultTriangles.Count;
            }
        }

        /// <summary>
        /// With changingTool false, the pending offsets return to identity (zero move, unit scale,
        /// zero rotation), which is the state hasDefaultBuildingValues tests for; with true they
        /// are kept.
        /// </summary>
        public static void clearTool(bool changingTool)
        {
            Program.selectedTool = "";
            toolWeight = 0;
            selectedToolIndex = -1;
            if (!changingTool)
            {
                Program.modelOffset = new Vector3(0, 0, 0);
                Program.modelScaleOffset = new Vector3(1, 1, 1);
                Program.modelRotationOffset = new Vector3(0, 0, 0);
            }
            
            toolVertices.Clear();
            toolNormals.Clear();
            toolUVs.Clear();
            toolColors.Clear();
            toolElements.Clear();
            toolTransparencies.Clear();
            // Runs after the lists are emptied, so the tool buffers and the CPU-side lists are
            // cleared together.
            Program.clearToolsVBO();
        }

        /// <summary>
        /// Empties the geometry lists but keeps the tool name, toolWeight, selection and buffers;
        /// realTimeToolRender calls it first so each rebuild starts from empty lists instead of
        /// appending to the previous frame.
        /// </summary>
        public static void refreshTool()
        {
            toolVertices.Clear();
            toolNormals.Clear();
            toolUVs.Clear();
            toolColors.Clear();
            toolElements.Clear();
            toolTransparencies.Clear();
        }

        /// <summary>
        /// Appends one transformed copy of a handle mesh to the shared lists. Because element
        /// indices start at the current toolVertices.Count, handles drawn in order with equal
        /// vertex counts occupy consecutive blocks, so handle n holds indices n*count to
        /// (n+1)*count-1, which is what the handleIndex division relies on. ResultNormals must hold
        /// one normal per vertex, or the normal list drifts out of step with the vertex list.
        /// </summary>
        static void renderToolHandle(List<Vector3> ResultTriangles, List<Vector3> ResultNormals, float r, float g, float b, Vector3? Rotation, Vector3? Offset, Vector3? multiScale, bool toolSelected, float defaultTransparency = 0.4f)
        {
            var handleRotation = Rotation ?? new Vector3(0, 0, 0);
            var counter = 0;
            int toffset = toolVertices.Count;
            int tcount = ResultTriangles.Count;

            // Handle size grows with camera distance so the handles keep a steady on-screen size;
            // a measured distance of 30 gives a scale of 2.
            float magn = magnitude.commonize(magnitude.vectorAbs(Program.CameraPosition - (Program.modelCenter + Program.modelOffset))) / 15;
            Vector3 handleScale = new Vector3(1, 1, 1) * magn;
            Matrix4x4 scaling = Matrix4x4.CreateScale(handleScale * (multiScale ?? Vector3.One));

            Matrix4x4 rotateMatrix = Matrix4x4.CreateRotationX(handleRotation.X * (float)Math.PI / 180) *
                                    Matrix4x4.CreateRotationZ(handleRotation.Z * (float)Math.PI / 180) *
                                    Matrix4x4.CreateRotationY(handleRotation.Y * (float)Math.PI / 180);
            Matrix4x4 translateMatrix = Matrix4x4.CreateTranslation((Offset ?? Vector3.Zero) + Program.modelCenter);

            // System.Numerics uses row vectors, so this product scales first, then rotates, then
            // translates the handle to its slot beside modelCenter.
            Matrix4x4 handleMatrix = scaling * rotateMatrix * translateMatrix;

            Matrix4x4 modelTM = Matrix4x4.CreateTranslation(-Program.modelCenter);
            Matrix4x4 modelRM = Matrix4x4.CreateRotationX(Program.modelRotation.X * (float)Math.PI / 180) *
                                Matrix4x4.CreateRotationZ(Program.modelRotation.Z * (float)Math.PI / 180) *
                                Matrix4x4.CreateRotationY(Program.modelRotation.Y * (float)Math.PI / 180) *
                                Matrix4x4.CreateRotationX(Program.modelRotationOffset.X * (float)Math.PI / 180) *
                                Matrix4x4.CreateRotationZ(Program.modelRotationOffset.Z * (float)Math.PI / 180) *
                                Matrix4x4.CreateRotationY(Program.modelRotationOffset.Y * (float)Math.PI / 180);

            Matrix4x4 modelTM2 = Matrix4x4.CreateTranslation(Program.modelCenter);

            // Then the placed handle is turned about modelCenter by the model rotation followed by
            // the pending rotation offset: move the centre to the origin, rotate, move back. The
            // handles therefore follow the model's orientation.
            handleMatrix *= modelTM * modelRM * modelTM2;

            foreach (Vector3 vertex in ResultTriangles)
            {
                var Vert = Vector3.Transform(vertex, handleMatrix);

                toolVertices.Add(Vert);
                // Every handle vertex gets UV (0,0).
                toolUVs.Add(new Vector2(0, 0));

                if (!toolSelected)
                {
                    toolColors.Add(new Vector3(r/255.0f, g/255.0f, b/255.0f));
                    toolTransparencies.Add(defaultTransparency);
                }
                else
                {
                    // The picked handle is drawn at doubled colour with transparency 0.2 instead
                    // of the default; a channel of 255 becomes 2.0 and 0 stays 0.
                    toolColors.Add(new Vector3(r*2/255.0f, g*2/255.0f, b*2/255.0f));
                    toolTransparencies.Add(0.2f);
                }
                
                toolElements.Add(toffset + counter);
                counter++;
            }

            foreach (Vector3 Normal in ResultNormals)
            {
                // TransformNormal ignores the translation part; the result is normalized again
                // because the scaling changes its length.
                var Norm = Vector3.TransformNormal(Normal, handleMatrix);
                Norm = Vector3.Normalize(Norm);
                toolNormals.Add(Norm);
            }
        }

        /// <summary>
        /// True once a handle element has been picked, that is, whenever selectedToolIndex is not
        /// -1.
        /// </summary>
        public static bool ToolIsSelected()
        {
            if (selectedToolIndex != -1)
                { return true; }
            return false;
        }

        /// <summary>
        /// True only when all three pending values are identity: zero offset, unit scale offset and
        /// zero rotation offset.
        /// </summary>
        public static bool hasDefaultBuildingValues()
        {
            if (Program.modelOffset != new Vector3(0, 0, 0) || Program.modelScaleOffset != new Vector3(1, 1, 1) || Program.modelRotationOffset != new Vector3(0, 0, 0))
                { return false; }
            return true;
        }

        /// <summary>
        /// Commits the pending transform of the active tool to the selected cubes and writes one
        /// history entry. Undo and redo lists share one six-slot layout: pivot, scale, offset
        /// delta, scale delta, rotation delta, group ids, with undo holding the negated delta.
        /// isLastAction is passed through to Cube.matrixOffset.
        /// </summary>
        public static void modify(bool isLastAction)
        {
            string groupIds = "";
            // Each id is prepended with a trailing comma, so groups 3 then 7 give "7,3,".
            foreach (var group in Cube.groupsSelected)
            {
                groupIds = group.ToString()+","+groupIds;
            }

            if (Program.selectedTool == "Positioner" && toolWeight != 0)
            {
                // Takes the absolute value of the component sum, averaged over three: an offset of
                // (30000,0,0) gives 10000, so nothing is committed or recorded.
                if ((Math.Abs(Program.modelOffset.X+Program.modelOffset.Y+Program.modelOffset.Z)/3) >= 10000)
                    { return; }

                Cube.matrixOffset(Cube.SelectedCubeUIDS, Program.modelCenter, null, Program.modelOffset - Program.originModelOffset, null, null, isLastAction);

                List<object> undo = new List<object>() { Program.modelCenter + Program.modelOffset, Vector3.One, Program.originModelOffset - Program.modelOffset, Vector3.Zero, Vector3.Zero, groupIds };
                List<object> redo = new List<object>() { Program.modelCenter, Vector3.One, Program.modelOffset - Program.originModelOffset, Vector3.Zero, Vector3.Zero, groupIds };

                HistoryService.writeHistory("History", Cube.SelectedCubeUIDS, "matrixOffset", undo, redo);
            }

            if (Program.selectedTool == "Scaler" && toolWeight != 0)
            {
                var oldModelScale = Program.modelScale;

                // The scale delta is the change in scale offset times the current scale, per
                // component; with scale 4 and a scale offset moving from 1 to 1.5 the X delta is
                // 2.
                Cube.matrixOffset(Cube.SelectedCubeUIDS, Program.modelCenter, Program.modelScale, Program.modelOffset - Program.originModelOffset, (Program.modelScaleOffset - Program.originScaleOffset) * Program.modelScale, null, isLastAction);
                List<object> undo = new List<object>() { Program.modelCenter + Program.modelOffset, oldModelScale * Program.modelScaleOffset, Program.originModelOffset - Program.modelOffset, (Program.originScaleOffset - Program.modelScaleOffset) * Program.modelScale, Vector3.Zero, groupIds };
                List<object> redo = new List<object>() { Program.modelCenter, oldModelScale, Program.modelOffset - Program.originModelOffset, (Program.modelScaleOffset - Program.originScaleOffset) * Program.modelScale, Vector3.Zero, groupIds };

                HistoryService.writeHistory("History", Cube.SelectedCubeUIDS, "matrixOffset", undo, redo);

                // The UIDs are copied before unselectObjects so the reselect works from a list
                // that does not depend on the selection being cleared.
                var selectedCubesUIDSCopy = new List<int>(Cube.SelectedCubeUIDS);
                Cube.unselectObjects();
                Cube.selectCube(selectedCubesUIDSCopy);
            }

            if (Program.selectedTool == "Rotator" && toolWeight != 0)
            {
                List<object> undo = new List<object>() { Program.modelCenter + Program.modelOffset, Vector3.One, Vector3.Zero, Vector3.Zero, Program.originRotationOffset - Program.modelRotationOffset, groupIds };
                List<object> redo = new List<object>() { Program.modelCenter + Program.modelOffset, Vector3.One, Vector3.Zero, Vector3.Zero, Program.modelRotationOffset - Program.originRotationOffset, groupIds };

                // Rotation pivots on the moved centre, modelCenter plus modelOffset, and this
                // branch also passes groupIds to matrixOffset.
                Cube.matrixOffset(Cube.SelectedCubeUIDS, Program.modelCenter + Program.modelOffset, null, null, null, Program.modelRotationOffset - Program.originRotationOffset, isLastAction, groupIds);

                HistoryService.writeHistory("History", Cube.SelectedCubeUIDS, "matrixOffset", undo, redo);
            }
        }

        /// <summary>
        /// Rounds up to the next multiple of the step, not to the nearest: with step 1, 2.3 gives 3
        /// and -2.3 gives -2.
        /// </summary>
        public static float studSnap(float num)
        {
            if (snapping <= 0.001)
                { return (float)Math.Ceiling((num/0.001f))*0.001f; }
            else
                { return (float)Math.Ceiling((num/snapping))*snapping; }
        }

        /// <summary>
        /// Same round-up rule in degrees: with the default 15, 20 gives 30 and 15 stays 15.
        /// </summary>
        public static float angleSnap(float num)
        {
            if (anglesnapping <= 0.1)
                { return (float)Math.Ceiling((num / 0.1f)) * 0.1f; }
            else
                { return (float)Math.Ceiling((num / anglesnapping)) * anglesnapping; }
        }

        /// <summary>
        /// Called with the drag start (xO, yO), the current pointer (x, y) and values captured when
        /// the drag began, so each call rebuilds the pending offset from those starting values
        /// rather than adding to the previous result.
        /// </summary>
        public static void apply(int xO, int yO, int x, int y, Vector3 OriginOffset, Vector3 OriginScaleOffset, Vector3 OriginRotationOffset, Vector3 OriginCamera)
        {
            if (Program.selectedTool == "Positioner" && toolWeight != 0)
            {
                Vector3 startRay = Program.pointToRealWorld(xO, yO);
                Vector3 currentRay = Program.pointToRealWorld(x, y);

                // Screen rays are scaled by the camera-to-model distance so a pointer drag maps to
                // a world distance at the model's depth.
                float scaler = (float)magnitude.from3D(Program.CameraPosition, Program.modelCenter + Program.modelOffset);

                // Decimal Floor rounds toward negative infinity, so an index of -1 gives -1 rather
                // than the 0 that integer division would give; square picks (indices at or past
                // 6*toolWeight) give 6 or more and match no arrow.
                int handleIndex = (int)Math.Floor((decimal)selectedToolIndex / (decimal)toolWeight);
                var squareWeight = objRepo.Repository["Positioner_Square_Tris"];
                // Squares are drawn after the six arrows, so their indices start at 6*toolWeight.
                // With toolWeight 100 and 30 square vertices, index 650 gives square 1, while an
                // arrow index such as 250 gives floor(-350/30) = -12 and matches no square.
                int squareIndex = (int)Math.Floor((decimal)(selectedToolIndex - (toolWeight * 6)) / (decimal)squareWeight.Count);

                float xx = studSnap((currentRay * scaler).X - (startRay * scaler).X + OriginCamera.X);
                float yy = studSnap((currentRay * scaler).Y - (startRay * scaler).Y + OriginCamera.Y);
                float zz = studSnap((currentRay * scaler).Z - (startRay * scaler).Z + OriginCamera.Z);

                Vector3 RotateVector = Program.modelRotation+Program.modelRotationOffset;
                Matrix4x4 rotationMatrix = Matrix4x4.CreateRotationX(RotateVector.X * (float)Math.PI / 180) *
                                            Matrix4x4.CreateRotationZ(RotateVector.Z * (float)Math.PI / 180) *
                                            Matrix4x4.CreateRotationY(RotateVector.Y * (float)Math.PI / 180);
                // Same as rotationMatrix but with Y negated; the drag is taken through it into the
                // model's local axes, constrained there, then turned back by rotationMatrix.
                Matrix4x4 toModelFrame = Matrix4x4.CreateRotationX(RotateVector.X * (float)Math.PI / 180)  *
                                        Matrix4x4.CreateRotationZ(RotateVector.Z * (float)Math.PI / 180) *
                                        Matrix4x4.CreateRotationY(-RotateVector.Y * (float)Math.PI / 180);


                Vector3 localDrag = Vector3.Transform((new Vector3(xx, yy, zz)), toModelFrame);

                // Square 0 moves in local X and Y, square 1 in X and Z, square 2 in Y and Z; at
                // most one square or arrow branch can match a given index.
                if (squareIndex == 0)
                    { Program.modelOffset = OriginOffset + Vector3.Transform((new Vector3((localDrag.X), (localDrag.Y), 0)), rotationMatrix); }
                else if (squareIndex == 1)
                    { Program.modelOffset = OriginOffset + Vector3.Transform((new Vector3((localDrag.X), 0, (localDrag.Z))), rotationMatrix); }
                else if (squareIndex == 2)
                    { Program.modelOffset = OriginOffset + Vector3.Transform((new Vector3(0, (localDrag.Y), (localDrag.Z))), rotationMatrix); }
                
                // Arrow pairs (0,1), (2,3) and (4,5) are the +/- ends of the local X, Y and Z
                // axes, and both ends move along the same axis.
                if (handleIndex == 0 || handleIndex == 1)
                    { Program.modelOffset = OriginOffset + Vector3.Transform((new Vector3((localDrag.X), 0, 0)), rotationMatrix); }
                if (handleIndex == 2 || handleIndex == 3)
                    { Program.modelOffset = OriginOffset + Vector3.Transform((new Vector3(0, (localDrag.Y), 0)), rotationMatrix); }
                if (handleIndex == 4 || handleIndex == 5)
                    { Program.modelOffset = OriginOffset + Vector3.Transform((new Vector3(0, 0, (localDrag.Z))), rotationMatrix); }
            }
            else if (Program.selectedTool == "Scaler" && toolWeight != 0)
            {
                Vector3 startRay = Program.pointToRealWorld(xO, yO);
                Vector3 currentRay = Program.pointToRealWorld(x, y);

                float scaler = (float)magnitude.from3D(Program.CameraPosition, Program.modelCenter + Program.modelOffset);

                int handleIndex = (int)Math.Floor((decimal)selectedToolIndex / (decimal)toolWeight);

                float xx = studSnap((currentRay * scaler).X - (startRay * scaler).X + OriginCamera.X);
                float yy = studSnap((currentRay * scaler).Y - (startRay * scaler).Y + OriginCamera.Y);
                float zz = studSnap((currentRay * scaler).Z - (startRay * scaler).Z + OriginCamera.Z);

                Vector3 RotateVector = Program.modelRotation+Program.modelRotationOffset;
                Matrix4x4 rotationMatrix = Matrix4x4.CreateRotationX(RotateVector.X * (float)Math.PI / 180) *
                                            Matrix4x4.CreateRotationZ(RotateVector.Z * (float)Math.PI / 180) *
                                            Matrix4x4.CreateRotationY(RotateVector.Y * (float)Math.PI / 180);
                Matrix4x4 toModelFrame = Matrix4x4.CreateRotationX(RotateVector.X * (float)Math.PI / 180)  *
                                        Matrix4x4.CreateRotationZ(RotateVector.Z * (float)Math.PI / 180) *
                                        Matrix4x4.CreateRotationY(-RotateVector.Y * (float)Math.PI / 180);

                Vector3 localDrag = Vector3.Transform((new Vector3(xx, yy, zz)), toModelFrame);

                // Zero components are raised to 0.0001 so the divisions below stay finite.
                Vector3 scale = Program.modelScale;
                if (scale.X == 0)
                    { scale.X = 0.0001f; }
                if (scale.Y == 0)
                    { scale.Y = 0.0001f; }
                if (scale.Z == 0)
                    { scale.Z = 0.0001f; }

                var scaleChange = new Vector3(0, 0, 0);
                var ctrlDown = KeyboardService.isKeyDown("Left Ctrl");
                // A lone selection of UID 0 forces the symmetric ctrl mode and sets
                // Program.AgroupIsSelected, which then switches the branches below to uniform
                // scaling.
                if (Cube.SelectedCubeUIDS.Count == 1 && Cube.SelectedCubeUIDS[0] == 0)
                {
                    ctrlDown = true;
                    Program.AgroupIsSelected = true;
                }
                if (handleIndex == 0)
                {
                    // Dividing by the current scale turns a world drag into scale-offset units: a
                    // 2-unit drag with scale.X 4 gives 0.5. A single cube with no groups scales
                    // only the dragged axis; otherwise all three axes change together.
                    if (Cube.SelectedCubeUIDS.Count <= 1 && Cube.groupsSelected.Count == 0 && !Program.AgroupIsSelected)
                        { scaleChange = new Vector3(localDrag.X / scale.X , 0, 0); }
                    else
                        { scaleChange = new Vector3(localDrag.X / scale.X, localDrag.X / scale.X, localDrag.X / scale.X); }
                    // Without Ctrl the opposite face stays put and the centre follows the dragged
                    // face; with Ctrl both faces move, so the change is doubled and the offset is
                    // not touched.
                    if (!ctrlDown)
                    {
                        Program.modelScaleOffset = OriginScaleOffset + scaleChange;
                        // For example scale.X 4 and a scale offset rise of 0.5 gives a 2-unit
                        // growth, so the centre shifts 1 unit toward the dragged face.
                        float diff = (Program.modelScaleOffset.X - OriginScaleOffset.X) * scale.X / 2;
                        Program.modelOffset = OriginOffset + Vector3.Transform(new Vector3(diff, 0, 0), rotationMatrix);
                    }
                    else
                        { Program.modelScaleOffset = OriginScaleOffset + (scaleChange*2); }
                }
                if (handleIndex == 1)
                {
                    if (Cube.SelectedCubeUIDS.Count <= 1 && Cube.groupsSelected.Count == 0 && !Program.AgroupIsSelected)
                        { scaleChange = new Vector3(localDrag.X / scale.X , 0, 0); }
                    else
                        { scaleChange = new Vector3(localDrag.X / scale.X, localDrag.X / scale.X, localDrag.X / scale.X); }
                    if (!ctrlDown)
                    {
                        // The negative-side handle subtracts the change, so dragging toward -X
                        // grows the box: localDrag.X -2 with scale 4 gives +0.5 scale offset, diff
                        // 1, and the centre moves 1 unit toward -X.
                        Program.modelScaleOffset = OriginScaleOffset - scaleChange;
                        float diff = (Program.modelScaleOffset.X - OriginScaleOffset.X) * scale.X / 2;
                        Program.modelOffset = OriginOffset - Vector3.Transform(new Vector3(diff, 0, 0), rotationMatrix);
                    }
                    else
                        { Program.modelScaleOffset = OriginScaleOffset - (scaleChange*2); }
                }
                if (handleIndex == 2)
                {
                    if (Cube.SelectedCubeUIDS.Count <= 1 && Cube.groupsSelected.Count == 0 && !Program.AgroupIsSelected)
                        { scaleChange = new Vector3(0, localDrag.Y / scale.Y, 0); }
                    else
                        { scaleChange = new Vector3(localDrag.Y / scale.Y, localDrag.Y / scale.Y, localDrag.Y / scale.Y); }
                    if (!ctrlDown)
                    {
                        Program.modelScaleOffset = OriginScaleOffset + scaleChange;
                        float diff = (Program.modelScaleOffset.Y - OriginScaleOffset.Y) * scale.Y / 2;
                        Program.modelOffset = OriginOffset + Vector3.Transform(new Vector3(0, diff, 0), rotationMatrix);
                    }
                    else
                        { Program.modelScaleOffset = OriginScaleOffset + (scaleChange*2); }
                }
                if (handleIndex == 3)
                {
                    if (Cube.SelectedCubeUIDS.Count <= 1 && Cube.groupsSelected.Count == 0 && !Program.AgroupIsSelected)
                        { scaleChange = new Vector3(0, localDrag.Y / scale.Y, 0); }
                    else
                        { scaleChange = new Vector3(localDrag.Y / scale.Y, localDrag.Y / scale.Y, localDrag.Y / scale.Y); }
                    if (!ctrlDown)
                    {
                        // Same mirrored rule as handle 1, on the Y axis.
                        Program.modelScaleOffset = OriginScaleOffset - (scaleChange);
                        float diff = (Program.modelScaleOffset.Y - OriginScaleOffset.Y) * scale.Y / 2;
                        Program.modelOffset = OriginOffset - Vector3.Transform(new Vector3(0, diff, 0), rotationMatrix);
                    }
                    else
                        { Program.modelScaleOffset = OriginScaleOffset - (scaleChange*2); }
                }
                if (handleIndex == 4)
                {
                    if (Cube.SelectedCubeUIDS.Count <= 1 && Cube.groupsSelected.Count == 0 && !Program.AgroupIsSelected)
                        { scaleChange = new Vector3(0, 0, localDrag.Z / scale.Z); }
                    else
                        { scaleChange = new Vector3(localDrag.Z / scale.Z, localDrag.Z / scale.Z, localDrag.Z / scale.Z); }
                    if (!ctrlDown)
                    {
                        Program.modelScaleOffset = OriginScaleOffset + (scaleChange);
                        float diff = (Program.modelScaleOffset.Z - OriginScaleOffset.Z) * scale.Z / 2;
                        Program.modelOffset = OriginOffset + Vector3.Transform(new Vector3(0, 0, diff), rotationMatrix);
                    }
                    else
                        { Program.modelScaleOffset = OriginScaleOffset + (scaleChange*2); }
                }
                if (handleIndex == 5)
                {
                    if (Cube.SelectedCubeUIDS.Count <= 1 && Cube.groupsSelected.Count == 0 && !Program.AgroupIsSelected)
                        { scaleChange = new Vector3(0, 0, localDrag.Z / scale.Z); }
                    else
                        { scaleChange = new Vector3(localDrag.Z / scale.Z, localDrag.Z / scale.Z, localDrag.Z / scale.Z); }
                    if (!ctrlDown)
                    {
                        // Same mirrored rule as handle 1, on the Z axis.
                        Program.modelScaleOffset = OriginScaleOffset - (scaleChange);
                        float diff = (Program.modelScaleOffset.Z - OriginScaleOffset.Z) * scale.Z / 2;
                        Program.modelOffset = OriginOffset - Vector3.Transform(new Vector3(0, 0, diff), rotationMatrix);
                    }
                    else
                        { Program.modelScaleOffset = OriginScaleOffset - (scaleChange*2); }
                }
            }
            else if (Program.selectedTool == "Rotator" && toolWeight > 0)
            {
                Vector3 startRay = Program.pointToRealWorld(xO, yO);
                Vector3 currentRay = Program.pointToRealWorld(x, y);

                int handleIndex = (int)Math.Floor((decimal)selectedToolIndex / (decimal)toolWeight);

                // Only the horizontal pointer movement counts. (xO-x)/2 is integer division before
                // snapping: a 41-pixel move gives 20, which the default 15-degree step rounds up
                // to 30.
                float tX = angleSnap((xO-x)/2);

                // The angle is passed through magnitude.vectorFmod with 360 and applied on top of
                // Program.originRotationOffset; ring 0 subtracts about Y while rings 1 and 2 add
                // about X and Z.
                if (handleIndex == 0)
                    { Program.modelRotationOffset = Program.originRotationOffset - magnitude.vectorFmod(tX * Vector3.UnitY, 360); }
                if (handleIndex == 1)
                    { Program.modelRotationOffset = Program.originRotationOffset + magnitude.vectorFmod(tX * Vector3.UnitX, 360); }
                if (handleIndex == 2)
                    { Program.modelRotationOffset = Program.originRotationOffset + magnitude.vectorFmod(tX * Vector3.UnitZ, 360); }
            }
        }

        /// <summary>
        /// Rebuilds the handle geometry for the current tool from scratch on every call, marking
        /// the picked handle, and does nothing while toolWeight is 0.
        /// </summary>
        public static void realTimeToolRender()
        {
            if (Program.selectedTool == "Positioner" && toolWeight > 0)
            {
                refreshTool();
                var ResultTriangles = objRepo.Repository["Positioner_Tris"];
                var ResultNormals = objRepo.Repository["Positioner_Norms"];
                var squareTris = objRepo.Repository["Positioner_Square_Tris"];
                var squareNorms = objRepo.Repository["Positioner_Square_Norms"];

                int handleIndex = (int)Math.Floor((decimal)selectedToolIndex / (decimal)toolWeight);

                // Each arrow sits at half the scaled model size along its axis, on a face of the
                // model's box: modelScale.X 4 with scale offset 1.5 places the +X arrow at 3. The
                // per-arrow rotation turns the one mesh toward that face.
                renderToolHandle(ResultTriangles, ResultNormals, 255, 0, 0, new Vector3(0, 0, 0), new Vector3(Program.modelScale.X * Program.modelScaleOffset.X / 2, 0, 0), null, handleIndex == 0);
                renderToolHandle(ResultTriangles, ResultNormals, 255, 0, 0, new Vector3(0, 180, 0), new Vector3(-Program.modelScale.X * Program.modelScaleOffset.X / 2, 0, 0), null, handleIndex == 1);
                renderToolHandle(ResultTriangles, ResultNormals, 0, 255, 0, new Vector3(0, 0, 90), new Vector3(0, Program.modelScale.Y * Program.modelScaleOffset.Y / 2, 0), null, handleIndex == 2);
                renderToolHandle(ResultTriangles, ResultNormals, 0, 255, 0, new Vector3(0, 0, -90), new Vector3(0, -Program.modelScale.Y * Program.modelScaleOffset.Y / 2, 0), null, handleIndex == 3);
                renderToolHandle(ResultTriangles, ResultNormals, 0, 0, 255, new Vector3(0, -90, 0), new Vector3(0, 0, Program.modelScale.Z * Program.modelScaleOffset.Z / 2), null, handleIndex == 4);
                renderToolHandle(ResultTriangles, ResultNormals, 0, 0, 255, new Vector3(0, 90, 0), new Vector3(0, 0, -Program.modelScale.Z * Program.modelScaleOffset.Z / 2), null, handleIndex == 5);

                // With selectedToolIndex -1 or an arrow picked this comes out negative, so no
                // square is highlighted.
                int squareIndex = (int)Math.Floor((decimal)(selectedToolIndex - (toolWeight * 6)) / (decimal)squareTris.Count);

                // Each square sits on the edge between two faces, drawn at 0.7 size with default
                // transparency 0.6; it is appended after the arrows, which is the index layout
                // apply assumes.
                var x = new Vector3(Program.modelScale.X * Program.modelScaleOffset.X / 2, Program.modelScale.Y * Program.modelScaleOffset.Y / 2, 0);
                var y = new Vector3(-Program.modelScale.X * Program.modelScaleOffset.X / 2, 0, Program.modelScale.Z * Program.modelScaleOffset.Z / 2);
                var z = new Vector3(0, Program.modelScale.Y * Program.modelScaleOffset.Y / 2, Program.modelScale.Z * Program.modelScaleOffset.Z / 2);
                renderToolHandle(squareTris, squareNorms, 255, 0, 0, new Vector3(0, 0, 0), x, new Vector3(0.7f, 0.7f, 0.7f), squareIndex == 0, 0.6f);
                renderToolHandle(squareTris, squareNorms, 0, 255, 0, new Vector3(-90, 0, 0), y, new Vector3(0.7f, 0.7f, 0.7f), squareIndex == 1, 0.6f);
                renderToolHandle(squareTris, squareNorms, 0, 0, 255, new Vector3(0, -90, 0), -z, new Vector3(0.7f, 0.7f, 0.7f), squareIndex == 2, 0.6f);
                // Runs only after all handles have been appended, so the tool buffers are cleared
                // once the lists are complete.
                Program.clearToolsVBO();
            }
            else if (Program.selectedTool == "Scaler" && toolWeight > 0)
            {
                refreshTool();
                var ResultTriangles = objRepo.Repository["Scaler_Tris"];
                var ResultNormals = objRepo.Repository["Scaler_Norms"];

                int handleIndex = (int)Math.Floor((decimal)selectedToolIndex / (decimal)toolWeight);

                // Scaler handles use the same slot order as the positioner arrows so apply reads
                // handleIndex the same way for both tools.
                renderToolHandle(ResultTriangles, ResultNormals, 255, 0, 0, new Vector3(0, 0, 0), new Vector3(Program.modelScale.X * Program.modelScaleOffset.X / 2, 0, 0), null, handleIndex == 0);
                renderToolHandle(ResultTriangles, ResultNormals, 255, 0, 0, new Vector3(0, 180, 0), new Vector3(-Program.modelScale.X * Program.modelScaleOffset.X / 2, 0, 0), null, handleIndex == 1);
                renderToolHandle(ResultTriangles, ResultNormals, 0, 255, 0, new Vector3(0, 0, 90), new Vector3(0, Program.modelScale.Y * Program.modelScaleOffset.Y / 2, 0), null, handleIndex == 2);
                renderToolHandle(ResultTriangles, ResultNormals, 0, 255, 0, new Vector3(0, 0, -90), new Vector3(0, -Program.modelScale.Y * Program.modelScaleOffset.Y / 2, 0), null, handleIndex == 3);
                renderToolHandle(ResultTriangles, ResultNormals, 0, 0, 255, new Vector3(0, -90, 0), new Vector3(0, 0, Program.modelScale.Z * Program.modelScaleOffset.Z / 2), null, handleIndex == 4);
                renderToolHandle(ResultTriangles, ResultNormals, 0, 0, 255, new Vector3(0, 90, 0), new Vector3(0, 0, -Program.modelScale.Z * Program.modelScaleOffset.Z / 2), null, handleIndex == 5);
                // Same buffer step as the positioner, after all six scaler handles.
                Program.clearToolsVBO();
            }
            else if (Program.selectedTool == "Rotator" && toolWeight > 0)
            {
                refreshTool();
                var ResultTriangles = objRepo.Repository["Rotator_Tris"];
                var ResultNormals = objRepo.Repository["Rotator_Norms"];

                int handleIndex = (int)Math.Floor((decimal)selectedToolIndex / (decimal)toolWeight);

                // Ring order here fixes handleIndex in apply: 0 turns about Y, 1 about X, 2 about Z.
                renderToolHandle(ResultTriangles, ResultNormals, 0, 255, 0, new Vector3(0, 0, 0), null, null, handleIndex == 0);
                renderToolHandle(ResultTriangles, ResultNormals, 0, 0, 255, new Vector3(0, 0, 90), null, null, handleIndex == 1);
                renderToolHandle(ResultTriangles, ResultNormals, 255, 0, 0, new Vector3(90, 0, 0), null, null, handleIndex == 2);
                // Rings are drawn at modelCenter with no offset, so only their rotation tells them
                // apart.
                Program.clearToolsVBO();
            }
        }
    }
}
