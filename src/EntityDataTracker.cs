using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Celeste;
using Monocle;

namespace Celeste.Mod.hELPER
{
    class EntityDataTracker : Component
    {
        /// <summary>
        /// This is null when neither IDs nor names were given.
        /// </summary>
        public ReadOnlyCollection<Entity> TrackedEntities => tracked?.AsReadOnly();

        private readonly bool useIDs;
        private readonly int[] IDs;

        private readonly bool useNames;
        private readonly string[] names;

        private List<Entity> tracked;

        public bool HasEntity(Entity e)
        {
            return tracked != null && tracked.Contains(e);
        }
        
        public EntityDataTracker(int[] IDs, string[] names) : this(true, false, IDs, names) { }
        public EntityDataTracker(bool active, bool visible, int[] IDs, string[] names) : base(active, visible)
        {
            this.IDs = IDs;
            this.names = names;

            // Names are only checked when no IDs are given, so useNames stays false whenever IDs
            // are present. tracked is allocated only if one of the two is non-empty.
            useIDs = this.IDs != null && this.IDs.Any();
            if (!useIDs)
            {
                useNames = this.names != null && this.names.Any();
                if (!useNames)
                {
                    return;
                }
            }
            tracked = new List<Entity>();
        }

        /// <summary>
        /// Entities are matched by exact position equality with the placement data. Every entity at
        /// that spot matches, and one that has moved does not.
        /// </summary>
        private static IEnumerable<Entity> findEntitiesFromData(Level level, EntityData data)
        {
            return from e in level.Entities
                   where e.Position == data.Position + level.LevelOffset
                   select e;
        }

        public override void Added(Entity entity)
        {
            base.Added(entity);
            // This needs the owner to already be in a Level, and it reads only the session's
            // current room data.
            Level level = SceneAs<Level>();
            var roomEntityData = level.Session.LevelData.Entities;
            IEnumerable<Entity> foundByID = null;
            IEnumerable<Entity> foundByName = null;
            if (useIDs)
            {
                foundByID = from data in roomEntityData
                            where IDs.Contains(data.ID)
                            from e in findEntitiesFromData(level, data)
                            select e;
            }

            if (useNames)
            {
                foundByName = from data in roomEntityData
                              where names.Contains(data.Name)
                              from e in findEntitiesFromData(level, data)
                              select e;
            }
            if (foundByID == null && foundByName == null)
            {
                return;
            }

            if (foundByID == null)
            {
                tracked = foundByName.ToList();
                return;
            }

            if (foundByName == null)
            {
                tracked = foundByID.ToList();
                return;
            }
            // Only entities found by both ID and name are kept, with duplicates removed.
            tracked = foundByName.Intersect(foundByID).ToList();
        }

        public override string ToString()
        {
            // Entries are joined with no separator. A null list prints "<null>".
            return tracked?.Aggregate("", (acc, e) => acc + (e?.ToString() ?? "<null>")) ?? "<null>";
        }
    }
}
