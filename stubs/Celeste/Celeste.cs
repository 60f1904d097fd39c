// Stand-in for the game Celeste: map data, the session, the level that builds a room's entities,
// triggers, the player and the light beam, with only the members the mod and its host call.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using Microsoft.Xna.Framework;
using Monocle;
using Celeste.Mod;
using Celeste.Mod.Entities;

namespace Celeste
{
    public class EntityData
    {
        public int ID;
        public string Name;
        public Vector2 Position;
        public int Width, Height;
        public Dictionary<string, object> Values = new Dictionary<string, object>();

        public string Attr(string key, string defaultValue = "") => Values.TryGetValue(key, out object value) ? value.ToString() : defaultValue;

        public bool Bool(string key, bool defaultValue = false) => Values.TryGetValue(key, out object value) ? Convert.ToBoolean(value, CultureInfo.InvariantCulture) : defaultValue;

        public float Float(string key, float defaultValue = 0f) => Values.TryGetValue(key, out object value) ? Convert.ToSingle(value, CultureInfo.InvariantCulture) : defaultValue;

        public int Int(string key, int defaultValue = 0) => Values.TryGetValue(key, out object value) ? Convert.ToInt32(value, CultureInfo.InvariantCulture) : defaultValue;
    }

    public class LevelData
    {
        public Vector2 Position;
        public List<EntityData> Entities = new List<EntityData>();
    }

    public class Session
    {
        public LevelData LevelData;
        private readonly HashSet<string> flags = new HashSet<string>();

        public Session(LevelData levelData)
        {
            LevelData = levelData;
        }

        public bool GetFlag(string flag) => flags.Contains(flag);

        public void SetFlag(string flag, bool setTo = true)
        {
            if (setTo)
                flags.Add(flag);
            else
                flags.Remove(flag);
        }
    }

    public class Level : Scene
    {
        public readonly Session Session;

        public Vector2 LevelOffset => Session.LevelData.Position;

        /// <summary>
        /// Loads the session's room: each entity whose name is a CustomEntity id of a type in a
        /// registered module's assembly is built from its data, all are added, then all awake.
        /// </summary>
        public Level(Session session)
        {
            Session = session;
            Dictionary<string, Type> types = new Dictionary<string, Type>();
            foreach (Type type in Everest.Modules.SelectMany(module => module.GetType().Assembly.GetTypes()))
            {
                foreach (string id in type.GetCustomAttribute<CustomEntityAttribute>()?.IDs ?? new string[0])
                    types[id] = type;
            }
            foreach (EntityData data in session.LevelData.Entities)
            {
                if (types.TryGetValue(data.Name, out Type type))
                    Add((Entity)Activator.CreateInstance(type, data, LevelOffset));
            }
            foreach (Entity entity in Entities.ToArray())
                entity.Awake(this);
        }
    }

    public class Trigger : Entity
    {
        public bool Triggered;

        public Trigger(EntityData data, Vector2 offset) : base(data.Position + offset)
        {
            Collider = new Hitbox(0, 0, data.Width, data.Height);
        }

        public virtual void OnEnter(Player player)
        {
        }

        public virtual void OnStay(Player player)
        {
        }

        public virtual void OnLeave(Player player)
        {
        }
    }

    /// <summary>
    /// What the host's controls hold this frame.
    /// </summary>
    public static class Input
    {
        /// <summary>
        /// A plain int that the host assigns. In Celeste, MoveX is a VirtualIntegerAxis read from
        /// the controls.
        /// </summary>
        public static int MoveX;
    }

    public class PlayerCollider : Component
    {
        public readonly Action<Player> OnCollide;

        public PlayerCollider(Action<Player> onCollide) : base(false, false)
        {
            OnCollide = onCollide;
        }
    }

    public class Player : Entity
    {
        public Vector2 Speed;
        public bool Dead;
        private int moveX;

        public Player(Vector2 position) : base(position)
        {
            Collider = new Hitbox(-4, -11, 8, 11);
        }

        /// <summary>
        /// This stub only sets Dead and ignores the direction. In Celeste, Die also starts the
        /// death sequence and returns the dead body.
        /// </summary>
        public void Die(Vector2 direction)
        {
            Dead = true;
        }

        /// <summary>
        /// Runs the jump as rewritten by the IL.Celeste.Player.Jump manipulators, else orig_Jump.
        /// </summary>
        public void Jump()
        {
            if (IL.Celeste.Player.HookedJump != null)
                IL.Celeste.Player.HookedJump(this);
            else
                orig_Jump();
        }

        private void orig_Jump()
        {
            // Only the horizontal boost of 40 × moveX is kept here. The game's jump also sets
            // vertical speed, timers and effects.
            Speed.X += 40f * moveX;
        }

        public override void Update()
        {
            moveX = Input.MoveX;
            base.Update();
            foreach (Trigger trigger in Scene.Entities.OfType<Trigger>().ToArray())
            {
                bool inside = CollideCheck(trigger);
                if (inside && !trigger.Triggered)
                {
                    trigger.Triggered = true;
                    trigger.OnEnter(this);
                }
                if (inside)
                    trigger.OnStay(this);
                else if (trigger.Triggered)
                {
                    trigger.Triggered = false;
                    trigger.OnLeave(this);
                }
            }
            foreach (Entity entity in Scene.Entities.Where(CollideCheck).ToArray())
            {
                foreach (PlayerCollider collider in entity.Components.OfType<PlayerCollider>().ToArray())
                    collider.OnCollide(this);
            }
        }
    }

    public class LightBeam : Entity
    {
        public int LightWidth, LightLength;

        /// <summary>
        /// Each strip the original DrawTexture was given at the last Render; nothing is drawn.
        /// </summary>
        public readonly List<(float Offset, float Width, float Length, float Alpha)> Strips = new List<(float, float, float, float)>();

        public LightBeam(EntityData data, Vector2 offset) : base(data.Position + offset)
        {
            LightWidth = data.Width;
            LightLength = data.Height;
        }

        public override void Render()
        {
            Strips.Clear();
            for (int left = 0; left < LightWidth; left += 4)
                DrawTexture(left + 2 - LightWidth / 2f, 4, LightLength, 1f);
        }

        private void DrawTexture(float offset, float width, float length, float alpha)
        {
            On.Celeste.LightBeam.Call((self, o, w, l, a) => self.Strips.Add((o, w, l, a)), this, offset, width, length, alpha);
        }
    }
}

namespace Celeste.Mod
{
    public abstract class EverestModule
    {
        public abstract void Load();

        public abstract void Unload();
    }

    /// <summary>
    /// The mod loader: a registered module is loaded, and its CustomEntity types are built by
    /// Level.
    /// </summary>
    public static class Everest
    {
        public static readonly List<EverestModule> Modules = new List<EverestModule>();

        public static void Register(EverestModule module)
        {
            Modules.Add(module);
            module.Load();
        }
    }
}

namespace Celeste.Mod.Entities
{
    [AttributeUsage(AttributeTargets.Class)]
    public class CustomEntityAttribute : Attribute
    {
        public readonly string[] IDs;

        public CustomEntityAttribute(params string[] ids)
        {
            IDs = ids;
        }
    }
}
