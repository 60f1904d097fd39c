// The host's part: loads the module, builds rooms from map data, plays frames and prints what the
// mod's entities did.
using System;
using System.Linq;
using Microsoft.Xna.Framework;
using Monocle;
using Celeste;
using Celeste.Mod;
using Celeste.Mod.hELPER;

/// <summary>
/// Builds map data for a mod entity. The name gets the hELPER/ prefix, which Level matches against
/// CustomEntity ids, and the pairs become the values read by Attr, Bool, Float and Int. A key given
/// twice makes ToDictionary throw.
/// </summary>
static class Program
{
    static EntityData Data(string id, float x, float y, int width, int height, params (string Key, object Value)[] values)
    {
        return new EntityData { Name = "hELPER/" + id, Position = new Vector2(x, y), Width = width, Height = height, Values = values.ToDictionary(v => v.Key, v => v.Value) };
    }

    static Level Room(params EntityData[] entities)
    {
        // Puts the entities in a room at (320, 180), and Level adds this offset to each data
        // position. Level builds only types from modules already in Everest.Modules, so Register
        // has to run before the first Room.
        return new Level(new Session(new LevelData { Position = new Vector2(320, 180), Entities = entities.ToList() }));
    }

    static void Play(Level level, float seconds)
    {
        // Adds Engine.DeltaTime (1/60 s) to a float sum on each update, so 0.95 s gives about 57
        // updates.
        for (float t = 0; t < seconds; t += Engine.DeltaTime)
            level.Update();
    }

    /// <summary>
    /// Moves the player to (x, y) in the room and updates once. That update copies Input.MoveX into
    /// the player and fires any trigger enter or leave. The jump then starts from a fixed Speed.X
    /// of -90, and with no hook the stub gives -90 + 40 × 1 = -50.
    /// </summary>
    static float Jump(Level level, Player player, float x, float y)
    {
        player.Position = level.LevelOffset + new Vector2(x, y);
        level.Update();
        player.Speed = new Vector2(-90, 0);
        player.Jump();
        return player.Speed.X;
    }

    /// <summary>
    /// Render refills Strips with one strip per 4 pixels of width, so the 32-wide beam here gives 8
    /// strips.
    /// </summary>
    static string Cut(LightBeam beam, int partialLength)
    {
        beam.Render();
        return $"{beam.Strips.Count(s => s.Length == partialLength)} of {beam.Strips.Count} strips at length {partialLength}";
    }

    static void Main()
    {
        MainModule module = new MainModule();
        Everest.Register(module);
        // A blank 16×8 texture for the decal. Its key carries a decals/ prefix that the decalPath
        // value lacks.
        GFX.Game["decals/spike"] = new MTexture(16, 8);

        Level level = Room(
            Data("CustomDecal", 40, 40, 0, 0, ("decalPath", "spike"), ("decalOrigin", "TopRight"), ("flipX", true), ("rotation", 1.5f), ("depth", -100)),
            Data("ColourChangeTrigger", 0, 0, 64, 64, ("colour", "#FF00FF00")),
            Data("FlagControlledKillTrigger", 100, 0, 16, 16, ("flag", "danger")));
        // The player is added after the room is built, so it is never given Awake. It sits last in
        // Entities and updates after the mod's entities each frame.
        Player player = new Player(level.LevelOffset);
        level.Add(player);
        Entity decal = level.Entities.First(e => e.Components.OfType<Image>().Any());
        Image image = decal.Components.OfType<Image>().First();
        Console.WriteLine($"decal: origin {image.Origin}, flipX {image.FlipX}, flipY {image.FlipY}, rotation {image.Rotation}, depth {decal.Depth}, colour {image.Color}");
        // The hitbox spans x 28..36 and y 34..45 relative to the room.
        player.Position = level.LevelOffset + new Vector2(32, 45);
        level.Update();
        Console.WriteLine($"player on the decal: dead {player.Dead}");
        // Nothing in the stub clears Dead, so it is reset by hand before the next check.
        player.Dead = false;
        // The hitbox spans x 104..112 and y -1..10. It overlaps the kill trigger at (100, 0) but
        // not the 64×64 colour trigger.
        player.Position = level.LevelOffset + new Vector2(108, 10);
        level.Update();
        Console.WriteLine($"player in the kill trigger, flag unset: dead {player.Dead}");
        level.Session.SetFlag("danger");
        level.Update();
        Console.WriteLine($"player in the kill trigger, flag set: dead {player.Dead}");

        Input.MoveX = 1;
        Level controlled = Room(Data("ReverseBhopController", 0, 0, 0, 0, ("state", true)));
        Player jumper = new Player(Vector2.Zero);
        controlled.Add(jumper);
        Console.WriteLine($"jump with a controller on: Speed.X {Jump(controlled, jumper, 0, 0)}");
        Level plain = Room(Data("ReverseBhopController", 0, 0, 0, 0, ("state", false)));
        plain.Add(player = new Player(Vector2.Zero));
        Console.WriteLine($"jump with a controller off: Speed.X {Jump(plain, player, 0, 0)}");
        Level triggered = Room(Data("ReverseBhopTrigger", 0, 0, 32, 32, ("state", true)));
        triggered.Add(player = new Player(Vector2.Zero));
        Console.WriteLine($"jump outside a trigger: Speed.X {Jump(triggered, player, 100, 100)}");
        Console.WriteLine($"jump inside a trigger: Speed.X {Jump(triggered, player, 16, 16)}");
        Console.WriteLine($"jump after leaving it: Speed.X {Jump(triggered, player, 100, 100)}");

        Level lit = Room(Data("FlagControlledLightBeam", 0, 0, 32, 64, ("partialLength", 16), ("watchedFlag", "beam"), ("easingDuration", 0.5f), ("easing", "Linear")));
        LightBeam beam = lit.Entities.OfType<LightBeam>().First();
        Console.WriteLine($"beam at rest: {Cut(beam, 16)}");
        lit.Session.SetFlag("beam");
        Play(lit, 0.95f);
        Console.WriteLine($"beam 0.95 s after its flag is set: {Cut(beam, 16)}");
        Play(lit, 0.4f);
        Console.WriteLine($"beam 1.35 s after its flag is set: {Cut(beam, 16)}");
        lit.Session.SetFlag("beam", false);
        Play(lit, 0.95f);
        Console.WriteLine($"beam 0.95 s after its flag is cleared: {Cut(beam, 16)}");
        Play(lit, 0.4f);
        Console.WriteLine($"beam 1.35 s after its flag is cleared: {Cut(beam, 16)}");

        // The flag is set again and the beam played 1.35 s, so the last line shows what Unload
        // takes from the jump and the beam.
        lit.Session.SetFlag("beam");
        Play(lit, 1.35f);
        module.Unload();
        Console.WriteLine($"after Unload: jump with a controller on: Speed.X {Jump(controlled, jumper, 0, 0)}; beam with its flag set: {Cut(beam, 16)}");
    }
}
