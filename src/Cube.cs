/*
 * Keeps every part of the scene as a cubeTemplate in one list whose index is the part's uid, and
 * handles selection, transforms, property edits, deletion, clipboard copy and paste, and
 * duplication on that list. Each change is made on a copy of the struct and written back through
 * setCube, which marks the scene changed and raises plugin events. Geometry lives in Program's
 * shared quad buffers: applyOBJMatrix rebuilds a part's slot from the objRepo meshes, and callers
 * then upload it with the matching Program update call. Selected parts are drawn from the Moving*
 * overlay lists, which addFrontLineObject fills. Meanwhile their own slots are shifted by -99999
 * on each axis until unselectObjects rebuilds them at their stored positions.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Numerics;
using System.Drawing;
using TextCopy;

namespace OpenGLBrickPile
{
    /// <summary>
    /// All state and members are static, so there is one scene, one selection and one overlay for
    /// the whole program.
    /// </summary>
    internal class Cube {
        /// <summary>
        /// A template with unit size at the origin, colour 200,200,200, zero rotation and
        /// transparency, and LRange and GROUPID of -1.
        /// </summary>
        private static readonly cubeTemplate defaultCube = new cubeTemplate() {
            Name = "New Part",
            Xpos = 0f,
            Ypos = 0f,
            Zpos = 0f,
            Xsize = 1f,
            Ysize = 1f,
            Zsize = 1f,
            Xrot = 0f,
            Yrot = 0f,
            Zrot = 0f,
            R = 200,
            G = 200,
            B = 200,
            LR = 0,
            LG = 0,
            LB = 0,
            LRange = -1f,
            Transparency = 0f,
            CanCollide = true,
            FixedSize = false,
            Deleted = false,
            RepositoryName = "",
            Locked = false,
            Invisible = true,
            Shape = "",
            Model = "",
            UID = "",
            GROUPID = -1
        };
    
    	/// <summary>
    	/// Appends one part's transformed mesh to the Moving* overlay lists, after anything already
    	/// there. Vertices, colours, transparencies and element indices grow together, one entry
    	/// per vertex. Normals and UVs grow together, one entry per normal. selectCube calls it
    	/// once per newly selected part, so several parts share the overlay.
    	/// </summary>
    	static void addFrontLineObject(cubeTemplate str) {
            string path;
            // A part with a Model uses that as its path; otherwise the shape name plus ".obj" is
            // used.
            path = str.Shape+".obj";
            if (str.Model != "") {
                path = str.Model;
            }
            (List<Vector3> Vertices, List<Vector3> Normals) val = Program.cookOBJ(Program.exePath+str.Shape+".obj", path, str.Model);
            // The mesh comes from Program.cookOBJ rather than objRepo, unlike applyOBJMatrix.
            List<Vector3> parsedVertices = val.Vertices;
            List<Vector3> parsedNormals = val.Normals;
            
            int tempElementsCount = 0;
            // The overlay's current length is the base for this part's element indices, so they
            // continue from any parts already appended.
            int counter = MovingVertices.Count;
            
            int length = parsedVertices.Count;
            // System.Numerics uses row vectors, so scaling * rotation * translation scales first,
            // then rotates, then moves. The rotation product likewise turns about X, then Z, then
            // Y. Angles are stored in degrees and converted here.
            Matrix4x4 scaling = Matrix4x4.CreateScale(new Vector3(str.Xsize, str.Ysize, str.Zsize));
            
            // Compute the rotation matrix by creating rotation matrices for each axis and multiplying them
            Matrix4x4 rotation = Matrix4x4.CreateRotationX(str.Xrot * MathF.PI / 180f) *
			Matrix4x4.CreateRotationZ(str.Zrot * MathF.PI / 180f) *
                                 Matrix4x4.CreateRotationY(str.Yrot * MathF.PI / 180f);
            
            // Compute the translation matrix
            Matrix4x4 translation = Matrix4x4.CreateTranslation(new Vector3(str.Xpos, str.Ypos, str.Zpos));

            // Compute the transformation matrix
            Matrix4x4 transformation = scaling * rotation * translation;
            
            // The colour is normalised per channel: an R of 200 becomes 200/255, about 0.784, and
            // is repeated for every vertex of the part.
            for (int i = 0; i < parsedVertices.Count; i++)
            {
                Vector3 transformedVertice = Vector3.Transform(parsedVertices[i], transformation);
                MovingVertices.Add(transformedVertice);
                MovingColors.Add(new Vector3(str.R/255f,str.G/255f,str.B/255f));
                MovingTransparencies.Add(str.Transparency);
                // Example: if a first selected part added 36 vertices, a second part's indices
                // start at 36 and run to 36 plus its own vertex count minus one.
                MovingElements.Add(counter+tempElementsCount);
                tempElementsCount += 1;
            }
            // The counter is reused for the UVs, so it must restart at zero for the normal loop.
            tempElementsCount = 0;
            for (int i = 0; i < parsedNormals.Count; i++)
            {
                // The inverse transpose of scale and rotation, up to length, as in createOBJ.
                Vector3 rotatedNormal = Vector3.TransformNormal(parsedNormals[i], Matrix4x4.CreateScale(str.Ysize * str.Zsize, str.Xsize * str.Zsize, str.Xsize * str.Ysize) * rotation);
                // Ensure the rotated normal is normalized
                rotatedNormal = Vector3.Normalize(rotatedNormal);
                MovingNormals.Add(rotatedNormal);
                
                // Entries are grouped six per face (two triangles). Example: entry 2 gives
                // globalFace 0 and localUV 2, so (Xsize, Zsize). Entry 7 gives globalFace 1,
                // localFace 1, so (0, 0).
                int globalFace = (int)Math.Floor(tempElementsCount/6f);
                int localFace = globalFace%6;
                // Only for the "cube" shape, and only on the first face of each block of six
                // faces, are UVs scaled by the X and Z size. Every other entry gets (0, 0).
                if ((str.Shape == "cube") && (localFace == 0)) {
                    int localUV = tempElementsCount%6;
                    if (localUV == 0) {
                        MovingUVs.Add(new Vector2(1f*str.Xsize, 0));
                    } else if (localUV == 1) {
                        MovingUVs.Add(new Vector2(0, 0));
                    } else if (localUV == 2) {
                        MovingUVs.Add(new Vector2(1f*str.Xsize, 1f*str.Zsize));
                    } else if (localUV == 3) {
                        MovingUVs.Add(new Vector2(0, 0));
                    } else if (localUV == 4) {
                        MovingUVs.Add(new Vector2(0, 1f*str.Zsize));
                    } else if (localUV == 5) {
                        MovingUVs.Add(new Vector2(1f*str.Xsize, 1f*str.Zsize));
                    }
                } else {
                MovingUVs.Add(new Vector2(0, 0));
                }
                tempElementsCount += 1;
            }
        }
    
        /// <summary>
        /// All six overlay lists are cleared together because their indices must stay aligned.
        /// </summary>
        static void clearMovingVertices() {
            MovingVertices.Clear();
            MovingNormals.Clear();
            MovingUVs.Clear();
            MovingColors.Clear();
            MovingElements.Clear();
            MovingTransparencies.Clear();
        }
        
        /// <summary>
        /// Adds parts to the selection and rebuilds the overlay and the shared selection box.
        /// cubeUID is an int, a List&lt;int&gt;, or something else, which only leads to
        /// unselecting. Without Left Ctrl or pseudoCtrl the old selection is dropped first. With
        /// Ctrl, ids that are already selected are kept as they are. A groupId other than -1
        /// supplies the box rotation and is recorded in groupsSelected.
        /// </summary>
        public static void selectCube(object cubeUID, int groupId = -1, bool pseudoCtrl = false) {
        	// The flag is cleared on every call. selectAll sets it again after its own call here.
        	Program.AgroupIsSelected = false;
            List<int> store = new List<int>();
            // With Ctrl held and non-default building values, the tool is cleared and the current
            // selection is saved in store and unselected. The saved ids are re-added after the new
            // ones, so their overlay is rebuilt in the new order.
            if (!ToolService.hasDefaultBuildingValues())
            {
                if (KeyboardService.isKeyDown("Left Ctrl") || pseudoCtrl) {
                    if (cubeUID is List<int>)
                    {
                        ToolService.clearTool(true);
                        store.AddRange(SelectedCubeUIDS);
                        unselectObjects();
                    }
                    else
                    {
                        ToolService.clearTool(true);
                        store.AddRange(SelectedCubeUIDS);
                        unselectObjects();
                    }
                }
            }
            
            // Taken together, these two branches unselect whenever Ctrl is not held, whatever type
            // cubeUID has.
            if (!(KeyboardService.isKeyDown("Left Ctrl") || pseudoCtrl) && cubeUID is int)
            {
                unselectObjects();
            } else if (!(KeyboardService.isKeyDown("Left Ctrl") || pseudoCtrl)) {
                if (cubeUID is not int)
                {
                    unselectObjects();
                }
            }
            
            // For an int cubeUID the cast throws and is caught, so the second check is then
            // skipped. A request or selection that contains uid 0 drops the selection first.
            try {
                if (((List<int>)cubeUID).Contains(0)) {
                    unselectObjects();
                }
                if (SelectedCubeUIDS.Contains(0)) {
                    unselectObjects();
                }
            } catch { }
            
            // Ids of -1, deleted parts and already selected parts are skipped, so the selection
            // never holds duplicates. A new part gets overlay geometry, and its own slot is
            // shifted by -99999 on each axis.
            void update(int uid) {
                if (uid == -1) return;
                cubeTemplate str = Objects[uid];
                if (str.Deleted || (uid == -1) || (SelectedCubeUIDS.Contains(uid))) {return;}
                SelectedCubeUIDS.Add(uid);
                
                addFrontLineObject(str);
                applyOBJMatrix(str, uid, new Vector3(-99999f, -99999f, -99999f));
            }
            
            // Requested ids are processed before the ids saved in store.
            if (cubeUID is List<int> listOfCubeUids) {
                foreach (int UID in listOfCubeUids) {
                    update(UID);
                }
            } else if (cubeUID is int singleCubeUid) {
                update(singleCubeUid);
            }
            
            foreach (int uid in store) {
                update(uid);
            }
            
            // The sentinels start far outside any expected coordinate, so the first part always
            // replaces them.
            Vector3 maxOffset = new Vector3(-9999999.0f, -9999999.0f, -9999999.0f);
            Vector3 minOffset = new Vector3(9999999.0f, 9999999.0f, 9999999.0f);
            
            Vector3 groupRot = new Vector3();
            Vector3 avgPos = new Vector3();
            foreach (int uid in SelectedCubeUIDS) {
                cubeTemplate str = getList()[uid];
                // Each part counts as an unrotated box of its size centred on its position.
                // Example: a part at (0,0,0) with size (2,4,2) and one at (3,0,0) with size
                // (1,1,1) give X from -1 to 3.5, so a centre X of 1.25 and a scale X of 4.5.
                Vector3 sizeOffset = new Vector3(str.Xsize, str.Ysize, str.Zsize) / 2;
                Vector3 posOffset = new Vector3(str.Xpos, str.Ypos, str.Zpos);
                // Without a groupId this ends as the rotation of the last part in the selection.
                groupRot = new Vector3(str.Xrot, str.Yrot, str.Zrot);
                avgPos += posOffset;
                
                if ((sizeOffset.X+posOffset.X) > maxOffset.X) {
                    maxOffset.X = sizeOffset.X+posOffset.X;
                }
                if ((-sizeOffset.X+posOffset.X) < minOffset.X) {
                    minOffset.X = -sizeOffset.X+posOffset.X;
                }
                
                if ((sizeOffset.Y+posOffset.Y) > maxOffset.Y) {
                    maxOffset.Y = sizeOffset.Y+posOffset.Y;
                }
                if ((-sizeOffset.Y+posOffset.Y) < minOffset.Y) {
                    minOffset.Y = -sizeOffset.Y+posOffset.Y;
                }

                if ((sizeOffset.Z+posOffset.Z) > maxOffset.Z) {
                    maxOffset.Z = sizeOffset.Z+posOffset.Z;
                }
                if ((-sizeOffset.Z+posOffset.Z) < minOffset.Z) {
                    minOffset.Z = -sizeOffset.Z+posOffset.Z;
                }
            }
            // GroupRotations must hold an entry for groupId, or the lookup throws.
            if (groupId != -1) {
                groupRot = GroupService.GroupRotations[groupId];
            }
            
            // With nothing selected, the previous model centre, scale and rotation are left
            // untouched.
            if (SelectedCubeUIDS.Count > 0) {
                Program.modelCenter = (maxOffset+minOffset)/2;
                Program.modelScale = maxOffset-minOffset;
                Program.modelRotation = groupRot;
                if (groupId != -1) {groupsSelected.Add(groupId);}
            }
            
            // Both buffers are refreshed after the overlay and the shifted slots have changed.
            Program.clearFrontLineVBO();
            Program.updateVerticesVBO();
            if (SelectedCubeUIDS.Count > 0) ToolService.selectTool(ToolService.lastTool);
            PluginService.runEvent("onSelectionChanged", SelectedCubeUIDS, null);
        }
        
        /// <summary>
        /// Clears the selection and restores each selected part's own geometry. This must happen
        /// before SelectedCubeUIDS is emptied, because setPosition reads it.
        /// </summary>
        public static void unselectObjects() {
            // A null position rewrites each part's slot at its stored place, undoing the shift
            // from selectCube. Invisible parts stay shifted, and deleted parts are skipped.
            // setPosition also raises onBrickChanged for every live part.
            setPosition(SelectedCubeUIDS, null);
            
            clearMovingVertices();
            groupsSelected.Clear();
            SelectedCubeUIDS.Clear();
            PluginService.runEvent("onSelectionChanged", SelectedCubeUIDS, null);
            ToolService.clearTool(false);
        }
        
        /// <summary>
        /// Rebuilds one part's slot in Program.quadVertices, quadNormals and quadUVs from objRepo's
        /// "_Tris" and "_Norms" lists for its RepositoryName, using the same matrices and UV rule
        /// as addFrontLineObject. It does not upload anything, so callers must follow with a VBO
        /// update. A non-null extraOffset is added to every vertex. Callers pass -99999 on each
        /// axis to push the part's triangles far from the scene while keeping its slot size.
        /// </summary>
        static void applyOBJMatrix(cubeTemplate str, int uid, Vector3? extraOffset) {
            List<Vector3> tempVertices = new List<Vector3>();
            List<Vector3> tempNormals = new List<Vector3>();
            List<Vector2> tempUVs = new List<Vector2>();
            Matrix4x4 scaling = Matrix4x4.CreateScale(new Vector3(str.Xsize, str.Ysize, str.Zsize));
            
            // Compute the rotation matrix by creating rotation matrices for each axis and multiplying them
            Matrix4x4 rotation = Matrix4x4.CreateRotationX(str.Xrot * MathF.PI / 180f) *
			Matrix4x4.CreateRotationZ(str.Zrot * MathF.PI / 180f) *
                                 Matrix4x4.CreateRotationY(str.Yrot * MathF.PI / 180f);
            
            // Compute the translation matrix
            Matrix4x4 translation = Matrix4x4.CreateTranslation(new Vector3(str.Xpos, str.Ypos, str.Zpos));

            // Compute the transformation matrix
            Matrix4x4 transformation = scaling * rotation * translation;
            
            // Apply scaling and rotation to the OBJ vertices
            foreach (Vector3 vertex in objRepo.Repository[str.RepositoryName+"_Tris"])
            {
                Vector3 transformedVertex = Vector3.Transform(vertex, transformation);
                tempVertices.Add(transformedVertex+(extraOffset ?? new Vector3(0f,0f,0f)));
            }
            
            // Apply rotation to normals
            int globalFace = 0;
            // Normals are indexed alongside vertices below, so "_Norms" must have at least as many
            // entries as "_Tris".
            foreach (Vector3 normal in objRepo.Repository[str.RepositoryName+"_Norms"])
            {
                // The inverse transpose of scale and rotation, up to length, as in createOBJ.
                Vector3 rotatedNormal = Vector3.TransformNormal(normal, Matrix4x4.CreateScale(str.Ysize * str.Zsize, str.Xsize * str.Zsize, str.Xsize * str.Ysize) * rotation);
                // Ensure the rotated normal is normalized
                rotatedNormal = Vector3.Normalize(rotatedNormal+(extraOffset ?? new Vector3(0f,0f,0f)));
                tempNormals.Add(rotatedNormal);
                
                // Generate UVs
                int localFace = (int)Math.Floor(globalFace/6f)%6;
                if ((str.Shape == "cube") && localFace == 0) {
                    int offset = globalFace%6;
                    if (offset == 0) {
                        tempUVs.Add(new Vector2(1f*str.Xsize, 0));
                    } else if (offset == 1) {
                        tempUVs.Add(new Vector2(0, 0));
                    } else if (offset == 2) {
                        tempUVs.Add(new Vector2(1f*str.Xsize, 1f*str.Zsize));
                    } else if (offset == 3) {
                        tempUVs.Add(new Vector2(0, 0));
                    } else if (offset == 4) {
                        tempUVs.Add(new Vector2(0, 1f*str.Zsize));
                    } else if (offset == 5) {
                        tempUVs.Add(new Vector2(1f*str.Xsize, 1f*str.Zsize));
                    }
                } else {
                    tempUVs.Add(new Vector2(0, 0));
                }
                
                globalFace++;
            }
            
            // VerticesIdentifierReverse maps a uid to the first index of its slot, and the slot
            // length is the part's triangle vertex count.
            int elementPos = Program.VerticesIdentifierReverse[uid];
            for (int i = 0; i < tempVertices.Count; i++)
            {
                Program.quadVertices[i+elementPos] = tempVertices[i];
                Program.quadNormals[i+elementPos] = tempNormals[i];
                Program.quadUVs[i+elementPos] = tempUVs[i];
            }
        }
        
        /// <summary>
        /// The history entry is written before deletion, with the same uid list that deleteCube
        /// then marks deleted.
        /// </summary>
        public static void deleteSelected() {
           HistoryService.writeHistory("History",SelectedCubeUIDS,"delete",null,null);
           deleteCube(SelectedCubeUIDS);
        }
        
        /// <summary>
        /// Selects every part except uid 0, then marks every group as selected.
        /// </summary>
        public static void selectAll() {
            unselectObjects();
            List<int> tempUids = new List<int>();
            // Starting at 1 leaves uid 0 out of the selection. selectCube would drop the whole
            // selection if it contained 0.
            for (int i = 1; i < Objects.Count; i++) {
                tempUids.Add(i);
            }
            // Before the groups are marked, since selectCube clears groupsSelected.
            selectCube(tempUids, -1, false);
            
            bool aGroupIsSelected = false;
            // Every group index from 0 to ObjectGroups.Count - 1 is added, whether or not its
            // parts were selected.
            for (int i = 0; i < GroupService.ObjectGroups.Count; i++) {
                groupsSelected.Add(i);
                aGroupIsSelected = true;
            }
            if (aGroupIsSelected) {Program.AgroupIsSelected = true;};
        }
        
        /// <summary>
        /// Creates a new part for each selected part except uid 0, using the same transform,
        /// colours, transparency, collision and light values. Copies of parts that shared a group
        /// are gathered into a new group with that group's rotation. The copies are recorded as one
        /// "create" history entry and are not selected.
        /// </summary>
        public static void duplicateSelected() {
            // While a tool is active and the left mouse button is down, the last tool is
            // reselected and modify(false) is called before copying.
            if (ToolService.ToolIsSelected() && Program.mouseLeftDown) {
                ToolService.selectTool(ToolService.lastTool);
                ToolService.modify(false);
            }
            
            List<int> undoStackEntries = new List<int>();
            // Maps an original group id to the uids of its new copies.
            Dictionary<int, List<int>> groupedStuff = new Dictionary<int, List<int>>();
            foreach (int UID in SelectedCubeUIDS) {
                // uid 0 is never duplicated.
                if (UID != 0) {
                    cubeTemplate str = getList()[UID];
                    int groupId = GroupService.getGroupId(UID);
                    int objUid;
                    // Parts without a Model are rebuilt from the shape's .obj file under exePath.
                    // Model parts pass "#Blender" and the Model string instead.
                    if (str.Model == "") {
                        objUid = Program.createOBJ(
                            Program.exePath+str.Shape+".obj",
                            str.Name,
                            new Vector3(str.Xpos, str.Ypos, str.Zpos),
                            new Vector3(str.Xsize, str.Ysize, str.Zsize),
                            new Vector3(str.Xrot, str.Yrot, str.Zrot),
                            str.R,
                            str.G,
                            str.B,
                            str.Transparency,
                            str.CanCollide,
                            str.LR,
                            str.LG,
                            str.LB,
                            str.LRange
                        );
                        undoStackEntries.Add(objUid);
                    } else {
                        objUid = Program.createOBJ(
                            "#Blender",
                            str.Model,
                            new Vector3(str.Xpos, str.Ypos, str.Zpos),
                            new Vector3(str.Xsize, str.Ysize, str.Zsize),
                            new Vector3(str.Xrot, str.Yrot, str.Zrot),
                            str.R,
                            str.G,
                            str.B,
                            str.Transparency,
                            str.CanCollide,
                            str.LR,
                            str.LG,
                            str.LB,
                            str.LRange
                        );
                        undoStackEntries.Add(objUid);
                    }
                    // getGroupId returning -1 leaves the copy ungrouped.
                    if (groupId != -1) {
                        if (!groupedStuff.ContainsKey(groupId)) {groupedStuff.Add(groupId, new List<int>());}
                        groupedStuff[groupId].Add(objUid);
                    }
                }
            }
            // A copy of the uid list is passed to groupSpecific, with the source group's rotation.
            foreach (KeyValuePair<int, List<int>> kvp in groupedStuff) {
                GroupService.groupSpecific(new List<int>(kvp.Value), GroupService.GroupRotations[kvp.Key]);
            }
            // Only copies that were actually created are in undoStackEntries, so undo removes just
            // those.
            HistoryService.writeHistory("History",undoStackEntries,"create",null,null);
            LightingService.updateLights();
            Program.clearVBOs(false);
        }
        
        /// <summary>
        /// Writes the selection to the clipboard as text, one line per part. With cut set, it then
        /// records a "delete" history entry and deletes the parts.
        /// </summary>
        public static void copySelected(bool cut) {
            if (ToolService.ToolIsSelected()) {
                ToolService.selectTool(ToolService.lastTool);
                ToolService.modify(false);
            }
   
            var clipboardData = new StringBuilder();
            foreach (int UID in SelectedCubeUIDS) {
                cubeTemplate str = getList()[UID];
                // Field order, separated by ';': 0 Name, 1-3 position, 4-6 size, 7-9 rotation,
                // 10-12 R G B, 13-15 light R G B, 16 LRange, 17 Transparency, 18 CanCollide, 19
                // FixedSize, 20 Deleted, 21 RepositoryName, 22 Invisible, 23 Shape, 24 Model. The
                // trailing ';' gives 26 pieces on split. Numbers use the current culture's
                // ToString, and pasteSelected parses them with that same culture.
                clipboardData.Append(str.Name).Append(";").Append(str.Xpos.ToString()).Append(";").Append(str.Ypos.ToString()).Append(";").Append(str.Zpos.ToString()).Append(";").Append(str.Xsize.ToString()).Append(";").Append(str.Ysize.ToString()).Append(";").Append(str.Zsize.ToString()).Append(";").Append(str.Xrot.ToString()).Append(";").Append(str.Yrot.ToString()).Append(";").Append(str.Zrot.ToString()).Append(";").Append(str.R.ToString()).Append(";").Append(str.G.ToString()).Append(";").Append(str.B.ToString()).Append(";").Append(str.LR.ToString()).Append(";").Append(str.LG.ToString()).Append(";").Append(str.LB.ToString()).Append(";").Append(str.LRange.ToString()).Append(";").Append(str.Transparency.ToString()).Append(";").Append(str.CanCollide.ToString()).Append(";").Append(str.FixedSize.ToString()).Append(";").Append(str.Deleted.ToString()).Append(";").Append(str.RepositoryName.ToString()).Append(";").Append(str.Invisible.ToString()).Append(";").Append(str.Shape.ToString()).Append(";").Append(str.Model).Append(";\n");
            }
            // The clipboard text replaces whatever was there.
            ClipboardService.SetText(clipboardData.ToString());
            // Copying happens first, so a cut part can still be pasted back.
            if (cut) {
                HistoryService.writeHistory("History",SelectedCubeUIDS,"delete",null,null);
                deleteCube(SelectedCubeUIDS);
            }
        }
        
        /// <summary>
        /// Creates parts from clipboard lines in the copySelected format, then attaches them to the
        /// mouse through Program.BrickActionOnMouse so they follow the cursor as a block. When more
        /// than one part is pasted, the new parts are also selected and grouped.
        /// </summary>
        public static void pasteSelected() {
            if (ToolService.ToolIsSelected()) {
                ToolService.selectTool(ToolService.lastTool);
                ToolService.modify(false);
            }
   
            // Any current selection is dropped and its geometry restored before new parts are
            // added.
            unselectObjects();
            
            string clipboardData = ClipboardService.GetText();
            // An empty or null clipboard does nothing beyond the unselect above.
            if (!(String.IsNullOrEmpty(clipboardData) || clipboardData == "")) {
                string[] data = clipboardData.Split("\n");
                
                List<int> pastedobjectuids = new List<int>();
                Vector3 objCenter = new Vector3();
                
                float highestY = 0;
                float lowestY = 100000000;
                
                // Blank lines are skipped, so the trailing "\n" from copySelected produces no
                // part.
                foreach (string obj in data) {
                    if (obj != "") {
                        string[] objtypestr = obj.Split(";");
                        // Lines that are too short are skipped. Parts named "Baseplate" are never
                        // pasted.
                        if (objtypestr.Length < 23) { continue; }
                        string Name = objtypestr[0];
                        if (Name == "Baseplate") { continue; }
                        // float.Parse and byte.Parse throw FormatException on malformed text.
                        // Parts created from earlier lines stay in the scene.
                        float Xpos = (float.Parse(objtypestr[1]));
                        float Ypos = (float.Parse(objtypestr[2]));
                        float Zpos = (float.Parse(objtypestr[3]));
                        float Xsize = (float.Parse(objtypestr[4]));
                        float Ysize = (float.Parse(objtypestr[5]));
                        float Zsize = (float.Parse(objtypestr[6]));
                        float Xrot = (float.Parse(objtypestr[7]));
                        float Yrot = (float.Parse(objtypestr[8]));
                        float Zrot = (float.Parse(objtypestr[9]));
                        byte R = (byte.Parse(objtypestr[10]));
                        byte G = (byte.Parse(objtypestr[11]));
                        byte B = (byte.Parse(objtypestr[12]));
                        byte LR = (byte.Parse(objtypestr[13]));
                        byte LG = (byte.Parse(objtypestr[14]));
                        byte LB = (byte.Parse(objtypestr[15]));
                        float LRange = (float.Parse(objtypestr[16]));
                        float Transparency = (float.Parse(objtypestr[17]));
                        bool CanCollide = (bool.Parse(objtypestr[18]));
                        // Fields 19 to 22 (FixedSize, Deleted, RepositoryName, Invisible) are not
                        // read back.
                        string Shape = objtypestr[23];
                        string Model = objtypestr[24];

                        // These track the vertical extent of everything pasted. highestY starts at
                        // 0, so the top is never below 0. Example: one part at Ypos 5 with Ysize 2
                        // gives highestY 6 and lowestY 4.
                        if (Ypos+Ysize/2f > highestY) {highestY = Ypos+Ysize/2;}
                        if (Ypos-Ysize/2f < lowestY) {lowestY = Ypos-Ysize/2;}
                        
                        int objUid = -1;
                        // Same choice as in duplicateSelected: a shape file without a Model, or
                        // properties from API.getHttpObjProperties with one.
                        if (Model == "") {
                            objUid = Program.createOBJ(
                                Program.exePath+Shape+".obj",
                                Name,
                                new Vector3(Xpos, Ypos, Zpos),
                                new Vector3(Xsize, Ysize, Zsize),
                                new Vector3(Xrot, Yrot, Zrot),
                                R,
                                G,
                                B,
                                Transparency,
                                CanCollide,
                                LR,
                                LG,
                                LB,
                                LRange
                            );
                        } else {
                            objUid = Program.createOBJ(
                                API.getHttpObjProperties(Model),
                                Model,
                                new Vector3(Xpos, Ypos, Zpos),
                                new Vector3(Xsize, Ysize, Zsize),
                                new Vector3(Xrot, Yrot, Zrot),
                                R,
                                G,
                                B,
                                Transparency,
                                CanCollide,
                                LR,
                                LG,
                                LB,
                                LRange
                            );
                        }
                        // createOBJ may return -1, and such parts are left out of the centre,
                        // history and selection.
                        if (objUid != -1) {
                            pastedobjectuids.Add(objUid);
                            objCenter += new Vector3(Xpos, Ypos, Zpos);
                        }
                    }
                }
                
                // The centre is the mean of the pasted positions. With no part pasted this divides
                // by zero and gives NaN, but the callback then has no parts to move.
                objCenter = objCenter/pastedobjectuids.Count;
                // The callback receives the mouse position as newPos and moves each pasted part by
                // the same offset. This keeps their layout and puts the snapped centre at the
                // snapped mouse position.
                Program.BrickActionOnMouse(false, (newPos, selectedCube) => {
                            foreach (int bid in pastedobjectuids) {
                                cubeTemplate str = getList()[bid];
                                // X and Z of the centre and of the mouse go through
                                // ToolService.studSnap, while Y does not. Every part is lifted by
                                // half the pasted height. In the example above, that lift is (6 -
                                // 4) / 2 = 1.
                                Vector3 positionOffset = new Vector3(str.Xpos, str.Ypos+((highestY-lowestY)/2f), str.Zpos) - (
                                    new Vector3(ToolService.studSnap(objCenter.X), objCenter.Y, ToolService.studSnap(objCenter.Z)) -
                                    new Vector3(ToolService.studSnap(newPos.X), newPos.Y, ToolService.studSnap(newPos.Z))
                                );
                                str.Xpos = positionOffset.X;
                                str.Ypos = positionOffset.Y;
                                str.Zpos = positionOffset.Z;
                                setCube(bid, str);
                                // Invisible parts keep their geometry shifted by -99999, as
                                // elsewhere.
                                if (str.Invisible) {
                                    applyOBJMatrix(str, bid, new Vector3(-99999f, -99999f, -99999f));
                                    continue;
                                }
                                applyOBJMatrix(str, bid, null);
                            }
                        });

                HistoryService.writeHistory("History",pastedobjectuids,"create", null,null);
                LightingService.updateLights();
                // A single pasted part is neither selected nor grouped here.
                if (pastedobjectuids.Count > 1) {
                    selectCube(pastedobjectuids, -1, false);
                    GroupService.groupSpecific(pastedobjectuids, System.Numerics.Vector3.Zero);
                    Program.updateVerticesVBO();
                }
            }
        }
        
        /// <summary>
        /// Parses a comma-separated id list and silently drops entries that are not integers.
        /// Example: "3,x,5" gives [3, 5], and an empty string gives an empty list.
        /// </summary>
        static void readModelIds(string ids, out List<int> id) {
            id = new List<int>();
            string[] objparse = ids.Split(",");
            foreach (string e in objparse) {
                if (int.TryParse(e, out int value)) {
                    id.Add(value);
                }
            }
        }
        
        /// <summary>
        /// Reads three angles in radians from a rotation matrix's upper 3x3 block. Example: the
        /// identity matrix gives cy = 1 and all three angles 0.
        /// </summary>
        private static Vector3 ExtractEulerAngles(Matrix4x4 matrix)
        {
            float cy = MathF.Sqrt(matrix.M11 * matrix.M11 + matrix.M21 * matrix.M21);
            float x, y, z;
            // When cy is near zero, the Y angle is close to plus or minus 90 degrees, X and Z
            // cannot be separated, so Z is fixed at 0 and X is read from M32 and M22 instead.
            if (cy >= 1e-6)
            {
                x = MathF.Atan2(matrix.M23, matrix.M33);
                y = MathF.Atan2(-matrix.M13, cy);
                z = MathF.Atan2(matrix.M12, matrix.M11);
            }
            else
            {
                x = MathF.Atan2(-matrix.M32, matrix.M22);
                y = MathF.Atan2(-matrix.M13, cy);
                z = 0;
            }
            return new Vector3(x, y, z);
        }
        
        /// <summary>
        /// Applies a tool's position, size and rotation deltas to one or more parts, with rotation
        /// about ModelCenter. Deltas that are null count as zero, and rotations are in degrees.
        /// Only when unselected is true are the parts' slots in the quad buffers rewritten. Lights
        /// and the vertex buffer are refreshed at the end in every case.
        /// </summary>
        public static void matrixOffset(object cubeUID, Vector3 ModelCenter, Vector3? OriginScale, Vector3? OffsetPosition, Vector3? OffsetScale, Vector3? OffsetRotation, bool unselected, string modelGroupIds = "") {
            bool isMultiple = false;
            // Every group id listed in modelGroupIds has OffsetRotation added to its stored
            // rotation. readModelIds drops ids that are not numbers.
            if (modelGroupIds != "") {
                readModelIds(modelGroupIds, out List<int> ids);
                foreach (int UID in ids) {
                    GroupService.GroupRotations[UID] += OffsetRotation ?? Vector3.Zero;
                }
            }
            // originScale is the divisor of the multi-part scale factor, so a zero component there
            // divides by zero.
            Vector3 originScale = OriginScale ?? Vector3.One;

            void update(int uid) {
                cubeTemplate str = Objects[uid];
                if (str.Deleted) {return;}
                // uid 0 only grows or shrinks in X and Z, never below 0. It is neither moved nor
                // rotated, and it sets Program.baseMultiplier. Example: an Xsize of 100 plus an
                // offset of 20 gives 120 and a baseMultiplier of 1.2.
                if (uid == 0) {
                    str.Xsize += OffsetScale?.X ?? Vector3.Zero.X;
                    str.Zsize += OffsetScale?.Z ?? Vector3.Zero.Z;
                    str.Xsize = Math.Max(0, str.Xsize);
                    str.Zsize = Math.Max(0, str.Zsize);
                    applyOBJMatrix(str, uid, null);
                    Program.baseMultiplier = str.Xsize / 100f;
                    setCube(uid, str);
                    return;
                }

                // This path is for a single int or a one-element list. The position offset is
                // added before rotating about ModelCenter, and sizes grow by adding OffsetScale.
                if (!isMultiple) {
                    // The part's position is moved so ModelCenter sits at the origin, turned about
                    // X, then Z, then Y, and moved back.
                    Matrix4x4 scaleMatFallback = (Matrix4x4.CreateTranslation(-ModelCenter) * Matrix4x4.CreateRotationX((OffsetRotation?.X ?? Vector3.Zero.X)*MathF.PI/180f) * Matrix4x4.CreateRotationZ((OffsetRotation?.Z ?? Vector3.Zero.Z)*MathF.PI/180f) * Matrix4x4.CreateRotationY((OffsetRotation?.Y ?? Vector3.Zero.Y)*MathF.PI/180f) * Matrix4x4.CreateTranslation(ModelCenter));
        
                    Vector3 a = Vector3.Transform(new Vector3(str.Xpos+(OffsetPosition?.X ?? Vector3.Zero.X), str.Ypos+(OffsetPosition?.Y ?? Vector3.Zero.Y), str.Zpos+(OffsetPosition?.Z ?? Vector3.Zero.Z)), scaleMatFallback);
                    str.Xpos = a.X;
                    str.Ypos = a.Y;
                    str.Zpos = a.Z;
                    
                    // FixedSize parts still move and rotate but keep their size.
                    if (!str.FixedSize) {
                        str.Xsize += OffsetScale?.X ?? Vector3.Zero.X;
                        str.Ysize += OffsetScale?.Y ?? Vector3.Zero.Y;
                        str.Zsize += OffsetScale?.Z ?? Vector3.Zero.Z;
                    }
                    
                    str.Xrot += OffsetRotation?.X ?? Vector3.Zero.X;
                    str.Yrot += OffsetRotation?.Y ?? Vector3.Zero.Y;
                    str.Zrot += OffsetRotation?.Z ?? Vector3.Zero.Z;
                    
                } else {
                    // For several parts, positions are rotated and then scaled about ModelCenter,
                    // and the offset is added afterwards. The scale factor per axis is
                    // (OffsetScale + originScale) / originScale.
                    Matrix4x4 scaleMatFallback = (Matrix4x4.CreateTranslation(-ModelCenter) * Matrix4x4.CreateRotationX((OffsetRotation?.X ?? Vector3.Zero.X)*MathF.PI/180f) * Matrix4x4.CreateRotationZ((OffsetRotation?.Z ?? Vector3.Zero.Z)*MathF.PI/180f) * Matrix4x4.CreateRotationY((OffsetRotation?.Y ?? Vector3.Zero.Y)*MathF.PI/180f) * Matrix4x4.CreateScale(((OffsetScale ?? Vector3.Zero)+originScale)/originScale)*Matrix4x4.CreateTranslation(ModelCenter));
        
                    Vector3 a = Vector3.Transform(new Vector3(str.Xpos, str.Ypos, str.Zpos), scaleMatFallback);
                    // Example: originScale (4,2,4) and OffsetScale (2,0,0) give a factor of
                    // (1.5,1,1). Without rotation, a part 2 units right of the centre moves to 3
                    // units right, and an Xsize of 2 becomes 3.
                    Vector3 scaleMultiplier = ((OffsetScale ?? Vector3.Zero)+originScale)/originScale;
                    str.Xpos = a.X+(OffsetPosition?.X ?? Vector3.Zero.X);
                    str.Ypos = a.Y+(OffsetPosition?.Y ?? Vector3.Zero.Y);
                    str.Zpos = a.Z+(OffsetPosition?.Z ?? Vector3.Zero.Z);

                    if (!str.FixedSize) {
                        str.Xsize *= scaleMultiplier.X;
                        str.Ysize *= scaleMultiplier.Y;
                        str.Zsize *= scaleMultiplier.Z;
                    }
                    str.Xrot += OffsetRotation?.X ?? Vector3.Zero.X;
                    str.Yrot += OffsetRotation?.Y ?? Vector3.Zero.Y;
                    str.Zrot += OffsetRotation?.Z ?? Vector3.Zero.Z;
                    
                }
                
                

                setCube(uid, str);
                // With unselected false, the slot is left as it was, for example still shifted
                // while the part is selected.
                if (unselected) {
                    if (str.Invisible) {
                        applyOBJMatrix(str, uid, new Vector3(-99999f, -99999f, -99999f));
                        return;
                    }
                    applyOBJMatrix(str, uid, null);
                }
            }
            
            // isMultiple must be set before any update call, since update reads it.
            if (cubeUID is List<int> listOfCubeUids) {
                if (listOfCubeUids.Count > 1) {isMultiple=true;}
                foreach (int UID in listOfCubeUids) {
                    update(UID);
                }
            } else if (cubeUID is int singleCubeUid) {
                update(singleCubeUid);
            }
            
            LightingService.updateLights();
            Program.updateVerticesVBO();
        }
        
        /// <summary>
        /// Returns the index the next addCube will use, together with an all-default struct. The
        /// struct is not defaultCube. The index holds only if nothing else is added in between.
        /// </summary>
        public static (int, cubeTemplate) instanceCube() {
            return (getList().Count, new cubeTemplate());
        }
        
        /// <summary>
        /// The list index is the part's uid. Deleting only sets Deleted, so entries are removed
        /// only by resetList, and uids stay stable. Entries are structs, so a read gives a copy
        /// that has to be written back with setCube.
        /// </summary>
        static List<cubeTemplate> Objects = new List<cubeTemplate>();
        
        /// <summary>
        /// Sum of "_Tris" entry counts of parts marked deleted. deleteCube raises it, undeleteCube
        /// lowers it, and resetList zeroes it.
        /// </summary>
        public static int deletedTriangles = 0;
        /// <summary>
        /// Uids in the order they were selected, without duplicates.
        /// </summary>
        public static List<int> SelectedCubeUIDS = new List<int>();
        public static List<int> groupsSelected = new List<int>();
        /// <summary>
        /// The selection overlay filled by addFrontLineObject. The first four lists and
        /// MovingElements hold one entry per vertex, and MovingNormals and MovingUVs one per
        /// normal. They are only emptied together by clearMovingVertices.
        /// </summary>
        public static List<Vector3> MovingVertices = new List<Vector3>();
        public static List<Vector3> MovingNormals = new List<Vector3>();
        public static List<Vector2> MovingUVs = new List<Vector2>();
        public static List<Vector3> MovingColors = new List<Vector3>();
        public static List<int> MovingElements = new List<int>();
        public static List<float> MovingTransparencies = new List<float>();
        
        /// <summary>
        /// Returns the live list, not a copy, so callers read current entries. Writes should still
        /// go through setCube so events fire.
        /// </summary>
        public static List<cubeTemplate> getList() {
            return Objects;
        }
            
        /// <summary>
        /// Empties the parts, groups, deleted count, brick count and selection, which restarts uids
        /// at 0.
        /// </summary>
        public static void resetList() {
            Objects.Clear();
            Objects.TrimExcess();
            GroupService.ObjectGroups.Clear();
            GroupService.GroupRotations.Clear();
            Objects.TrimExcess();
            deletedTriangles = 0;
            Program.ActualBrickCount = 0;
            SelectedCubeUIDS.Clear();
            SelectedCubeUIDS.TrimExcess();
        }
        
        /// <summary>
        /// Marks parts deleted instead of removing them, so uids and buffer slots stay in place.
        /// Parts named "Baseplate" and parts already deleted are skipped. setCube then raises
        /// onBrickDeleted. Afterwards the selection is cleared, and the lights and vertex buffer
        /// are refreshed.
        /// </summary>
        public static void deleteCube(object cubeUID) {
            void update(int uid) {
                cubeTemplate str = Objects[uid];
                if (str.Name != "Baseplate" && !str.Deleted) {
                    str.Deleted = true;
                    // Counts the part's triangle vertices from its repository mesh, which
                    // undeleteCube subtracts again.
                    deletedTriangles += objRepo.Repository[str.RepositoryName+"_Tris"].Count;
                    Program.ActualBrickCount -= 1;
                    applyOBJMatrix(str, uid, new Vector3(-99999f, -99999f, -99999f));
                    setCube(uid, str);
                }
            }
            
            if (cubeUID is List<int> listOfCubeUids) {
                foreach (int UID in listOfCubeUids) {
                    update(UID);
                }
            } else if (cubeUID is int singleCubeUid) {
                update(singleCubeUid);
            }
            
            // Deleted was set first, so setPosition inside unselectObjects skips these parts and
            // leaves their slots shifted.
            unselectObjects();
            LightingService.updateLights();
            Program.updateVerticesVBO();
        }
        
        /// <summary>
        /// Reverses deleteCube for parts that are deleted and not named "Baseplate". Each slot is
        /// rebuilt at the part's stored place, invisible or not. Afterwards the restored ids are
        /// passed to selectCube, which replaces the selection unless Ctrl is held.
        /// </summary>
        public static void undeleteCube(object cubeUID) {
            void update(int uid) {
                cubeTemplate str = Objects[uid];
                if (str.Name != "Baseplate" && str.Deleted) {
                    str.Deleted = false;
                    deletedTriangles -= objRepo.Repository[str.RepositoryName+"_Tris"].Count;
                    Program.ActualBrickCount += 1;
                    if (str.Invisible) {
                        applyOBJMatrix(str, uid, null);
                    } else {
                        applyOBJMatrix(str, uid, null);
                    }
                    // Writing with sendEvents false suppresses onBrickChanged. The next line
                    // raises onBrickCreated instead, with the same property list.
                    setCube(uid, str, false);
                    PluginService.runEvent("onBrickCreated", uid, new object[] {str.Name, new Vector3(str.Xpos, str.Ypos, str.Zpos), new Vector3(str.Xsize, str.Ysize, str.Zsize), new Vector3(str.Xrot, str.Yrot, str.Zrot), Color.FromArgb(str.R, str.G, str.B), Color.FromArgb(str.LR, str.LG, str.LB), str.LRange, str.Transparency, str.CanCollide, str.FixedSize, false, str.RepositoryName, str.Invisible, str.Shape, str.Model, str.UID, uid});
                }
            }
            Console.WriteLine("undelete");
            if (cubeUID is List<int> listOfCubeUids) {
                foreach (int UID in listOfCubeUids) {
                    update(UID);
                }
            } else if (cubeUID is int singleCubeUid) {
                update(singleCubeUid);
            }
            
            Program.updateVerticesVBO();
            LightingService.updateLights();
            selectCube(cubeUID, -1, false);
        }
        
        /// <summary>
        /// Moves parts to newPosition, or with null keeps each stored position and only rebuilds
        /// the slot. unselectObjects relies on that null case to restore selected parts. Deleted
        /// parts are skipped.
        /// </summary>
        public static void setPosition(object cubeUID, Vector3? newPosition) {

            void update(int uid) {
                cubeTemplate str = Objects[uid];
                if (str.Deleted) {return;}
                Vector3 pos = newPosition ?? new Vector3(str.Xpos, str.Ypos, str.Zpos);
                str.Xpos = pos.X;
                str.Ypos = pos.Y;
                str.Zpos = pos.Z;
                setCube(uid, str);
                if (str.Invisible) {
                    applyOBJMatrix(str, uid, new Vector3(-99999f, -99999f, -99999f));
                    return;
                }
                applyOBJMatrix(str, uid, null);
            }
            
            if (cubeUID is List<int> listOfCubeUids) {
                foreach (int UID in listOfCubeUids) {
                    update(UID);
                }
            }
            else if (cubeUID is int singleCubeUid) {
                update(singleCubeUid);
            }
            
            Program.updateVerticesVBO();
            LightingService.updateLights();
        }
        
        /// <summary>
        /// Replaces all three size components. No clamping is done, so zero or negative sizes pass
        /// through.
        /// </summary>
        public static void setSize(object cubeUID, Vector3 newSize) {
            bool dirty = false;
            void update(int uid) {
                cubeTemplate str = Objects[uid];
                // A FixedSize part is skipped. The VBO and lights are refreshed when any other part
                // was resized.
                if (str.FixedSize) {return;}
                dirty=true;
                str.Xsize = newSize.X;
                str.Ysize = newSize.Y;
                str.Zsize = newSize.Z;
                setCube(uid, str);
                if (str.Invisible) {
                    applyOBJMatrix(str, uid, new Vector3(-99999f, -99999f, -99999f));
                    return;
                }
                applyOBJMatrix(str, uid, null);
            }

            if (cubeUID is List<int> listOfCubeUids) {
                foreach (int UID in listOfCubeUids) {
                    update(UID);
                }
            } else if (cubeUID is int singleCubeUid) {
                update(singleCubeUid);
            }
            
            
            if (dirty) {
                Program.updateVerticesVBO();
                LightingService.updateLights();
            }
        }

        /// <summary>
        /// Replaces all three rotation components in degrees. Lights are not refreshed here, unlike
        /// setPosition and setSize.
        /// </summary>
        public static void setRotation(object cubeUID, Vector3 newRotation) {
            bool dirty = false;
            void update(int uid) {
                cubeTemplate str = Objects[uid];
                // A Baseplate is skipped. The VBO is uploaded when any other part was rotated.
                if (str.Name == "Baseplate") {return;}
                dirty=true;
                str.Xrot = newRotation.X;
                str.Yrot = newRotation.Y;
                str.Zrot = newRotation.Z;
                setCube(uid, str);
                if (str.Invisible) {
                    applyOBJMatrix(str, uid, new Vector3(-99999f, -99999f, -99999f));
                    return;
                }
                applyOBJMatrix(str, uid, null);
            }
            
            if (cubeUID is List<int> listOfCubeUids) {
                foreach (int UID in listOfCubeUids) {
                    update(UID);
                }
            } else if (cubeUID is int singleCubeUid) {
                update(singleCubeUid);
            }
            
            if (dirty)
                Program.updateVerticesVBO();
        }

        /// <summary>
        /// Sets transparency in each part's stored entry and its stretch of
        /// Program.quadTransparencies. newTransparency is a List&lt;float&gt; paired by index with
        /// a uid list (a shorter list throws), a float for all parts of a list, or an int or float
        /// for a single uid. Other combinations change nothing.
        /// </summary>
        public static void setTransparency(object cubeUID, object newTransparency) {
            bool dirty = false;
            void update(int uid, float t) {
                cubeTemplate str = Objects[uid];
                // A part named "Baseplate" is left unchanged and sets dirty.
                if (str.Name == "Baseplate") {dirty=true;return;}
                str.Transparency = t;
                
                setCube(uid, str);
                int elementPos = Program.VerticesIdentifierReverse[uid];
                for (int i = 0; i < objRepo.Repository[str.RepositoryName+"_Tris"].Count; i++)
                {
                    Program.quadTransparencies[i+elementPos] = t;
                }
            }
            
            if (cubeUID is List<int> listOfCubeUids) {
                if (newTransparency is List<float> listNewTransparency) {
                    int index = 0;
                    foreach (int uid in listOfCubeUids) {
                        update(uid, listNewTransparency[index]);
                        index++;
                    }
                } else if (newTransparency is float newTransparencyFloat) {
                    foreach (int UID in listOfCubeUids) {
                        update(UID, newTransparencyFloat);
                    }
                }
            } else if (cubeUID is int singleCubeUid && newTransparency is int or float) {
                update(singleCubeUid, Convert.ToSingle(newTransparency));
            }
            // When dirty was set by a Baseplate, the upload is skipped for the whole call, even
            // though other parts' array entries already changed.
            if (!dirty)
                Program.updateTransparenciesVBO();
        }
        
        /// <summary>
        /// The one place Objects entries are written. It marks the scene changed and, unless
        /// sendEvents is false, tells plugins: onBrickChanged for live parts, onBrickDeleted for
        /// deleted ones.
        /// </summary>
        public static void setCube(int cubeUID, cubeTemplate cube, bool sendEvents=true) {
            // Replaces the entry at an existing index and never appends, so cubeUID must already
            // be in range.
            Objects[cubeUID] = cube;
            Program.changed=true;
            if (sendEvents) {
                if (!cube.Deleted) {
                    PluginService.runEvent("onBrickChanged", cubeUID, new object[]{cube.Name, new Vector3(cube.Xpos, cube.Ypos, cube.Zpos), new Vector3(cube.Xsize, cube.Ysize, cube.Zsize), new Vector3(cube.Xrot, cube.Yrot, cube.Zrot), Color.FromArgb(cube.R, cube.G, cube.B), Color.FromArgb(cube.LR, cube.LG, cube.LB), cube.LRange, cube.Transparency, cube.CanCollide, cube.FixedSize, false, cube.RepositoryName, cube.Invisible, cube.Shape, cube.Model, cube.UID, cubeUID});
                } else {
                    PluginService.runEvent("onBrickDeleted", cubeUID, cube.UID);
                }
            }
        }
        
        /// <summary>
        /// The new part's uid is its index, which is the list's count before the add. No plugin
        /// event is raised here.
        /// </summary>
        public static void addCube(cubeTemplate cube) {
            Program.ActualBrickCount += 1;
            Objects.Add(cube);
        }

        /// <summary>
        /// A null name keeps the current one. Only the stored entry and events change, and no
        /// buffers are touched.
        /// </summary>
        public static void setName(object cubeUID, string newName) {
            void update(int uid) {
                cubeTemplate str = Objects[uid];
                str.Name = newName ?? str.Name;
                setCube(uid, str);
            }
            
            if (cubeUID is List<int> listOfCubeUids) {
                foreach (int UID in listOfCubeUids) {
                    update(UID);
                }
            } else if (cubeUID is int singleCubeUid) {
                update(singleCubeUid);
            }
        }

        /// <summary>
        /// A null value toggles CanCollide.
        /// </summary>
        public static void setCollision(object cubeUID, bool? newCollision) {
            void update(int uid) {
                cubeTemplate str = Objects[uid];
                str.CanCollide = newCollision ?? !str.CanCollide;
                setCube(uid, str);
            }
            
            if (cubeUID is List<int> listOfCubeUids) {
                foreach (int UID in listOfCubeUids) {
                    update(UID);
                }
            } else if (cubeUID is int singleCubeUid) {
                update(singleCubeUid);
            }
        }

        /// <summary>
        /// A null value toggles Locked.
        /// </summary>
        public static void setLocked(object cubeUID, bool? newLocked)
        {
            void update(int uid) {
                cubeTemplate str = Objects[uid];
                str.Locked = newLocked ?? !str.Locked;
                setCube(uid, str);
            }
            
            if (cubeUID is List<int> listOfCubeUids) {
                foreach (int UID in listOfCubeUids) {
                    update(UID);
                }
            } else if (cubeUID is int singleCubeUid) {
                update(singleCubeUid);
            }
        }

        
        /// <summary>
        /// Sets R, G and B from the given Color and rewrites every vertex colour in the part's
        /// slot. newColor follows the same List&lt;Color&gt; or single Color pairing as
        /// setTransparency. The colour buffer is uploaded once at the end, even when nothing
        /// matched.
        /// </summary>
        public static void setColor(object cubeUID, object newColor) {
            void update(int uid, Color color) {
                cubeTemplate str = Objects[uid];
                str.R = color.R;
                str.G = color.G;
                str.B = color.B;
                setCube(uid, str);
                
                int elementPos = Program.VerticesIdentifierReverse[uid];
                int vertexIndex = 0;
                foreach (Vector3 vertex in objRepo.Repository[str.RepositoryName+"_Tris"])
                {
                    // Channels are normalised to 0..1: an R of 255 gives 1.0, and 128 gives about
                    // 0.502.
                    Program.quadColors[vertexIndex+elementPos] = new Vector3(str.R/255f,str.G/255f,str.B/255f);
                    vertexIndex += 1;
                }
            }
            
            if (cubeUID is List<int> listOfCubeUids) {
                if (newColor is List<Color> newColors) {
                    int index = 0;
                    foreach (int uid in listOfCubeUids) {
                        update(uid, newColors[index]);
                        index++;
                    }
                } else if (newColor is Color newSingleColor) {
                    foreach (int UID in listOfCubeUids) {
                        update(UID, newSingleColor);
                    }
                }
            } else if (cubeUID is int singleCubeUid && newColor is Color newColor2) {
                update(singleCubeUid, newColor2);
            }
            
            Program.updateColorsVBO();
        }
        
        /// <summary>
        /// Sets the light colour and range. One range applies to every part in the call, while
        /// colours pair by index as in setColor. Only the stored entries and lights are updated.
        /// </summary>
        public static void setLight(object cubeUID, object newColor, float range) {
            void update(int uid, Color color) {
                cubeTemplate str = Objects[uid];
                str.LR = color.R;
                str.LG = color.G;
                str.LB = color.B;
                str.LRange = range;
                setCube(uid, str);
            }
            
            if (cubeUID is List<int> listOfCubeUids) {
                if (newColor is List<Color> newColors) {
                    int index = 0;
                    foreach (int uid in listOfCubeUids) {
                        update(uid, newColors[index]);
                        index++;
                    }
                } else if (newColor is Color newSingleColor) {
                    foreach (int UID in listOfCubeUids) {
                        update(UID, newSingleColor);
                    }
                }
            } else if (cubeUID is int singleCubeUid && newColor is Color newColor2) {
                update(singleCubeUid, newColor2);
            }
            
            LightingService.updateLights();
        }
        
        /// <summary>
        /// A value type, so each read from Objects is a copy and edits are lost until written back
        /// with setCube.
        /// </summary>
        public struct cubeTemplate {
            public string Name;
            /// <summary>
            /// Position of the part's centre. Selection boxes and paste heights use position plus
            /// or minus half the size.
            /// </summary>
            public float Xpos;
            public float Ypos;
            public float Zpos;
            /// <summary>
            /// Full extents along each axis, applied as a scale to the unit mesh.
            /// </summary>
            public float Xsize;
            public float Ysize;
            public float Zsize;
            /// <summary>
            /// Rotation in degrees, applied about X, then Z, then Y.
            /// </summary>
            public float Xrot;
            public float Yrot;
            public float Zrot;
            /// <summary>
            /// Surface colour, 0 to 255 per channel, divided by 255 when written to the colour
            /// buffers.
            /// </summary>
            public byte R;
            public byte G;
            public byte B;
            /// <summary>
            /// Light colour, used together with LRange by setLight.
            /// </summary>
            public byte LR;
            public byte LG;
            public byte LB;
            public float LRange;
            /// <summary>
            /// Copied unchanged into every vertex entry of quadTransparencies.
            /// </summary>
            public float Transparency;
            public bool CanCollide;
            public bool FixedSize;
            /// <summary>
            /// Soft-delete flag. Deleted parts keep their entry and their slot, which is shifted by
            /// -99999.
            /// </summary>
            public bool Deleted;
            /// <summary>
            /// Prefix for the objRepo.Repository keys "_Tris" and "_Norms" that supply the part's
            /// mesh.
            /// </summary>
            public string RepositoryName;
            public bool Locked;
            /// <summary>
            /// Invisible parts keep their slot shifted by -99999 whenever it is rebuilt with the
            /// shift checks in setPosition, setSize, setRotation, matrixOffset and paste.
            /// </summary>
            public bool Invisible;
            /// <summary>
            /// Name of the .obj file under exePath, without extension. The value "cube" also turns
            /// on the size-scaled UVs.
            /// </summary>
            public string Shape;
            /// <summary>
            /// A non-empty Model replaces the shape file for meshes and for creation in duplicate
            /// and paste.
            /// </summary>
            public string Model;
            /// <summary>
            /// Passed to plugins with onBrickChanged, onBrickCreated and onBrickDeleted.
            /// </summary>
            public string UID;
            public int GROUPID;
        }
    }
}
