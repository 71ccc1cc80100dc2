// Plays the host game's part on the stand-in: loads the mod, builds a map from a layout file and
// prints its glow (0 dark to 9 full; walls and doors as drawn) after each step of one scene.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using RimWorld;
using Verse;

if (args.Length < 1 || !File.Exists(args[0]))
{
    Console.Error.WriteLine(args.Length < 1 ? "usage: example <layout file>" : $"no such file: {args[0]}");
    return 1;
}
Startup.RunStaticConstructors(Assembly.Load("OpenedDoorsDontBlockLight"));
var rows = File.ReadAllLines(args[0]);
var map = new Map(rows);
var doors = map.things.OfType<Building_Door>().ToList();

void Run(string label, int ticks)
{
    for (int i = 0; i < ticks; i++) { Find.TickManager.DoSingleTick(); }
    Console.WriteLine($"{label} (tick {Find.TickManager.TicksGame}):");
    for (int z = 0; z < rows.Length; z++)
    {
        Console.WriteLine(string.Concat(Enumerable.Range(0, map.width).Select(x =>
            map.thingGrid[map.CellIndex(new IntVec3(x, z))]?.def.blockLight == true ? rows[z][x]
            : (char)('0' + (int)Math.Round(map.glowGrid.GameGlowAt(new IntVec3(x, z)) * 9)))));
    }
}

Run("doors shut", 0);
doors.ForEach(d => d.DoorOpen());
Run("doors half open", 5);
Run("doors fully open", 5);
doors.ForEach(d => d.DoorTryClose());
Run("doors half shut", 5);
Run("doors shut again", 5);
doors.ForEach(d => d.DoorOpen());
Run("doors half open again", 5);
doors[0].Destroy();
Run("first door destroyed while opening", 5);
doors.Last().DoorTryClose();
Run("last door half shut", 5);
map.FinalizeLoading();
Run("loaded while closing: still tracked, still partly lit", 0);
Run("last door shut after loading", 5);
return 0;
