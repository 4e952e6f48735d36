// Stand-in for the HarmonyX members that BepInEx ships and Lib.Harmony lacks, and for MonoMod's
// NativeDetour, handing on to the MonoMod.Core that Lib.Harmony carries inside 0Harmony.dll.
using System;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;

namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        /// <summary>Removes every patch made under this instance's id.</summary>
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);

        /// <summary>Applies the [HarmonyPatch] classes nested in the type.</summary>
        public static void PatchAll(this Harmony harmony, Type type)
        {
            foreach (var nested in type.GetNestedTypes(BindingFlags.Public | BindingFlags.NonPublic).Where(t => t.IsDefined(typeof(HarmonyPatch))))
                harmony.CreateClassProcessor(nested).Patch();
        }
    }
}

namespace MonoMod.RuntimeDetour
{
    public sealed class NativeDetour : IDisposable
    {
        private static readonly Assembly core = typeof(HarmonyLib.Harmony).Assembly;
        private readonly object detour;

        public NativeDetour(IntPtr from, IntPtr to)
        {
            var factoryType = core.GetType("MonoMod.Core.DetourFactory");
            var factory = factoryType.GetProperty("Current").GetValue(null);
            var create = factoryType.GetMethod("CreateNativeDetour", new[] { core.GetType("MonoMod.Core.IDetourFactory"), typeof(IntPtr), typeof(IntPtr), typeof(bool) });
            // Applied on creation, as MonoMod's NativeDetour is, so the trampoline exists at once.
            detour = create.Invoke(null, new object[] { factory, from, to, true });
        }

        public T GenerateTrampoline<T>() where T : Delegate
        {
            var entry = (IntPtr)core.GetType("MonoMod.Core.ICoreNativeDetour").GetProperty("OrigEntrypoint").GetValue(detour);
            return Marshal.GetDelegateForFunctionPointer<T>(entry);
        }

        public void Apply()
        {
            var baseType = core.GetType("MonoMod.Core.ICoreDetourBase");
            if (!(bool)baseType.GetProperty("IsApplied").GetValue(detour))
                baseType.GetMethod("Apply").Invoke(detour, null);
        }

        public void Dispose() => ((IDisposable)detour).Dispose();
    }
}
