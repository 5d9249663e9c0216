/*
 * The map editor, reached from the title screen's EDITOR button: one test per job. On the fresh
 * 300 x 300 map the canvas's top-left tile (stage 132,96, 16 px a tile) is tile 130, 132; the
 * status line shows the hovered tile's ground, object and region.
 */
namespace RenlaLio.Tests;

/// <summary>The editor needs the server only to reach the title screen, so the tests share one.</summary>
public sealed class EditorServer : IDisposable
{
    /// <summary>
    /// Started once for the whole class through the fixture; each test still gets its own client
    /// process and local folder.
    /// </summary>
    public readonly StandInServer Server = StandInServer.Start();

    /// <summary>
    /// Runs after the last test of the class and stops the shared server process.
    /// </summary>
    public void Dispose() => Server.Dispose();
}

/// <summary>
/// xUnit creates one EditorServer for every test here and hands it in through the constructor.
/// Tests only share that server, since each opens its own ClientRun.
/// </summary>
public class MapEditorTests(EditorServer editorServer) : IClassFixture<EditorServer>
{
    /// <summary>
    /// Twenty Backspace presses, enough to empty any field whose text is at most twenty characters;
    /// sent whole to Send as one batch.
    /// </summary>
    private static readonly string[] ClearName = Enumerable.Repeat("key Backspace", 20).ToArray();

    /// <summary>
    /// Returns a client already inside the editor, whose fresh map is the empty 300 x 300 one; the
    /// caller owns and disposes it.
    /// </summary>
    private ClientRun OpenEditor()
    {
        var client = new ClientRun(editorServer.Server);
        try
        {
            client.WaitForScreen("\"EDITOR\"");
            client.Send("click EDITOR");
            // Waiting for "Ready" without "EDITOR" proves the title screen is gone and the editor
            // has loaded, not merely that both are on one dump.
            client.WaitForScreen("\"Ready\"", without: "\"EDITOR\"");
            return client;
        }
        catch
        {
            // If the editor never appears, the client is disposed here so its process and
            // temporary folder are not left behind before the exception goes on.
            client.Dispose();
            throw;
        }
    }

    [Fact]
    public void BackAndEscapeLeaveAskingToDiscardUnsavedChanges()
    {
        using var client = OpenEditor();

        // With no edits yet, BACK leaves at once with no question.
        client.Send("click BACK");
        client.WaitForScreen("\"PLAY\"", without: "\"MAP EDITOR\"");
        client.Send("click EDITOR");
        client.WaitForScreen("\"Ready\"", without: "\"EDITOR\"");
        // The click paints tile 130, 132 with the default brush, so the map is now unsaved and
        // Escape has to ask.
        client.Send("click 140 104", "key Escape");
        Assert.Contains("\"Discard the current map changes?\"", client.WaitForScreen("\"Unsaved map\""));
        client.Send("click Cancel");
        // Cancel keeps the editor and the edit, which the leading "*" on the title line shows.
        client.WaitForScreen("\"* CustomSpawner.jm | 300 x 300\"", without: "\"Unsaved map\"");
        client.Send("click BACK");
        client.WaitForScreen("\"Unsaved map\"");
        client.Send("click Discard");
        client.WaitForScreen("\"PLAY\"", without: "\"MAP EDITOR\"");
    }

    [Fact]
    public void NexusLoadsTheBundledMapAndNewMakesAnEmptyOne()
    {
        using var client = OpenEditor();

        // Moving to 700, 640 first and then onto the tile makes the last move land on the target
        // even if the pointer was already there. On the 24 x 24 map, 204, 168 is four tiles right
        // and down of the canvas corner ((204 - 132) / 16 = 4.5), and the status expects tile 4,
        // 4.
        client.Send("click NEXUS", "move 700 640", "move 204 168");
        client.WaitForScreen("\"Tile 4, 4 | Ground: Grass | Object: Vault Chest | Region: Vault\"");
        Assert.Contains("\"Nexus.jm | 24 x 24\"", client.WaitForScreen("\"Nexus.jm"));

        client.Send("click NEW");
        Assert.Contains("\"CustomSpawner.jm | 300 x 300\"", client.WaitForScreen("\"Created a new empty 300 x 300 map.\""));
        // 140, 104 lies in the canvas's top-left tile, so the new map must show tile 130, 132
        // empty on all three layers.
        client.Send("move 700 640", "move 140 104");
        client.WaitForScreen("\"Tile 130, 132 | Ground: Empty | Object: Empty | Region: Empty\"");
    }

    [Fact]
    public void LayersCategoriesAndSearchChooseTheBrush()
    {
        using var client = OpenEditor();

        // The third category slot of the object layer holds "Portals & Stations".
        client.Send("click OBJECTS", "click 1050 145");
        client.WaitForScreen("\"Objects | Portals & Stations |");
        // Ctrl+F focuses the search; "wait 100" gives the filter time to run before the hover that
        // reads the result.
        client.Send("click All", "key F ctrl", "type elves", "wait 100", "move 700 640", "move 800 180");
        client.WaitForScreen("\"Objects: Coastal Frontier (0x783) | Portals & Stations\"");
        // Searching "elves" under All leaves a single entry, the hovered one.
        client.WaitForScreen("\"Objects | All | 1 entries");

        client.Send(ClearName);
        // 801 rather than 800 keeps the hover at a new position, since the pointer last rested at
        // 800, 180.
        client.Send("type cursed", "wait 100", "move 700 640", "move 801 180");
        client.WaitForScreen("\"Objects: Cursed Depths (0x784) | Portals & Stations\"");
        // Clicking the hovered entry makes it the brush, as the tool line then shows.
        client.Send("click 800 180");
        client.WaitForScreen("\"Objects | Draw | Cursed Depths | 100%\"");

        // The search is opened again and emptied so that the later category clicks work on an
        // unfiltered list.
        client.Send("key F ctrl");
        client.Send(ClearName);
        client.Send("key Escape", "click REGIONS", "click Vault");
        // Clicking Vault both fills the tool line and shows the Regions list count.
        Assert.Contains("\"Regions | Draw | Vault | 100%\"", client.WaitForScreen("\"Regions | Regions | 26 entries"));
        client.Send("click TILES", "click Core");
        client.WaitForScreen("\"Tiles | Core |");
    }

    [Fact]
    public void DrawPaintsAStrokeEraseClearsAndPickTakesTheTile()
    {
        using var client = OpenEditor();

        // The drag runs along row 132 from tile 130 to tile 134 ((204 - 132) / 16 = 4) with the
        // default Grass brush; 172 is tile 132 ((172 - 132) / 16 = 2.5).
        client.Send("drag 140 104 204 104", "move 700 640", "move 172 104");
        client.WaitForScreen("\"Tile 132, 132 | Ground: Grass |");
        client.Send("click ERASE", "click 172 104");
        client.WaitForScreen("\"Tile 132, 132 | Ground: Empty |");
        // After B and a click on the list, P picks from tile 130, 132, which the stroke painted,
        // so the brush comes back as Grass.
        client.Send("key B", "click 800 180", "key P", "click 140 104");
        Assert.Contains("\"Tiles | Draw | Grass | 100%\"", client.WaitForScreen("\"Picked Ground from 130, 132.\""));
        // E erases tile 131, 132 (156 gives 1.5, so column 131) and B draws on 131, 133 (120 gives
        // row 133), the hovers at 157 reading the same tiles.
        client.Send("key E", "click 156 104", "key B", "click 156 120", "move 700 640", "move 157 104");
        client.WaitForScreen("\"Tile 131, 132 | Ground: Empty |");
        client.Send("move 700 640", "move 157 120");
        client.WaitForScreen("\"Tile 131, 133 | Ground: Grass |");

        // The stroke only touched the ground layer, so picking on the object layer finds nothing.
        client.Send("click OBJECTS", "click PICK", "click 140 104");
        client.WaitForScreen("\"Nothing to pick on Object at 130, 132.\"");
    }

    [Fact]
    public void SelectionFillsCopiesPastesClearsAndEscapeCancels()
    {
        using var client = OpenEditor();

        // The shift-drag spans columns 131 to 133 (156 and 188) and rows 133 to 134 (120 and 136),
        // so 3 x 2 = 6 tiles.
        client.Send("drag 156 120 188 136 shift");
        Assert.Contains("Selection: 6 tiles (3 x 2) at 131, 133\"",
            client.WaitForScreen("\"Selected 3 x 2 tiles (131, 133) to (133, 134).\""));
        // F fills the selection with the Grass brush; its far corner, 133, 134, is checked.
        client.Send("key F", "move 700 640", "move 188 136");
        client.WaitForScreen("\"Tile 133, 134 | Ground: Grass |");
        client.Send("key C ctrl");
        client.WaitForScreen("\"Copied 6 selected tiles (3 x 2 bounds).\"");
        // Escape here cancels the selection instead of leaving, so the unsaved question does not
        // appear despite the fill.
        client.Send("key Escape");
        client.WaitForScreen("\"Selection cancelled.\"", without: "\"Unsaved map\"");

        // Ctrl-click at 300, 120 adds tile 140, 133 ((300 - 132) / 16 = 10.5), which the paste
        // then uses as its corner.
        client.Send("click 300 120 ctrl");
        client.WaitForScreen("\"Added tile 140, 133 to selection.\"");
        // The 3 x 2 block pasted from 140, 133 reaches 142, 134, which 332, 136 hovers.
        client.Send("key V ctrl", "move 700 640", "move 332 136");
        client.WaitForScreen("\"Tile 142, 134 | Ground: Grass |");
        // Delete clears as many tiles as the pasted block holds, and its far corner is then empty.
        client.Send("key Delete");
        client.WaitForScreen("\"Cleared 6 tiles on the Ground layer.\"");
        client.Send("move 700 640", "move 333 136");
        client.WaitForScreen("\"Tile 142, 134 | Ground: Empty |");
    }

    [Fact]
    public void UndoAndRedoMoveTheUnsavedMark()
    {
        using var client = OpenEditor();

        // Painting tile 130, 132 puts the "*" unsaved mark on the title line.
        client.Send("click 140 104");
        client.WaitForScreen("\"* CustomSpawner.jm | 300 x 300\"");
        // Undo removes both the paint and the mark; Ctrl+Y then restores both.
        client.Send("key Z ctrl", "move 700 640", "move 141 104");
        client.WaitForScreen("\"Tile 130, 132 | Ground: Empty |", without: "\"* CustomSpawner.jm");
        client.Send("key Y ctrl");
        Assert.Contains("\"* CustomSpawner.jm | 300 x 300\"", client.WaitForScreen("\"Last map edit restored.\""));
        // The UNDO and REDO buttons must act like the shortcuts.
        client.Send("click UNDO");
        client.WaitForScreen("\"Last map edit undone.\"", without: "\"* CustomSpawner.jm");
        client.Send("click REDO", "move 700 640", "move 140 104");
        Assert.Contains("\"* CustomSpawner.jm | 300 x 300\"", client.WaitForScreen("\"Tile 130, 132 | Ground: Grass |"));
    }

    [Fact]
    public void PanAndZoomMoveTheViewUnderTheHoveredTile()
    {
        using var client = OpenEditor();

        // One Right press moves the view five tiles, from 130 to 135.
        client.Send("key Right");
        client.WaitForScreen("\"View: 135, 132 | Map: 300 x 300\"");
        // The > and v view buttons.
        client.Send("click 97 569", "click 66 598");
        // Each view button moves five tiles too: 135 to 140 across and 132 to 137 down.
        client.WaitForScreen("\"View: 140, 137 | Map: 300 x 300\"");
        // The right-drag moves 32 px up-left, two 16 px tiles, so the view goes to 142, 139 and
        // the canvas corner shows that tile.
        client.Send("rdrag 300 300 268 268", "move 700 640", "move 140 104");
        client.WaitForScreen("\"Tile 142, 139 |");

        // The + and - zoom buttons, the wheel over the canvas (one step a notch), and 100%.
        client.Send("click 109 627");
        Assert.Contains("\"200%\"", client.WaitForScreen("\"Zoom: 200% | View: 142, 139\""));
        client.Send("wheel 300 300 -1");
        // Zooming keeps the view at 142, 139, so after 200%, 100%, 50% and back to 100% the corner
        // tile is still the same.
        client.WaitForScreen("\"Zoom: 100% | View: 142, 139\"");
        client.Send("click 32 627");
        client.WaitForScreen("\"Zoom: 50% | View: 142, 139\"");
        client.Send("wheel 300 300 1");
        client.WaitForScreen("\"Zoom: 100% | View: 142, 139\"");
        client.Send("move 700 640", "move 140 104");
        client.WaitForScreen("\"Tile 142, 139 |");
        // Going to 50% and then pressing 100% also recenters, which puts tile 130, 132 back at the
        // corner.
        client.Send("click 32 627", "click 71 627");
        client.WaitForScreen("\"Zoom: 100% | View centered.\"");
        client.Send("move 700 640", "move 141 104");
        client.WaitForScreen("\"Tile 130, 132 |");
    }

    [Fact]
    public void SaveAsWritesTheMapAndLoadBringsItBack()
    {
        using var client = OpenEditor();
        // Saved maps go into the Maps folder under the client's local folder, which Dispose
        // deletes.
        string maps = Path.Combine(client.LocalFolder, "Maps");
        const string tile = "\"Tile 130, 132 | Ground: Grass | Object: Gravestone | Region: Spawn\"";

        // Each click paints 130, 132 with the default brush of the layer then chosen, giving the
        // three values in tile.
        client.Send("click 140 104", "click OBJECTS", "click 140 104", "click REGIONS", "click 140 104", "move 700 640", "move 141 104");
        client.WaitForScreen(tile);

        // Ctrl+S opens SAVE MAP; the typed path and extension are dropped from the name.
        client.Send("key S ctrl");
        client.WaitForScreen("\"SAVE MAP\"");
        // The click focuses the name field, which ClearName then empties.
        client.Send("click 500 192");
        client.Send(ClearName);
        client.Send("type Test/My.jm", "click SAVE");
        string screen = client.WaitForScreen("\"Saved: " + Path.Combine(maps, "My.jm") + "\"");
        Assert.Contains("\"My.jm | 300 x 300\"", screen);
        // Only My.jm exists, so neither the Test folder nor any other file was written.
        Assert.Equal(new[] { "My.jm" }, Directory.GetFiles(maps).Select(Path.GetFileName));

        File.Copy(Path.Combine(maps, "My.jm"), Path.Combine(maps, "Other.jm"));
        // A file the loader must refuse, so the list can show it and the failure path can be
        // checked.
        File.WriteAllText(Path.Combine(maps, "Broken.jm"), "{\"data\":\"AAAA\",\"width\":3,\"height\":2,\"dict\":[]}");
        client.Send("click NEW", "click LOAD");
        screen = client.WaitForScreen("\"Other.jm\"");
        Assert.Contains("\"LOAD MAP\"", screen);
        Assert.Contains("\"Broken.jm\"", screen);
        // Typing "my" in the list's filter field leaves only My.jm of the three files.
        client.Send("click 600 188", "type my");
        Assert.DoesNotContain("\"Other.jm\"", client.WaitForScreen("\"My.jm\"", without: "\"Broken.jm\""));
        client.Send("click My.jm", "move 700 640", "move 140 104");
        client.WaitForScreen(tile, without: "\"LOAD MAP\"");

        client.Send("click LOAD", "click Broken.jm");
        // A failed load keeps the map that was open: the title still names My.jm and its tile is
        // unchanged.
        Assert.Contains("\"My.jm | 300 x 300\"", client.WaitForScreen("\"Load failed: ", without: "\"LOAD MAP\""));
        client.Send("move 700 640", "move 141 104");
        client.WaitForScreen(tile);
    }
}
