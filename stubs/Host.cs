// Stand-in for the host game and its engine: only what the mod calls, plus the host's own steps
// (map from a text layout, ticking, loading) that set those calls going. No rendering, no saves.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using RimWorld;

namespace Verse
{
    public class StaticConstructorOnStartupAttribute : Attribute { }

    public static class Startup
    {
        /// <summary>The host's start: runs the static constructor of every marked class in the mod.</summary>
        public static void RunStaticConstructors(Assembly mod)
        {
            foreach (var type in mod.GetTypes().Where(t => t.IsDefined(typeof(StaticConstructorOnStartupAttribute), false)))
            {
                RuntimeHelpers.RunClassConstructor(type.TypeHandle);
            }
        }
    }

    public struct IntVec3
    {
        public int x, z;

        public IntVec3(int x, int z) { this.x = x; this.z = z; }
    }

    public class ThingDef
    {
        public bool blockLight;
        public int glowRadius;
    }

    public class Thing
    {
        public ThingDef def;
        public Map Map;
        public IntVec3 Position;

        public bool Spawned => Map != null;

        public virtual void Tick() { }

        public void Destroy()
        {
            Map.things.Remove(this);
            Map.thingGrid[Map.CellIndex(Position)] = null;
            Map = null;
        }
    }

    public class Building : Thing { }

    public class Map
    {
        static readonly ThingDef Wall = new ThingDef { blockLight = true }, Door = new ThingDef { blockLight = true }, Lamp = new ThingDef { glowRadius = 6 };
        public readonly int width;
        public readonly Thing[] thingGrid;
        public readonly List<Thing> things = new List<Thing>();
        public readonly GlowGrid glowGrid;
        public readonly ListerBuildings listerBuildings;
        List<MapComponent> components;

        /// <summary>
        /// Builds the map from rows of cells: '#' wall, 'D' door, 'L' lamp, anything else floor.
        /// Like the game, it then gives the map one of each MapComponent and computes its glow.
        /// </summary>
        public Map(params string[] rows)
        {
            width = rows[0].Length;
            thingGrid = new Thing[width * rows.Length];
            glowGrid = new GlowGrid(this);
            listerBuildings = new ListerBuildings(this);
            for (int z = 0; z < rows.Length; z++)
            {
                for (int x = 0; x < width; x++)
                {
                    var c = rows[z][x];
                    var thing = c == 'D' ? new Building_Door { def = Door } : c == '#' ? new Building { def = Wall } : c == 'L' ? new Thing { def = Lamp } : null;
                    if (thing != null)
                    {
                        thing.Map = this;
                        thing.Position = new IntVec3(x, z);
                        things.Add(thing);
                        thingGrid[CellIndex(thing.Position)] = thing;
                    }
                }
            }
            MakeComponents();
            Find.Maps.Add(this);
            glowGrid.MarkGlowGridDirty(default);
        }

        public int CellIndex(IntVec3 c) => c.z * width + c.x;

        public T GetComponent<T>() where T : MapComponent => components.OfType<T>().FirstOrDefault();

        /// <summary>
        /// What the host does after reading a save: fresh components, whose ExposeData runs in the
        /// PostLoadInit pass, and a new glow grid. The things keep their state.
        /// </summary>
        public void FinalizeLoading()
        {
            MakeComponents();
            Scribe.mode = LoadSaveMode.PostLoadInit;
            components.ForEach(c => c.ExposeData());
            Scribe.mode = LoadSaveMode.Inactive;
            glowGrid.MarkGlowGridDirty(default);
        }

        public void MapTick()
        {
            things.ToList().ForEach(t => t.Tick());
            components.ForEach(c => c.MapComponentTick());
        }

        void MakeComponents()
        {
            components = HarmonyLib.AccessTools.AllTypes().Where(t => t.IsSubclassOf(typeof(MapComponent)) && !t.IsAbstract)
                .Select(t => (MapComponent)Activator.CreateInstance(t, this)).ToList();
        }
    }

    public abstract class MapComponent
    {
        public Map map;

        public MapComponent(Map map) { this.map = map; }

        public virtual void MapComponentTick() { }

        public virtual void ExposeData() { }
    }

    public class TickManager
    {
        public int TicksGame;

        public void DoSingleTick()
        {
            TicksGame++;
            Find.Maps.ForEach(m => m.MapTick());
        }
    }

    public static class Find
    {
        public static readonly TickManager TickManager = new TickManager();
        public static readonly List<Map> Maps = new List<Map>();
    }

    public enum LoadSaveMode { Inactive, PostLoadInit }

    public static class Scribe
    {
        public static LoadSaveMode mode;
    }

    public class ListerBuildings
    {
        readonly Map map;

        public ListerBuildings(Map map) { this.map = map; }

        public IEnumerable<T> AllBuildingsColonistOfClass<T>() where T : Building => map.things.OfType<T>();
    }

    public class GlowGrid
    {
        readonly Map map;
        float[] glow;

        public GlowGrid(Map map) { this.map = map; }

        /// <summary>Recomputes the whole grid from every light source on the map.</summary>
        public void MarkGlowGridDirty(IntVec3 c)
        {
            glow = new float[map.thingGrid.Length];
            map.things.Where(t => t.def.glowRadius > 0).ToList().ForEach(t => GlowFlooder.AddFloodGlowFor(t, glow));
        }

        public float GameGlowAt(IntVec3 c) => glow[map.CellIndex(c)];
    }

    public static class GlowFlooder
    {
        /// <summary>
        /// Floods light from the glower to its four neighbours, one distance step a cell, out to
        /// its radius; a cell's light fades with distance, and a blocking thing stops it. The mod
        /// rewrites this method by position: local 0 the things, 2 the radius, 12 the neighbour
        /// cell and 14 its distance.
        /// </summary>
        public static void AddFloodGlowFor(Thing glower, float[] glowGrid)
        {
            Thing[] things = glower.Map.thingGrid;
            int width = glower.Map.width;
            int growRadius = glower.def.glowRadius;
            int[] distances = Enumerable.Repeat(int.MaxValue, things.Length).ToArray();
            Queue<int> queue = new Queue<int>();
            int start = glower.Map.CellIndex(glower.Position);
            distances[start] = 0;
            queue.Enqueue(start);
            while (queue.Count > 0)
            {
                int cell = queue.Dequeue();
                int cellX = cell % width;
                int cellZ = cell / width;
                glowGrid[cell] = Math.Max(glowGrid[cell], 1f - (float)distances[cell] / growRadius);
                for (int i = 0; i < 4; i++)
                {
                    // The four neighbours: i = 0..3 gives (-1, 0), (0, -1), (1, 0), (0, 1).
                    int nx = cellX + (i - 1) % 2;
                    int nz = cellZ + (i - 2) % 2;
                    if (nx < 0 || nx >= width || nz < 0 || nz * width >= things.Length)
                    {
                        continue;
                    }
                    int neighbour = nz * width + nx;
                    bool blocked = things[neighbour] != null && things[neighbour].def.blockLight;
                    if (blocked)
                    {
                        continue;
                    }
                    int neighbourDist = distances[cell] + 1;
                    if (neighbourDist <= growRadius && neighbourDist < distances[neighbour])
                    {
                        distances[neighbour] = neighbourDist;
                        queue.Enqueue(neighbour);
                    }
                }
            }
        }
    }

    public static class GenCollection
    {
        public static int FirstIndexOf<T>(this List<T> list, Func<T, bool> predicate) => list.FindIndex(x => predicate(x));
    }
}

namespace RimWorld
{
    public class Building_Door : Verse.Building
    {
        public bool Open;
        public int TicksToOpenNow = 10;
        int visualTicksOpen;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DoorOpen() { Open = true; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DoorTryClose() { Open = false; }

        /// <summary>The door swings one tick toward fully open while open, toward shut while not.</summary>
        public override void Tick()
        {
            visualTicksOpen = Open ? Math.Min(visualTicksOpen + 1, TicksToOpenNow) : Math.Max(visualTicksOpen - 1, 0);
        }
    }
}

namespace UnityEngine
{
    public static class Mathf
    {
        public static float Clamp01(float value) => Math.Clamp(value, 0f, 1f);

        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);

        public static int RoundToInt(float f) => (int)Math.Round(f);
    }
}
