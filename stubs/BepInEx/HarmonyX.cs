// Stand-in for HarmonyX's extra call forms (HarmonyX ships with BepInEx), handing on to Lib.Harmony.
using System.Reflection;

namespace HarmonyLib
{
    public static partial class HarmonyXExtensions
    {
        private const BindingFlags Inst = BindingFlags.Instance | BindingFlags.NonPublic;
        private const BindingFlags Stat = BindingFlags.Static | BindingFlags.NonPublic;

        /// <summary>
        /// Patches with the annotated patch methods of this one class (not its nested classes). As in HarmonyX, the class
        /// needs no class-level [HarmonyPatch]: its methods may name their targets themselves.
        /// </summary>
        public static void PatchAll(this Harmony harmony, Type type)
        {
            var processor = harmony.CreateClassProcessor(type);
            var pcp = typeof(PatchClassProcessor);
            if (pcp.GetField("containerAttributes", Inst)!.GetValue(processor) == null)
                AllowUnannotated(processor, type);
            processor.Patch();
        }

        /// <summary>What Lib.Harmony's PatchClassProcessor sets up for an annotated class, done with empty class-level attributes.</summary>
        private static void AllowUnannotated(PatchClassProcessor processor, Type type)
        {
            var pcp = typeof(PatchClassProcessor);
            var tools = pcp.Assembly.GetType("HarmonyLib.PatchTools")!;
            var container = new HarmonyMethod { methodType = MethodType.Normal };
            pcp.GetField("containerAttributes", Inst)!.SetValue(processor, container);

            var aux = new Dictionary<Type, MethodInfo>();
            var getPatchMethod = tools.GetMethod("GetPatchMethod", Stat)!;
            foreach (var auxType in (List<Type>)pcp.GetField("auxilaryTypes", Stat)!.GetValue(null)!)
                if (getPatchMethod.Invoke(null, new object[] { type, auxType.FullName }) is MethodInfo m) aux[auxType] = m;
            pcp.GetField("auxilaryMethods", Inst)!.SetValue(processor, aux);

            var patchMethods = (System.Collections.IList)tools.GetMethod("GetPatchMethods", Stat)!.Invoke(null, new object[] { type })!;
            foreach (var patch in patchMethods)
            {
                var infoField = patch.GetType().GetField("info", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)!;
                var info = (HarmonyMethod)infoField.GetValue(patch)!;
                var method = info.method;
                var merged = container.Merge(info);
                merged.method = method;
                infoField.SetValue(patch, merged);
            }
            pcp.GetField("patchMethods", Inst)!.SetValue(processor, patchMethods);
        }
    }
}
