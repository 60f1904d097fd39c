// Stand-in for the game engine Monocle: scenes, entities, components, hitboxes, images, coroutines,
// tweens and easings, with only the members the mod and its host call. Nothing is drawn.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;

namespace Monocle
{
    public static class Engine
    {
        /// <summary>
        /// A fixed 1/60 s in this stub. Monocle sets DeltaTime each frame from the elapsed time
        /// scaled by TimeRate.
        /// </summary>
        public static float DeltaTime = 1f / 60f;
    }

    public class Scene
    {
        public readonly EntityList Entities = new EntityList();

        /// <summary>
        /// This stub adds the entity and calls Added at once, and never calls Awake. Monocle queues
        /// the entity until the list updates, then calls Awake.
        /// </summary>
        public void Add(Entity entity)
        {
            Entities.Add(entity);
            entity.Added(this);
        }

        public virtual void Update()
        {
            foreach (Entity entity in Entities.ToArray())
            {
                if (entity.Active)
                    entity.Update();
            }
        }
    }

    public class EntityList : List<Entity>
    {
        public T FindFirst<T>() where T : Entity => this.OfType<T>().FirstOrDefault();

        public List<T> FindAll<T>() where T : Entity => this.OfType<T>().ToList();
    }

    public class ComponentList : List<Component>
    {
    }

    public class Entity
    {
        public Vector2 Position;
        public int Depth;
        public bool Active = true;
        public Hitbox Collider;
        public Scene Scene { get; private set; }
        public readonly ComponentList Components = new ComponentList();

        public Entity(Vector2 position)
        {
            Position = position;
        }

        public float X => Position.X;
        public float Y => Position.Y;
        public float Width => Collider?.Width ?? 0;
        public float Height => Collider?.Height ?? 0;

        public T SceneAs<T>() where T : Scene => Scene as T;

        public void Add(Component component)
        {
            Components.Add(component);
            component.Added(this);
        }

        public void Remove(Component component)
        {
            if (Components.Remove(component))
                component.Entity = null;
        }

        public virtual void Added(Scene scene)
        {
            Scene = scene;
        }

        public virtual void Awake(Scene scene)
        {
        }

        public virtual void Update()
        {
            foreach (Component component in Components.ToArray())
            {
                if (component.Active && component.Entity == this)
                    component.Update();
            }
        }

        public virtual void Render()
        {
        }

        public bool CollideCheck(Entity other)
        {
            if (Collider == null || other.Collider == null)
                return false;
            Vector2 a = Position + Collider.Position, b = other.Position + other.Collider.Position;
            return a.X < b.X + other.Width && b.X < a.X + Width && a.Y < b.Y + other.Height && b.Y < a.Y + Height;
        }
    }

    public class Component
    {
        public Entity Entity { get; internal set; }
        public bool Active;

        /// <summary>
        /// The visible argument is ignored here, while Monocle stores it as Visible.
        /// </summary>
        public Component(bool active, bool visible)
        {
            Active = active;
        }

        public Scene Scene => Entity?.Scene;

        public T SceneAs<T>() where T : Scene => Scene as T;

        public virtual void Added(Entity entity)
        {
            Entity = entity;
        }

        public virtual void Update()
        {
        }

        public void RemoveSelf() => Entity?.Remove(this);
    }

    public class Hitbox
    {
        public Vector2 Position;
        public float Width, Height;

        /// <summary>
        /// Position comes first here. Monocle's Hitbox constructor takes (width, height, x, y).
        /// </summary>
        public Hitbox(float x, float y, float width, float height)
        {
            Position = new Vector2(x, y);
            Width = width;
            Height = height;
        }
    }

    /// <summary>
    /// A blank placeholder of a given size: there is no art.
    /// </summary>
    public class MTexture
    {
        public readonly int Width, Height;

        public MTexture(int width, int height)
        {
            Width = width;
            Height = height;
        }
    }

    public class Atlas : Dictionary<string, MTexture>
    {
    }

    public static class GFX
    {
        public static readonly Atlas Game = new Atlas();
    }

    public class Image : Component
    {
        public readonly MTexture Texture;
        public Vector2 Origin;
        public bool FlipX, FlipY;
        public float Rotation;
        public Color Color = Color.White;

        public Image(MTexture texture) : base(false, true)
        {
            Texture = texture;
        }

        public void SetColor(Color color)
        {
            Color = color;
        }
    }

    public class Coroutine : Component
    {
        private readonly IEnumerator routine;
        private readonly bool removeOnComplete;
        private float waitTimer;

        public Coroutine(IEnumerator routine, bool removeOnComplete) : base(true, false)
        {
            this.routine = routine;
            this.removeOnComplete = removeOnComplete;
        }

        public override void Update()
        {
            if ((waitTimer -= Engine.DeltaTime) > 0)
                return;
            if (routine.MoveNext())
                waitTimer = routine.Current as float? ?? 0;
            else
            {
                Active = false;
                if (removeOnComplete)
                    RemoveSelf();
            }
        }
    }

    public class Tween : Component
    {
        public enum TweenMode { Oneshot }

        public TweenMode Mode;
        public Ease.Easer Easer;
        public float Duration, TimeLeft, Eased;
        public Action<Tween> OnUpdate, OnComplete;

        private Tween() : base(false, false)
        {
        }

        public static Tween Create(TweenMode mode, Ease.Easer easer = null, float duration = 1f, bool start = false)
        {
            return new Tween { Mode = mode, Easer = easer, Duration = duration, TimeLeft = duration, Active = start };
        }

        public void Stop() => Active = false;

        public override void Update()
        {
            TimeLeft = Math.Max(0, TimeLeft - Engine.DeltaTime);
            float percent = TimeLeft > 0 ? 1 - TimeLeft / Duration : 1;
            Eased = Easer?.Invoke(percent) ?? percent;
            OnUpdate?.Invoke(this);
            if (TimeLeft > 0)
                return;
            Active = false;
            OnComplete?.Invoke(this);
            if (Mode == TweenMode.Oneshot)
                RemoveSelf();
        }
    }

    public static class Ease
    {
        public delegate float Easer(float t);

        public static readonly Easer Linear = t => t;
        public static readonly Easer QuadIn = t => t * t;
        public static readonly Easer QuadOut = t => 1 - (1 - t) * (1 - t);
        public static readonly Easer SineInOut = t => (1 - (float)Math.Cos(t * Math.PI)) / 2;

        /// <summary>
        /// Runs an easing backwards in value: 1 - easer(t).
        /// </summary>
        public static Easer Invert(Easer easer) => t => 1 - easer(t);
    }
}
