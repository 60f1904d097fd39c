using System;
using System.Reflection;
using Mono.Cecil.Cil;
using Monocle;
using MonoMod.Cil;
using Microsoft.Xna.Framework;
using Celeste;
using Celeste.Mod.Entities;

namespace Celeste.Mod.hELPER
{
    [CustomEntity("hELPER/ReverseBhopController")]
    class ReverseBhopController : Entity
    {
        #region Reflections
        /// <summary>
        /// These are resolved by name. moveX is non-public.
        /// </summary>
        private static readonly FieldInfo
            Player_moveX = typeof(Player).GetField("moveX", BindingFlags.NonPublic | BindingFlags.Instance),
            Player_Speed = typeof(Player).GetField("Speed", BindingFlags.Public | BindingFlags.Instance),
            Vector_X = typeof(Vector2).GetField("X", BindingFlags.Public | BindingFlags.Instance);

        /// <summary>
        /// The float overload is requested explicitly so that the call matches the float loaded by
        /// ldind.r4.
        /// </summary>
        private static readonly MethodInfo Math_Abs = typeof(Math).GetMethod("Abs", BindingFlags.Public | BindingFlags.Static, null, new Type[] { typeof(float) }, null);
        #endregion

        #region Vanilla Behaviour hook
        /// <summary>
        /// Changes the vanilla Player behaviour when jumping: if at least one ReverseBhopController is present in a map, and the controller's state is set to true, the vanilla behaviour will sustain the wallsliding speed rather than slow down.
        /// </summary>
        /// <param name="context">A MonoMod.Cil.ILCursor. Used for IL code modification. </param>
        public static void JumpHook(MonoMod.Cil.ILContext context)
        {
            // This relies on the instruction order in Player.Jump. It marks the first ldflda as
            // the untouched path and the following stind.r4 as the store, then inserts new code
            // two ldflda back from that store.
            ILCursor ilc = new ILCursor(context);
            ilc.TryGotoNext(i => i.OpCode == Mono.Cecil.Cil.OpCodes.Ldflda);
            var nothingHappens = ilc.MarkLabel();
            ilc.TryGotoNext(i => i.OpCode == Mono.Cecil.Cil.OpCodes.Stind_R4);
            var storeSpeedX = ilc.MarkLabel();

            ilc.TryGotoPrev(i => i.OpCode == Mono.Cecil.Cil.OpCodes.Ldflda);
            ilc.TryGotoPrev(i => i.OpCode == Mono.Cecil.Cil.OpCodes.Ldflda);

            // The player is duplicated so the branch to the untouched path still finds it on the
            // stack.
            ilc.Emit(Mono.Cecil.Cil.OpCodes.Dup);
            // Only the first controller in the scene is read, and no controller counts as false.
            ilc.EmitDelegate<Func<Player, bool>>(p => p.SceneAs<Level>().Entities.FindFirst<ReverseBhopController>()?.State ?? false);
            ilc.Emit(Mono.Cecil.Cil.OpCodes.Brfalse_S, nothingHappens);
            // This computes Speed.X = (|Speed.X| + 40) * moveX and lets the original stind.r4
            // store it. Speed.X -90 with moveX 1 gives 130, and moveX 0 gives 0.
            ilc.Emit(Mono.Cecil.Cil.OpCodes.Ldflda, Player_Speed);
            ilc.Emit(Mono.Cecil.Cil.OpCodes.Ldflda, Vector_X);
            ilc.Emit(Mono.Cecil.Cil.OpCodes.Dup);
            ilc.Emit(Mono.Cecil.Cil.OpCodes.Ldind_R4);
            ilc.Emit(Mono.Cecil.Cil.OpCodes.Call, Math_Abs);
            ilc.Emit(Mono.Cecil.Cil.OpCodes.Ldc_R4, 40f);
            ilc.Emit(Mono.Cecil.Cil.OpCodes.Add);
            ilc.Emit(Mono.Cecil.Cil.OpCodes.Ldarg_0);
            ilc.Emit(Mono.Cecil.Cil.OpCodes.Ldfld, Player_moveX);
            ilc.Emit(Mono.Cecil.Cil.OpCodes.Conv_R4);
            ilc.Emit(Mono.Cecil.Cil.OpCodes.Mul);
            ilc.Emit(Mono.Cecil.Cil.OpCodes.Br_S, storeSpeedX);
        }
        #endregion

        public bool State;

        internal ReverseBhopController (Vector2 pos, bool state) : base(pos) => State = state;

        public ReverseBhopController(EntityData data, Vector2 offset) : this(data.Position + offset, data.Bool("state")) { }

        public override void Added(Scene scene)
        {
            base.Added(scene);
            // Active follows State only when added. JumpHook reads State directly, whatever Active
            // is.
            Active = State;
        }
    }
}
