// Stand-in for the hook assemblies the mod loader generates: On.* hooks wrap a method with
// delegates, IL.* hooks rewrite its body with MonoMod.Cil manipulators.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Mono.Cecil;
using MonoMod.Cil;

namespace On.Celeste
{
    public static class LightBeam
    {
        public delegate void orig_DrawTexture(global::Celeste.LightBeam self, float offset, float width, float length, float alpha);

        public delegate void hook_DrawTexture(orig_DrawTexture orig, global::Celeste.LightBeam self, float offset, float width, float length, float alpha);

        private static readonly List<hook_DrawTexture> hooks = new List<hook_DrawTexture>();

        public static event hook_DrawTexture DrawTexture
        {
            add => hooks.Add(value);
            remove => hooks.Remove(value);
        }

        /// <summary>
        /// Calls the hooks, each handed the next as orig, the last added first and the original last.
        /// </summary>
        internal static void Call(orig_DrawTexture original, global::Celeste.LightBeam self, float offset, float width, float length, float alpha)
        {
            orig_DrawTexture chain = original;
            foreach (hook_DrawTexture hook in hooks)
            {
                orig_DrawTexture next = chain;
                chain = (s, o, w, l, a) => hook(next, s, o, w, l, a);
            }
            chain(self, offset, width, length, alpha);
        }
    }
}

namespace IL.Celeste
{
    public static class Player
    {
        private static readonly List<ILContext.Manipulator> manipulators = new List<ILContext.Manipulator>();

        /// <summary>
        /// Player.orig_Jump's body after every manipulator, or null while there is none.
        /// </summary>
        internal static Action<global::Celeste.Player> HookedJump;

        public static event ILContext.Manipulator Jump
        {
            add
            {
                manipulators.Add(value);
                Generate();
            }
            remove
            {
                manipulators.Remove(value);
                Generate();
            }
        }

        private static void Generate()
        {
            HookedJump = null;
            if (manipulators.Count == 0)
                return;
            MethodInfo original = typeof(global::Celeste.Player).GetMethod("orig_Jump", BindingFlags.NonPublic | BindingFlags.Instance);
            using AssemblyDefinition assembly = AssemblyDefinition.ReadAssembly(original.Module.FullyQualifiedName);
            ILContext context = new ILContext(assembly.MainModule.GetType(original.DeclaringType.FullName).Methods.First(m => m.Name == original.Name));
            manipulators.ForEach(manipulator => manipulator(context));
            HookedJump = (Action<global::Celeste.Player>)context.Generate(original).CreateDelegate(typeof(Action<global::Celeste.Player>));
        }
    }
}
