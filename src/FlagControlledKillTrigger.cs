using Microsoft.Xna.Framework;
using Monocle;
using Celeste;
using Celeste.Mod.Entities;

namespace Celeste.Mod.hELPER
{
    [CustomEntity("hELPER/FlagControlledKillTrigger")]
    class FlagControlledKillTrigger : Trigger
    {
        public string AssignedFlag;
        
        public FlagControlledKillTrigger(EntityData data, Vector2 offset) : base(data, offset)
        {
            AssignedFlag = data.Attr("flag", "");
        }

        public override void OnStay(Player player)
        {
            // An empty flag kills on every frame the player stays inside. Otherwise it kills only
            // while the flag is set.
            if (AssignedFlag.Equals("") || SceneAs<Level>().Session.GetFlag(AssignedFlag))
                player.Die(Vector2.Zero);
        }
    }
}
