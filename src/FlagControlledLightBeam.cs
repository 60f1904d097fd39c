using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using Microsoft.Xna.Framework;
using Monocle;
using Celeste;
using Celeste.Mod.Entities;

/// <summary>
/// Modifies vanilla LightBeam; the light beam's length as well as direction, orientation, etc. can be controlled by a flag.
/// </summary>
namespace Celeste.Mod.hELPER
{
    [CustomEntity("hELPER/FlagControlledLightBeam")]
    class FlagControlledLightBeam : LightBeam
    {
        public int PartialLength;
        private readonly string watchedFlag;

        private readonly float easingDuration;
        private Ease.Easer easer;

        private readonly bool flipped;        

        public FlagControlledLightBeam(EntityData data, Vector2 offset) : base(data, offset)
        {
            PartialLength = data.Int("partialLength");
            watchedFlag = data.Attr("watchedFlag", "");
            easingDuration = data.Float("easingDuration");
            // The easing is looked up by name as a public static field of Ease. An unknown name
            // falls back to Linear.
            easer = (Ease.Easer) typeof(Ease).GetField(data.Attr("easing", ""), BindingFlags.Static | BindingFlags.Public)
                                             ?.GetValue(null) ?? Ease.Linear;
            flipped = data.Bool("flipped");
            // reversed is still false here, so the beam starts at the t=0 end: -LightWidth/2
            // unflipped, or +LightWidth/2 when flipped.
            cutoff = cutoffFromNormalisedValue(0f);
        }

        public override void Awake(Scene scene)
        {
            base.Awake(scene);
            // Taken at Awake so a flag already set when the room loads does not start a
            // transition.
            previousFlagState = SceneAs<Level>().Session.GetFlag(watchedFlag);
            Add(new Coroutine(Listen(), true));
        }

        /// <summary>
        /// This is -1 when exactly one of flipped and reversed is true.
        /// </summary>
        private float direction => flipped ^ reversed ? -1 : 1;

        /// <summary>
        /// Maps t in [0, 1] across the beam width around its centre. With LightWidth 32 and
        /// direction 1: t=0 gives -16, t=0.5 gives 0, and t=1 gives 16.
        /// </summary>
        private float cutoffFromNormalisedValue(float t) => direction * (t - 0.5f) * LightWidth;
        
        /// <summary>
        /// Changes where the LightBeam's light stops based on the values assigned within FlagControlledLightBeam
        ///     <seealso cref="FlagControlledLightBeam.cutoffFromNormalisedValue"/> 
        /// </summary>
        /// <param name="orig"> The DrawTexture method that gets overriden. </param>
        /// <param name="self"> The LightBeam that DrawTexture is going to be applied to. </param>
        /// <param name="offset"> The offset to determine where to start drawing the lightbeam horizontally. </param>
        /// <param name="width"> The width of the lightbeam. </param>
        /// <param name="length"> The length of the lightbeam. </param>
        /// <param name="alpha"> The opacity of the lightbeam (range [0, 1]). </param>
        public static void DrawTextureHook(On.Celeste.LightBeam.orig_DrawTexture orig, LightBeam self, float offset, float width, float length, float alpha)
        {
            if (self is FlagControlledLightBeam flcLightBeam)
            {
                // Each strip's edge is its offset minus half its width in the current direction.
                // Strips on the side of cutoff chosen by flipped == reversed are drawn with
                // PartialLength instead of their own length.
                if ((offset - flcLightBeam.direction * width / 2 < flcLightBeam.cutoff) == (flcLightBeam.flipped == flcLightBeam.reversed))
                {
                    length = flcLightBeam.PartialLength;
                }
            }
            orig.Invoke(self, offset, width, length, alpha);
        }

        private float cutoff;
        private void UpdateCutoff(Tween t)
        {
            cutoff = cutoffFromNormalisedValue(t.Eased);
        }
        private void FlipDirection(Tween t)
        {
            easer = Ease.Invert(easer);
            cutoff *= -1;
            reversed = !reversed;
        }

        private bool previousFlagState;

        private bool reversed = false;

        private IEnumerator<float?> Listen()
        {
            Tween tween = null;
            while (Active)
            {
                // Polls every frame until the flag differs from the last state acted on.
                while (SceneAs<Level>().Session.GetFlag(watchedFlag) == previousFlagState)
                {
                    yield return null;
                }
                // Waits 0.7 seconds before reacting. previousFlagState is then toggled without
                // re-reading the flag, so a flag changed back during the wait starts another
                // transition.
                yield return 0.7f;
                previousFlagState = !previousFlagState;
                // A running tween is stopped and removed first so that only one tween writes
                // cutoff.
                if (tween != null)
                {
                    tween.Stop();
                    Remove(tween);
                }
                tween = Tween.Create(Tween.TweenMode.Oneshot, easer, easingDuration, start:true);
                tween.OnUpdate = t =>
                {
                    cutoff = cutoffFromNormalisedValue(t.Eased);
                };
                // On completion the easer is inverted, cutoff is mirrored and reversed is toggled.
                // This flips direction, so the next transition runs the other way.
                tween.OnComplete = t =>
                {
                    easer = Ease.Invert(easer);
                    cutoff *= -1;
                    reversed = !reversed;
                };
                Add(tween);
            }
        }
    }
}
