// Stand-in for the Harmony 1.x names the mod uses; each hands the real work on to Lib.Harmony 2.
using System;
using System.Reflection;
using System.Reflection.Emit;

namespace Harmony
{
    public class HarmonyInstance : HarmonyLib.Harmony
    {
        HarmonyInstance(string id) : base(id) { }

        public static HarmonyInstance Create(string id) => new HarmonyInstance(id);
    }

    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, AllowMultiple = true)]
    public class HarmonyPatch : HarmonyLib.HarmonyAttribute
    {
        public HarmonyPatch(Type declaringType) { info.declaringType = declaringType; }

        public HarmonyPatch(string methodName) { info.methodName = methodName; }
    }

    /// <summary>Harmony 2 copies instructions to and from this type by field name; labels and blocks it keeps aside.</summary>
    public class CodeInstruction
    {
        public OpCode opcode;
        public object operand;

        public CodeInstruction(OpCode opcode, object operand = null) { this.opcode = opcode; this.operand = operand; }
    }

    public static class AccessTools
    {
        public static MethodInfo Method(Type type, string name) => HarmonyLib.AccessTools.Method(type, name);

        public static FieldInfo Field(Type type, string name) => HarmonyLib.AccessTools.Field(type, name);
    }
}
