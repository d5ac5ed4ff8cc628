using OpenGLBrickPile;
using OpenGLBrickPile.global.Section.Services;
using Newtonsoft.Json.Linq;
using System.Numerics;

public class EditingTests : GlTest
{
    const string Two = Header + "\n0 0 0 2 2 2 1 0 0 1\n\t+UID a\n4 0 0 2 2 2 0 0 1 1\n\t+UID b\n";

    static Cube.cubeTemplate Brick(int id) => Cube.getList()[id];

    [Fact]
    public void CreateShapeMakesEachListedShapeAndRefusesOthers()
    {
        Open("e.brk", Header);
        string[] shapes = { "cube", "sphere", "cylinder", "wedge", "slope", "dome", "spawnpoint" };
        foreach (string shape in shapes)
            ConsoleCommands.runCommand("/createshape " + shape);
        Assert.Equal(shapes, Cube.getList().Skip(1).Select(c => c.Shape));
        ConsoleCommands.runCommand("/createshape pyramid");
        ConsoleCommands.runCommand("/createshape");
        Assert.Equal(shapes.Length + 1, Cube.getList().Count);
    }

    [Fact]
    public void SelectionBoxTakesTheBricksOnScreenButNotLockedOnes()
    {
        Open("e.brk", Two);
        Cube.selectCube(2);
        ConsoleCommands.runCommand("/locked true");
        Cube.unselectObjects();
        ConsoleCommands.runCommand("/selectionbox 0 0 " + Program.width + " " + Program.height);
        Assert.Equal(new List<int> { 1 }, Cube.SelectedCubeUIDS);
    }

    [Fact]
    public void ToolsAndSnapping()
    {
        Open("e.brk", Two);
        Cube.selectCube(1);
        ConsoleCommands.runCommand("/tool rotate");
        Assert.Equal("Rotator", Program.selectedTool);
        ConsoleCommands.runCommand("/tool move");
        Assert.Equal("Positioner", Program.selectedTool);
        Assert.NotEmpty(ToolService.toolVertices);
        ConsoleCommands.runCommand("/studsnap 0.5");
        ConsoleCommands.runCommand("/studsnap big");
        Assert.Equal(1.5f, ToolService.studSnap(1.2f));
        ConsoleCommands.runCommand("/anglesnap 45");
        Assert.Equal(90f, ToolService.angleSnap(50));
    }

    [Fact]
    public void CopyPasteDuplicateCutAndDelete()
    {
        Open("e.brk", Two);
        Cube.selectCube(1);
        ConsoleCommands.runCommand("/name Copied");
        ConsoleCommands.runCommand("/copy");
        ConsoleCommands.runCommand("/paste");
        Assert.Equal(4, Live.Count);
        Assert.Equal("Copied", Brick(3).Name);
        Assert.Equal((255, 0, 0), (Brick(3).R, Brick(3).G, Brick(3).B));
        Cube.selectCube(2);
        ConsoleCommands.runCommand("/duplicate");
        Assert.Equal(5, Live.Count);
        Assert.Equal(new Vector3(5, 1, 1), new Vector3(Brick(4).Xpos, Brick(4).Ypos, Brick(4).Zpos));
        Cube.selectCube(2);
        ConsoleCommands.runCommand("/cut");
        Assert.True(Brick(2).Deleted);
        Cube.selectCube(1);
        ConsoleCommands.runCommand("/delete");
        Assert.Equal(3, Live.Count);
    }

    [Fact]
    public void BrickPropertiesAndTheirErrorPaths()
    {
        Open("e.brk", Two);
        Cube.selectCube(new List<int> { 1, 2 });
        ConsoleCommands.runCommand("/collision false");
        ConsoleCommands.runCommand("/locked true");
        Assert.All(new[] { Brick(1), Brick(2) }, c => Assert.True(!c.CanCollide && c.Locked));
        ConsoleCommands.runCommand("/collision true");
        ConsoleCommands.runCommand("/locked");
        Assert.True(Brick(1).CanCollide); // a bare /locked unlocks and leaves collision alone
        Assert.False(Brick(1).Locked);
        Cube.setLight(1, System.Drawing.Color.Red, 20);
        Cube.selectCube(1);
        ConsoleCommands.runCommand("/setlight abc"); // a range that is no number clears it, as a missing one does
        Assert.Equal(-1, Brick(1).LRange);
        ConsoleCommands.runCommand("/color red");
        Assert.Equal((255, 0), (Brick(1).R, Brick(1).G));
        ConsoleCommands.runCommand("/transparency 0.25");
        Assert.Equal(0.25f, Brick(1).Transparency);
        ConsoleCommands.runCommand("/color 0 128 255");
        Assert.Equal((0, 128, 255), (Brick(1).R, Brick(1).G, Brick(1).B));
        Cube.selectCube(1);
        ConsoleCommands.runCommand("/color 0, 255, 0");
        Assert.Equal((0, 255, 0), (Brick(1).R, Brick(1).G, Brick(1).B));
    }

    static void FacesAndNormalsAreSquare(List<Vector3> vertices, List<Vector3> normals, int start, int count)
    {
        for (int i = start; i < start + count; i += 3)
        {
            Assert.Equal(0, Vector3.Dot(normals[i], Vector3.Normalize(vertices[i + 1] - vertices[i])), 3);
            Assert.Equal(0, Vector3.Dot(normals[i], Vector3.Normalize(vertices[i + 2] - vertices[i])), 3);
        }
    }

    [Fact]
    public void StretchedSlopesKeepTheirNormalsSquareToTheirFaces()
    {
        Open("e.brk", Header + "\n0 0 0 8 2 1 1 1 1 1\n\t+SHAPE slope\n");
        int start = Program.VerticesIdentifierReverse[1], count = objRepo.Repository[Brick(1).RepositoryName + "_Tris"].Count;
        FacesAndNormalsAreSquare(Program.quadVertices, Program.quadNormals, start, count);
        Cube.setSize(1, new Vector3(1, 3, 6));
        FacesAndNormalsAreSquare(Program.quadVertices, Program.quadNormals, start, count);
        Cube.selectCube(1);
        FacesAndNormalsAreSquare(Cube.MovingVertices, Cube.MovingNormals, 0, count);
    }

    [Fact]
    public void WorldSettingsAreKeptInTheSavedMap()
    {
        Open("e.brk", Two);
        ConsoleCommands.runCommand("/skycolor 255 0 0");
        ConsoleCommands.runCommand("/ambiencecolor 51 0 0");
        ConsoleCommands.runCommand("/baseplatecolor 0 0 255");
        ConsoleCommands.runCommand("/baseplatesize 250");
        ConsoleCommands.runCommand("/sunintensity -300");
        ConsoleCommands.runCommand("/fieldofview 90");
        Program.ProcessMainThreadTasks();
        Assert.Equal(MathF.PI / 2, Program.FOV, 4);
        Open("w.brk", Program.buildMapString(false));
        Assert.Equal((255, 0, 0), (Program.skyColor.R, Program.skyColor.G, Program.skyColor.B));
        Assert.Equal(new Vector3(51, 0, 0), Program.AmbienceColor);
        Assert.Equal((0, 0, 255), (Brick(0).R, Brick(0).G, Brick(0).B));
        Assert.Equal(250, Brick(0).Xsize);
        Assert.Equal(300, Program.SunIntensity);
    }

    [Fact]
    public void TeamsAreWrittenRewrittenAndDeleted()
    {
        Open("e.brk", Header);
        ConsoleCommands.runCommand("/writeTeam Red_Team 255 0 0");
        ConsoleCommands.runCommand("/writeTeam Red_Team 0 255 0");
        ConsoleCommands.runCommand("/writeTeam blue 0 0 255");
        ConsoleCommands.runCommand("/writeTeam half");
        Assert.Equal(new[] { "Red Team", "blue" }, Teams.TeamObjects.Select(t => t.Name));
        Assert.Equal(255, Teams.TeamObjects[0].G);
        Assert.Contains(">TEAM Red Team\n\t+COLOR 0 1 0", Program.buildMapString(false));
        ConsoleCommands.runCommand("/deleteTeam Red_Team");
        Assert.Equal("blue", Teams.TeamObjects.Single().Name);
        ConsoleCommands.runCommand("/clearTeam");
        Assert.Empty(Teams.TeamObjects);
    }

    [Fact]
    public void KeyBindsRunWithCtrlAndAreStored()
    {
        Open("e.brk", Header);
        ConsoleCommands.runCommand("/clearKey");
        ConsoleCommands.runCommand("/bindKey togglestuds");
        ConsoleCommands.runCommand("/bindKey /togglestuds");
        Assert.Equal(new[] { "/togglestuds" }, DataStoreService.loadKey("KeyBinds").ToObject<string[]>());
        bool studs = Program.studs;
        ConsoleCommands.runKey("1");
        Assert.Equal(studs, Program.studs); // without Ctrl the digit does nothing
        KeyboardService.setKeyDown("Left Ctrl");
        Assert.True(KeyboardService.isKeyDown("Left Ctrl"));
        ConsoleCommands.runKey("1");
        Assert.Equal(!studs, Program.studs);
        Assert.False(KeyboardService.isKeyDown("Left Ctrl"));
        ConsoleCommands.runCommand("/clearKey");
        Assert.Empty(DataStoreService.loadKey("KeyBinds"));
    }

    [Fact]
    public void DataStoreKeepsEveryKeyInItsFile()
    {
        DataStoreService.saveKey("first", new List<string> { "a" });
        DataStoreService.saveKey("second", 2);
        Assert.Equal("a", (string)DataStoreService.loadKey("first")[0]);
        Assert.Equal(2, (int)JObject.Parse(File.ReadAllText(dir + "UserData/DataStore.json"))["second"]);
        Assert.Null(DataStoreService.loadKey("missing"));
    }

    [Fact]
    public void ViewToggles()
    {
        bool lighting = Program.lighting, focused = Program.focused, sun = Program.KeyR;
        ConsoleCommands.runCommand("/togglelighting");
        ConsoleCommands.runCommand("/rotatesun");
        ConsoleCommands.runCommand("/togglefocus false");
        Assert.Equal((!lighting, !sun, false), (Program.lighting, Program.KeyR, Program.focused));
        ConsoleCommands.runCommand("/togglefocus");
        Assert.True(Program.focused);
        ConsoleCommands.runCommand("/rotatesun");
        ConsoleCommands.runCommand("/togglelighting");
    }
}
