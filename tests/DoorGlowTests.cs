/*
 * Checks, under xUnit, that the mod patches its three target methods at startup and that the glow
 * grid treats a door by how far it is open. Each test builds a fresh one-row map, moves doors,
 * ticks, then reads glow on row 0 or asks the manager which doors it tracks.
 */
using System.Collections.Generic;
using System.Linq;
using OpenedDoorsDontBlockLight;
using RimWorld;
using Verse;
using Xunit;

public class DoorGlowTests
{
    static DoorGlowTests()
    {
        // A static constructor runs once per test class, so the startup patches are applied once
        // for every test in it.
        Startup.RunStaticConstructors(typeof(DoorGlowGridManager).Assembly);
    }

    // Lamp (radius 6) at x 0, door at x 2; ticks are aligned so the manager refreshes on every fifth.
    Map map;
    Building_Door door;

    void NewMap(params string[] rows)
    {
        Find.Maps.Clear();
        // Aligns the tick count to a multiple of 5 before the map exists. For example, 7 gives (5
        // - 2) % 5 = 3 ticks to reach 10, and 10 gives 0.
        Tick((5 - Find.TickManager.TicksGame % 5) % 5);
        map = new Map(rows);
        door = map.things.OfType<Building_Door>().FirstOrDefault();
    }

    static void Tick(int n)
    {
        for (int i = 0; i < n; i++) { Find.TickManager.DoSingleTick(); }
    }

    float Glow(int x) => map.glowGrid.GameGlowAt(new IntVec3(x, 0));

    bool Tracked(Building_Door d) => map.GetComponent<DoorGlowGridManager>().Contains(d);

    [Fact]
    public void StartAppliesEveryPatch()
    {
        var owners = new[] { typeof(GlowFlooder).GetMethod("AddFloodGlowFor"), typeof(Building_Door).GetMethod("DoorOpen"), typeof(Building_Door).GetMethod("DoorTryClose") }
            .SelectMany(m => HarmonyLib.Harmony.GetPatchInfo(m).Owners);
        Assert.Equal(new[] { "OpenedDoorsDontBlockLight", "OpenedDoorsDontBlockLight", "OpenedDoorsDontBlockLight" }, owners);
    }

    [Fact]
    public void OpenDoorPassesLightAndShutUntrackedDoorBlocksIt()
    {
        NewMap("L.D...");
        Assert.Equal(0f, Glow(3));
        door.DoorOpen();
        // Ten ticks fully open the door (TicksToOpenNow is 10), so cell 3 sits at distance 3 and
        // gets 1 - 3/6 = 0.5, and the door is no longer tracked.
        Tick(10);
        Assert.Equal(0.5f, Glow(3), 4);
        Assert.False(Tracked(door));
        door.DoorTryClose();
        Tick(10);
        Assert.Equal(0f, Glow(3));
    }

    [Fact]
    public void HalfOpenDoorLetsLessLightThrough()
    {
        // Half open: the door's distance 2 becomes Lerp(6, 2, 0.5) = 4, so the cell beyond is at 5.
        NewMap("L.D...");
        door.DoorOpen();
        // Four ticks come before the fifth-tick refresh, so the grid still shows the door shut.
        Tick(4);
        Assert.Equal(0f, Glow(3));
        Tick(1);
        Assert.Equal(1f - 5f / 6f, Glow(3), 4);
    }

    [Fact]
    public void RepeatedOpenAndCloseEnrolTheDoorOnce()
    {
        NewMap("L.D...");
        door.DoorOpen();
        door.DoorOpen();
        door.DoorTryClose();
        // Reads the private list so that a duplicate entry would show, which Contains alone could
        // not reveal.
        var tracked = HarmonyLib.AccessTools.Field(typeof(DoorGlowGridManager), "movingDoors").GetValue(map.GetComponent<DoorGlowGridManager>());
        Assert.Equal(new[] { door }, (List<Building_Door>)tracked);
    }

    [Fact]
    public void TickDropsDestroyedDoors()
    {
        NewMap("L.D...");
        door.DoorOpen();
        Tick(1);
        door.Destroy();
        Tick(4);
        Assert.False(Tracked(door));
    }

    [Fact]
    public void LoadTracksOpeningAndClosingDoorsOnly()
    {
        NewMap("D.D.D");
        var doors = map.things.OfType<Building_Door>().ToList();
        doors[0].DoorOpen();
        doors[1].DoorOpen();
        Tick(5);
        doors[1].DoorTryClose();
        // Now doors[0] is at 7 of 10 ticks and opening, doors[1] is at 3 and closing, and doors[2]
        // never moved.
        Tick(2);
        map.FinalizeLoading();
        Assert.Equal(new[] { true, true, false }, doors.Select(Tracked));
    }

    [Fact]
    public void WallStillBlocksLight()
    {
        NewMap("L#..");
        Assert.Equal(0f, Glow(2));
    }
}
