using MonoMod.Cil;
using Mono.Cecil.Cil;
using Monocle;

namespace Celeste.Mod.hELPER
{
    public class MainModule : EverestModule
    {
        public static MainModule Instance;
        public override void Load()
        {
            // Both hooks use the same static methods in Load and Unload, so each pair must stay
            // matched.
            On.Celeste.LightBeam.DrawTexture += FlagControlledLightBeam.DrawTextureHook;
            IL.Celeste.Player.Jump += ReverseBhopController.JumpHook;
        }
        public override void Unload()
        {
            On.Celeste.LightBeam.DrawTexture -= FlagControlledLightBeam.DrawTextureHook;
            IL.Celeste.Player.Jump -= ReverseBhopController.JumpHook;
        }

        public MainModule() => Instance = this;
    }
}
