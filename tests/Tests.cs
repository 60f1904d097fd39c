/*
 * Tests the mod's entities inside the stub game. Each test builds a room from map data, moves a
 * player with MoveTo and asserts on decal images, colours, death, jump speed or which beam strips
 * are cut. A level update runs Player.Update, which reads Input.MoveX and fires trigger callbacks
 * and PlayerCollider callbacks. Without hooks, the stub jump turns the fixed starting speed of -90
 * into -90 + 40 × MoveX. The module is registered once, so every test shares its hooks, and a test
 * that unloads it must load it again.
 */
using System.Linq;
using Microsoft.Xna.Framework;
using Monocle;
using Celeste;
using Celeste.Mod;
using Celeste.Mod.hELPER;
using Xunit;

// The hooks are static and the module is loaded once for all tests.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    public class ModTests
    {
        /// <summary>
        /// Shared by all tests. The static constructor registers it, and Register calls Load.
        /// </summary>
        private static readonly MainModule module = new MainModule();

        static ModTests()
        {
            Everest.Register(module);
            // Gives the decals' decalPath "box" a 16×8 texture, from which the expected origin (8,
            // 8) follows.
            GFX.Game["decals/box"] = new MTexture(16, 8);
        }

        private static EntityData Data(string id, float x, float y, int width, int height, params (string Key, object Value)[] values) =>
            new EntityData { Name = "hELPER/" + id, Position = new Vector2(x, y), Width = width, Height = height, Values = values.ToDictionary(v => v.Key, v => v.Value) };

        /// <summary>
        /// Data positions and MoveTo coordinates are relative to this offset of (-50, 20).
        /// </summary>
        private static Level Room(params EntityData[] entities) =>
            new Level(new Session(new LevelData { Position = new Vector2(-50, 20), Entities = entities.ToList() }));

        /// <summary>
        /// Reuses the level's first Player, so Dead and each trigger's Triggered flag carry over
        /// between calls on one level. A new player is added last, so it updates after the room's
        /// entities in the same frame.
        /// </summary>
        private static Player MoveTo(Level level, float x, float y)
        {
            Player player = level.Entities.FindFirst<Player>();
            if (player == null)
                level.Add(player = new Player(Vector2.Zero));
            player.Position = level.LevelOffset + new Vector2(x, y);
            level.Update();
            return player;
        }

        /// <summary>
        /// With no hook, MoveX 1 gives -90 + 40 = -50. With reversal on, the tests expect 130.
        /// </summary>
        private static float Jump(Level level, float x, float y, int moveX = 1)
        {
            Input.MoveX = moveX;
            Player player = MoveTo(level, x, y);
            player.Speed = new Vector2(-90, 0);
            player.Jump();
            return player.Speed.X;
        }

        /// <summary>
        /// 0.5 s runs 30 updates of 1/60 s.
        /// </summary>
        private static void Play(Level level, float seconds)
        {
            for (int frame = 0; frame < seconds * 60; frame++)
                level.Update();
        }

        /// <summary>
        /// Gives one bool per strip in drawing order, from left to right. A 32-wide beam gives 8
        /// strips.
        /// </summary>
        private static bool[] CutStrips(LightBeam beam, int partialLength)
        {
            beam.Render();
            return beam.Strips.Select(s => s.Length == partialLength).ToArray();
        }

        [Fact]
        public void CustomDecalTakesItsImageFromTheDataAndKillsOnTouch()
        {
            Level level = Room(Data("CustomDecal", 40, 40, 0, 0, ("decalPath", "box"), ("decalOrigin", "BottomMiddle"), ("flipY", true), ("rotation", 0.5f), ("depth", 7)));
            CustomDecal decal = level.Entities.FindFirst<CustomDecal>();
            Image image = decal.Components.OfType<Image>().Single();
            // BottomMiddle of a 16×8 texture is (8, 8). FlipX stays false because it is not in the
            // data.
            Assert.Equal((new Vector2(8, 8), false, true, 0.5f, 7), (image.Origin, image.FlipX, image.FlipY, image.Rotation, decal.Depth));
            // The order matters because nothing resets Dead. The hitbox spans y 49..60 here and y
            // 27..38 on the next line.
            Assert.False(MoveTo(level, 40, 60).Dead);
            Assert.True(MoveTo(level, 40, 38).Dead);
        }

        [Fact]
        public void ColourChangeTriggerRecoloursImagesInsideItOfTheAffectedTypes()
        {
            EntityData[] decals = { Data("CustomDecal", 10, 10, 0, 0, ("decalPath", "box")), Data("CustomDecal", 64, 64, 0, 0, ("decalPath", "box")), Data("CustomDecal", 65, 10, 0, 0, ("decalPath", "box")) };
            // Each call builds a fresh room, so every image starts white. Against the 64×64
            // trigger at the origin, the decals at (10, 10) and (64, 64) are expected recoloured
            // and the one at (65, 10) is not.
            Color[] Colours(string affectedTypes) => Room(decals.Append(Data("ColourChangeTrigger", 0, 0, 64, 64, ("colour", "#80FF0000"), ("affectedTypes", affectedTypes))).ToArray())
                .Entities.OfType<CustomDecal>().Select(d => d.Components.OfType<Image>().Single().Color).ToArray();
            Color red = new Color(255, 0, 0, 128);
            Assert.Equal(new[] { red, red, Color.White }, Colours(""));
            // An empty list and a list padded with empty entries are both expected to reach the
            // decals. A list naming only Celeste.Player leaves them white.
            Assert.Equal(new[] { red, red, Color.White }, Colours(",Celeste.Mod.hELPER.CustomDecal,"));
            Assert.Equal(new[] { Color.White, Color.White, Color.White }, Colours("Celeste.Player"));
        }

        [Fact]
        public void FlagControlledKillTriggerKillsWhileItsFlagIsSetOrWhenItHasNone()
        {
            Level level = Room(Data("FlagControlledKillTrigger", 0, 0, 16, 16, ("flag", "danger")), Data("FlagControlledKillTrigger", 100, 0, 16, 16));
            // The hitbox spans x 4..12, inside the flagged trigger only, and the player lives
            // while the flag is unset.
            Assert.False(MoveTo(level, 8, 8).Dead);
            level.Session.SetFlag("danger");
            Assert.True(MoveTo(level, 8, 8).Dead);
            // This uses a new room because the first room's player is already dead. A trigger with
            // no flag is expected to kill at once.
            Level unflagged = Room(Data("FlagControlledKillTrigger", 100, 0, 16, 16));
            Assert.True(MoveTo(unflagged, 108, 8).Dead);
        }

        [Fact]
        public void EntityDataTrackerTracksByIDsElseByNames()
        {
            Level level = Room(Data("CustomDecal", 0, 0, 0, 0, ("decalPath", "box")), Data("CustomDecal", 50, 0, 0, 0, ("decalPath", "box")), Data("FlagControlledKillTrigger", 100, 0, 16, 16));
            // The IDs are given after the entities were built, so entities[i] matches data ID i +
            // 1.
            for (int i = 0; i < 3; i++)
                level.Session.LevelData.Entities[i].ID = i + 1;
            Entity[] entities = level.Entities.ToArray();
            // The player is placed away from all three entities and owns each tracker. It is added
            // after the copy on the previous line, so entities holds only the room's three.
            Player owner = MoveTo(level, 200, 200);
            EntityDataTracker Track(int[] ids, string[] names)
            {
                EntityDataTracker tracker = new EntityDataTracker(ids, names);
                owner.Add(tracker);
                return tracker;
            }
            Assert.Equal(new[] { entities[1] }, Track(new[] { 2 }, null).TrackedEntities);
            Assert.Equal(new[] { entities[0], entities[1] }, Track(new int[0], new[] { "hELPER/CustomDecal" }).TrackedEntities);
            // When IDs are given, they win over names, and only ID 1 is tracked.
            Assert.Equal(new[] { entities[0] }, Track(new[] { 1 }, new[] { "hELPER/FlagControlledKillTrigger" }).TrackedEntities);
            EntityDataTracker none = Track(null, new string[0]);
            Assert.Null(none.TrackedEntities);
            Assert.False(none.HasEntity(entities[0]));
            Assert.Equal("<null>", none.ToString());
        }

        [Fact]
        public void MainModuleUnloadBringsBackTheOriginalJumpAndBeam()
        {
            Level level = Room(Data("ReverseBhopController", 0, 0, 0, 0, ("state", true)),
                Data("FlagControlledLightBeam", 0, 0, 32, 64, ("partialLength", 16), ("watchedFlag", "beam"), ("easingDuration", 0.5f)));
            LightBeam beam = level.Entities.FindFirst<LightBeam>();
            level.Session.SetFlag("beam");
            // The beam is played 1.5 s first, past the 1.35 s by which the beam test expects every
            // strip cut.
            Play(level, 1.5f);
            try
            {
                module.Unload();
                Assert.Equal(-50, Jump(level, 0, 0));
                Assert.DoesNotContain(true, CutStrips(beam, 16));
            }
            finally
            {
                // Reloads even when an assertion fails, so later tests still run with the hooks.
                module.Load();
            }
            Assert.Equal(130, Jump(level, 0, 0));
            Assert.DoesNotContain(false, CutStrips(beam, 16));
        }

        [Fact]
        public void ReverseBhopControllerReversesTheJumpWhileItsStateIsOn()
        {
            Level on = Room(Data("ReverseBhopController", 0, 0, 0, 0, ("state", true)));
            Assert.Equal(130, Jump(on, 0, 0));
            // With MoveX 0 and reversal on, the test expects 0, whereas the unhooked stub would
            // give -90.
            Assert.Equal(0, Jump(on, 0, 0, 0));
            // A controller without a state is expected to act like having no controller.
            Assert.Equal(-50, Jump(Room(Data("ReverseBhopController", 0, 0, 0, 0)), 0, 0));
            Assert.Equal(-50, Jump(Room(), 0, 0));
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void ReverseBhopTriggerSetsTheStateInsideItAndRestoresItOnLeaving(bool controllerPlaced)
        {
            EntityData trigger = Data("ReverseBhopTrigger", 0, 0, 32, 32, ("state", true));
            Level level = controllerPlaced ? Room(Data("ReverseBhopController", 0, 0, 0, 0), trigger) : Room(trigger);
            // At (100, 100) the player is outside the 32×32 trigger, and at (16, 16) it is inside.
            // Leaving is expected to restore -50 whether or not a controller is placed.
            Assert.Equal(-50, Jump(level, 100, 100));
            Assert.Equal(130, Jump(level, 16, 16));
            Assert.Equal(-50, Jump(level, 100, 100));
        }

        [Fact]
        public void FlagControlledLightBeamCutsAcrossWhenItsFlagChanges()
        {
            Level level = Room(Data("FlagControlledLightBeam", 0, 0, 32, 64, ("partialLength", 16), ("watchedFlag", "beam"), ("easingDuration", 0.5f), ("easing", "Linear")),
                Data("FlagControlledLightBeam", 100, 0, 32, 64, ("partialLength", 16), ("watchedFlag", "beam"), ("easingDuration", 0.5f), ("flipped", true)));
            FlagControlledLightBeam beam = level.Entities.FindFirst<FlagControlledLightBeam>(), flipped = level.Entities.FindAll<FlagControlledLightBeam>()[1];
            Assert.DoesNotContain(true, CutStrips(beam, 16));
            level.Session.SetFlag("beam");
            // Nothing is cut 0.65 s after the flag is set. By 0.95 s a run of strips is cut, and
            // by 1.35 s every strip is cut.
            Play(level, 0.65f);
            Assert.DoesNotContain(true, CutStrips(beam, 16));
            Play(level, 0.3f);
            bool[] cut = CutStrips(beam, 16), flippedCut = CutStrips(flipped, 16);
            // Each OrderBy check holds only when all true strips come first. The plain beam is cut
            // from its leftmost strip and the flipped beam from its rightmost.
            Assert.True(cut.First() && !cut.Last() && cut.SequenceEqual(cut.OrderByDescending(c => c)));
            Assert.True(!flippedCut.First() && flippedCut.Last() && flippedCut.SequenceEqual(flippedCut.OrderBy(c => c)));
            Play(level, 0.4f);
            Assert.DoesNotContain(false, CutStrips(beam, 16).Concat(CutStrips(flipped, 16)));
            level.Session.SetFlag("beam", false);
            // After 1.3 s with the flag cleared, no strip is expected to stay cut.
            Play(level, 1.3f);
            Assert.DoesNotContain(true, CutStrips(beam, 16));
        }
    }
}
