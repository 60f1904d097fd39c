using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Monocle;
using Celeste.Mod.Entities;

namespace Celeste.Mod.hELPER
{
    [CustomEntity("hELPER/ColourChangeTrigger")]
    class ColourChangeTrigger : Trigger
    {
        private readonly Color colour;
        private readonly bool useAffectedTypes;
        private readonly string[] affectedTypes;
        public ColourChangeTrigger(EntityData data, Vector2 offset) : base(data, offset)
        {
            // The colour is read as eight hex digits in AARRGGBB order after an optional leading
            // '#'; "#FF00FF00" gives a=255, r=0, g=255, b=0. A shorter string throws in Substring.
            string s = data.Attr("colour", "").TrimStart('#');
            int a = System.Convert.ToInt32(s.Substring(0, 2), 16);
            int r = System.Convert.ToInt32(s.Substring(2, 2), 16);
            int g = System.Convert.ToInt32(s.Substring(4, 2), 16);
            int b = System.Convert.ToInt32(s.Substring(6, 2), 16);
            colour = new Color(r, g, b, a);
            // Empty names from a blank attribute or stray commas are dropped. An empty list means
            // every entity type is affected.
            affectedTypes = data.Attr("affectedTypes", "").Split(',').Distinct().Where(type => !type.Equals("")).ToArray();
            useAffectedTypes = affectedTypes.Length != 0;
        }

        public override void Awake(Scene scene)
        {
            base.Awake(scene);
            // An entity matches by its Position only, not its hitbox, and the trigger's edges
            // count as inside. The list is copied first so the query runs on a snapshot.
            IEnumerable<ComponentList> components = 
                from boundedEntity in SceneAs<Level>().Entities.ToList().Where(
                entity => (!useAffectedTypes || affectedTypes.Contains(entity.GetType().FullName)) &&
                          (entity.Position.X >= X && entity.Position.X <= X + Width && 
                           entity.Position.Y >= Y && entity.Position.Y <= Y + Height))
                select boundedEntity.Components;
            components.Select(list => list.Where(c => c is Image).Select(c => c as Image)).Where(list => list.Any()).ToList().ForEach(list =>
            {
                list.ToList().ForEach(i => { i?.SetColor(colour); });
            });
        }
    }
}
