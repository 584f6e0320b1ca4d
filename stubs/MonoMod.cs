// Stand-in for MonoMod, the hooking library of BepInEx: it hands its hooks on to Harmony, which detours for real
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using HarmonyLib;

namespace MonoMod.RuntimeDetour
{
    public class Hook
    {
        private readonly Action apply;

        /// <summary>
        /// MonoMod's Hook detours as soon as it is constructed; this one does nothing until Apply
        /// is called.
        /// </summary>
        public Hook(MethodBase from, Delegate to)
        {
            apply = () => HookGen.HookEndpointManager.Add(from, to);
        }

        public void Apply() => apply();
    }
}

namespace MonoMod.RuntimeDetour.HookGen
{
    // One Harmony prefix a hooked method runs its hooks (orig, self, args), the last added first; orig calls the next or the method
    public static class HookEndpointManager
    {
        private static readonly Harmony harmony = new("MonoMod.RuntimeDetour.HookGen");
        private static readonly Dictionary<MethodBase, List<Delegate>> hooks = new();
        [ThreadStatic]
        private static MethodBase runOriginal;

        public static void Add(MethodBase method, Delegate hookDelegate)
        {
            if (!hooks.TryGetValue(method, out var methodHooks))
            {
                hooks[method] = methodHooks = new();
                harmony.Patch(method, new HarmonyMethod(typeof(HookEndpointManager).GetMethod(nameof(Prefix), BindingFlags.NonPublic | BindingFlags.Static)));
            }
            methodHooks.Add(hookDelegate);
        }

        public static void Remove(MethodBase method, Delegate hookDelegate)
        {
            if (hooks.TryGetValue(method, out var methodHooks) && methodHooks.Remove(hookDelegate) && methodHooks.Count == 0)
            {
                hooks.Remove(method);
                harmony.Unpatch(method, HarmonyPatchType.Prefix, harmony.Id);
            }
        }

        private static bool Prefix(MethodBase __originalMethod, object __instance, object[] __args)
        {
            if (runOriginal == __originalMethod)
            {
                runOriginal = null;
                return true;
            }
            Call(__originalMethod, hooks[__originalMethod].Count - 1, new[] { __instance }.Concat(__args).ToArray());
            return false;
        }

        private static void Call(MethodBase method, int hookIndex, object[] selfAndArgs)
        {
            if (hookIndex < 0)
            {
                runOriginal = method;
                method.Invoke(selfAndArgs[0], selfAndArgs.Skip(1).ToArray());
                return;
            }
            var hook = hooks[method][hookIndex];
            var origType = hook.Method.GetParameters()[0].ParameterType;
            var origParameters = origType.GetMethod("Invoke").GetParameters().Select(parameter => Expression.Parameter(parameter.ParameterType)).ToArray();
            var callNext = Expression.Call(typeof(HookEndpointManager).GetMethod(nameof(Call), BindingFlags.NonPublic | BindingFlags.Static), Expression.Constant(method), Expression.Constant(hookIndex - 1), Expression.NewArrayInit(typeof(object), origParameters.Select(parameter => Expression.Convert(parameter, typeof(object)))));
            // Hooks and the original run through reflection here, so their exceptions reach
            // callers wrapped in TargetInvocationException, unlike in a MonoMod detour.
            hook.DynamicInvoke(new object[] { Expression.Lambda(origType, callNext, origParameters).Compile() }.Concat(selfAndArgs).ToArray());
        }
    }
}
