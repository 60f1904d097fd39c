using Microsoft.Xna.Framework;
using Monocle;
using Celeste;
using Celeste.Mod.Entities;

namespace Celeste.Mod.hELPER
{
    [CustomEntity("hELPER/ReverseBhopTrigger")]
    class ReverseBhopTrigger : Trigger
    {
        public readonly bool State;
        private bool storedState;
        public ReverseBhopController Controller { get; private set; }

        public ReverseBhopTrigger(EntityData data, Vector2 offset) : base(data, offset)
        {
            State = data.Bool("state");
        }

        public bool RegisterController(ReverseBhopController controller)
        {
            // if another controller has already been attached or registered, don't try to create a new one.
            if (Controller != null)
            {
                return false;
            }
            // A controller created here is not added to the scene and only holds State for this
            // trigger.
            if (controller != null)
                Controller = controller;
            else
                Controller = new ReverseBhopController(Vector2.Zero, false);
            return true;
        }

        /// <summary>
        /// Creates a new room-only ReverseBhopController if there isn't one within the room. 
        /// Gets all ReverseBhopTriggers within the room, then registers the controller <seealso cref="RegisterController"/>.
        /// </summary>
        public override void Awake(Scene scene)
        {
            base.Awake(scene);
            ReverseBhopController roomController = scene.Entities.FindFirst<ReverseBhopController>();
            // Every trigger in the room shares the first controller found. If none exists, one is
            // created and added to the room. Later Awake calls return false and keep the first
            // registration.
            if (roomController == null)
                scene.Add(roomController = new ReverseBhopController(Vector2.Zero, false));
            scene.Entities.FindAll<ReverseBhopTrigger>().ForEach(t => t.RegisterController(roomController));
        }

        public override void OnEnter(Player player)
        {
            base.OnEnter(player);
            // The controller's state is saved on entry and restored on leave. With overlapping
            // triggers, the value restored depends on the order they are left.
            storedState = Controller.State;
            Controller.State = State;
        }
        public override void OnLeave(Player player)
        {
            base.OnLeave(player);
            Controller.State = storedState;
        }
    }

}
