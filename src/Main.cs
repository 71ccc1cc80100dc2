/*
 * Lets light pass through doors by patching the game's glow flooding and door methods with
 * Harmony. The transpiler rewrites AddFloodGlowFor so each blocking thing goes through
 * CheckDoorBlockLight and ChangeDistance. Those two helpers consult a per-map DoorGlowGridManager.
 * The door patches enrol a door in that manager when it opens or tries to close. The manager marks
 * the door's glow cell dirty every five ticks until the door stops moving, then drops it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using Verse;
using Harmony;
using RimWorld;
using UnityEngine;

namespace OpenedDoorsDontBlockLight
{
    [StaticConstructorOnStartup]
    public static class OpenedDoorsDontBlockLight
    {
        static OpenedDoorsDontBlockLight()
        {
            // PatchAll applies every class in this assembly that carries HarmonyPatch attributes,
            // so all patches are in place once the game runs this static constructor.
            var harm = HarmonyInstance.Create("OpenedDoorsDontBlockLight");
            harm.PatchAll(Assembly.GetExecutingAssembly());
        }
    }

    [HarmonyPatch(typeof(GlowFlooder))]
    [HarmonyPatch("AddFloodGlowFor")]
    public static class GlowFlooder_Patch
    {
        //転送機能
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            var codes = new List<CodeInstruction>(instructions);
            // The blockLight field load is removed, and the instruction before it is overwritten
            // with the call, so the call consumes whatever was on the stack before that
            // instruction.
            var idx = codes.FirstIndexOf(x => x.opcode == OpCodes.Ldfld && x.operand as FieldInfo != null && (x.operand as FieldInfo).Name == "blockLight");
            codes.RemoveAt(idx);
            codes[idx - 1] = new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(GlowFlooder_Patch), "CheckDoorBlockLight"));

            // The inserted sequence runs right after the first store to local 14. It passes the
            // element of local 0 at index local 12, plus locals 14 and 2, to ChangeDistance, and
            // writes the result back into local 14.
            var idx2 = codes.FirstIndexOf(x => x.opcode == OpCodes.Stloc_S && x.operand as LocalBuilder != null && (x.operand as LocalBuilder).LocalIndex == 14);
            codes.InsertRange(idx2 + 1, new List<CodeInstruction>()
                {
                   new CodeInstruction(OpCodes.Ldloc_0),
                   new CodeInstruction(OpCodes.Ldloc_S, 12),
                   new CodeInstruction(OpCodes.Ldelem_Ref),
                   new CodeInstruction(OpCodes.Ldloc_S, 14),
                   new CodeInstruction(OpCodes.Ldloc_2),
                   new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(GlowFlooder_Patch), "ChangeDistance")),
                   new CodeInstruction(OpCodes.Stloc_S, 14)
                });
            return codes;
        }

        private static bool CheckDoorBlockLight(Thing thing)
        {
            if (thing.def.blockLight)
            {
                if (thing is Building_Door door)
                {
                    // A blocking door stops blocking while it is open or still tracked as moving,
                    // so a closing door keeps letting light through until the manager drops it.
                    return !(door.Open || door.Map.GetComponent<DoorGlowGridManager>().Contains(door));
                }
            }
            return thing.def.blockLight;
        }

        private static int ChangeDistance(Thing thing, int dist, int growRadius)
        {
            if (thing == null || !thing.def.blockLight)
            {
                return dist;
            }

            if (thing is Building_Door door)
            {
                if (!door.Map.GetComponent<DoorGlowGridManager>().Contains(door))
                {
                    return dist;
                }
                // The rate is the fraction of the opening animation done. With growRadius 10, dist
                // 4, visualTicksOpen 5 and TicksToOpenNow 10, the rate is 0.5 and the result is 7.
                // A fully open door returns dist unchanged, and a shut but tracked door returns
                // growRadius.
                var visualTicksOpen = door.Get_visualTicksOpen();
                var rate = Mathf.Clamp01((float)visualTicksOpen / door.TicksToOpenNow);
                return Mathf.RoundToInt(Mathf.Lerp(growRadius, dist, rate));
            }
            return dist;
        }
    }

    [HarmonyPatch(typeof(Building_Door))]
    [HarmonyPatch("DoorOpen")]
    public static class DoorOpen_Patch
    {
        /// <summary>
        /// Add ignores doors already tracked, so repeated calls while a door moves leave a single
        /// entry.
        /// </summary>
        private static void Postfix(Building_Door __instance)
        {
            __instance.Map.GetComponent<DoorGlowGridManager>().Add(__instance);
        }
    }

    [HarmonyPatch(typeof(Building_Door))]
    [HarmonyPatch("DoorTryClose")]
    public static class DoorTryClose_Patch
    {
        private static void Postfix(Building_Door __instance)
        {
            __instance.Map.GetComponent<DoorGlowGridManager>().Add(__instance);
        }
    }

    /// <summary>
    /// Keeps the list of doors whose glow must be refreshed on this map. The list is shared with
    /// the patches through Contains and Add.
    /// </summary>
    public class DoorGlowGridManager : MapComponent
    {
        List<Building_Door> movingDoors = new List<Building_Door>();
        static readonly int updateInterval = 5;

        public DoorGlowGridManager(Map map) : base(map)
        {
            
        }

        public override void MapComponentTick()
        {
            if (Find.TickManager.TicksGame % updateInterval == 0)
            {
                RemoveNull();
                // Removing shifts later entries down, so i is stepped back to avoid skipping one.
                for (int i = 0; i < movingDoors.Count; i++)
                {
                    var movingDoor = movingDoors[i];
                    if (!movingDoor.Spawned) //破壊した場合
                    {
                        Remove(movingDoor);
                        i--;
                        continue;
                    }
                    // The cell is marked dirty before the stop check, so a door that has just
                    // finished moving still gets one last refresh showing its final state.
                    movingDoor.Map.glowGrid.MarkGlowGridDirty(movingDoor.Position);
                    if (!movingDoor.IsMoving())
                    {
                        Remove(movingDoor);
                        i--;
                    }
                }
            }
        }

        private void Remove(Building_Door door)
        {
            movingDoors.Remove(door);
        }

        private void RemoveNull()
        {
            movingDoors.RemoveAll(x => x == null);
        }

        public void Add(Building_Door door)
        {
            if (movingDoors.Contains(door))
            {
                return;
            }
            movingDoors.Add(door);
        }

        public bool Contains(Building_Door door)
        {
            return movingDoors.Contains(door);
        }

        public override void ExposeData()
        {
            // Nothing is written to the save. After loading, the list is rebuilt from those doors
            // in the colonist building lister that are still mid-motion.
            if (Scribe.mode == LoadSaveMode.PostLoadInit) //ロードした場合
            {
                foreach (var door in map.listerBuildings.AllBuildingsColonistOfClass<Building_Door>())
                {
                    if (door.IsMoving()) { Add(door); }
                }
            }
        }
    }

    [StaticConstructorOnStartup]
    public static class Utility
    {
        private static readonly Func<Building_Door, int> visualTicksOpen;

        static Utility()
        {
            var fieldInfo = AccessTools.Field(typeof(Building_Door), "visualTicksOpen");
            // Reads the private visualTicksOpen field through reflection on every call.
            visualTicksOpen = door => { return (int)fieldInfo.GetValue(door); };
        }

        public static int Get_visualTicksOpen(this Building_Door door)
        {
            return visualTicksOpen(door);
        }

        /// <summary>
        /// A door is moving when it is shut with visualTicksOpen above zero, which means it is
        /// closing. It is also moving when it is open with visualTicksOpen below TicksToOpenNow,
        /// which means it is opening.
        /// </summary>
        public static bool IsMoving(this Building_Door door)
        {
            var visualTicksOpen = door.Get_visualTicksOpen();
            if (!door.Open)
            {
                if (visualTicksOpen > 0)
                {
                    return true;
                }
            }
            else if (visualTicksOpen < door.TicksToOpenNow)
            {
                return true;
            }
            return false;
        }
    }
}
