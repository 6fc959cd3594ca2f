/*
 * Builds one-keyframe animations for a UI control's color, opacity, bounds, local location, local
 * size and local zoom, and supplies the interpolators that apply them. Each factory puts a single
 * keyframe holding the target value and easing curve into a Timeline. It hooks in the matching
 * Interpolate method and sets GetFirstKey to read the control's current value of that same
 * property. The interpolators unbox both keys to the property's type and write the blended value
 * straight onto the control.
 */
using STMG.UI;
using STMG.UI.Control;
using STMG.Utility;
using System;

namespace Sweet_Transit.UIPresets
{
    public static class AnimationPresets
    {
        public static Animation Color(Microsoft.Xna.Framework.Color to, float seconds, Func<float, float> curve = null)
        {
            var animation = new Animation();

            var keyframes = new Timeline();
            // Only the end keyframe is added, placed at seconds; curve may stay null and is passed
            // to Keyframe unchanged.
            keyframes.AddKeyframe(new Keyframe(to, curve), seconds);
            keyframes.OnInterpolate = InterpolateColor;
            // The start key is read from the control itself, so the animation begins from whatever
            // color the control has at that time.
            keyframes.GetFirstKey = (control) => control.Color;
            animation.SetKeyframes(keyframes);

            return animation;
        }

        public static Animation Opacity(float to, float seconds = 0.2f, Func<float, float> curve = null)
        {
            var animation = new Animation();

            var keyframes = new Timeline();
            keyframes.AddKeyframe(new Keyframe(to, curve), seconds);
            keyframes.OnInterpolate = InterpolateOpacity;
            keyframes.GetFirstKey = (control) => control.Opacity;
            animation.SetKeyframes(keyframes);

            return animation;
        }

        public static Animation Bounds(ContentRectangle to, float seconds = 0.2f, Func<float, float> curve = null)
        {
            var animation = new Animation();

            var keyframes = new Timeline();
            keyframes.AddKeyframe(new Keyframe(to, curve), seconds);
            keyframes.OnInterpolate = InterpolateRect;
            // GetRectangle supplies the start key, so the boxed value InterpolateRect receives as
            // its start must be a ContentRectangle.
            keyframes.GetFirstKey = (control) => control.GetRectangle();
            animation.SetKeyframes(keyframes);

            return animation;
        }

        public static Animation Location(Microsoft.Xna.Framework.Vector2 to, float seconds = 0.2f, Func<float, float> curve = null)
        {
            var animation = new Animation();

            var keyframes = new Timeline();
            keyframes.AddKeyframe(new Keyframe(to, curve), seconds);
            keyframes.OnInterpolate = InterpolateVector2;
            // Location_local is both read here and written by InterpolateVector2, so the motion is
            // in local coordinates.
            keyframes.GetFirstKey = (control) => control.Location_local;
            animation.SetKeyframes(keyframes);

            return animation;
        }

        public static Animation Size(Microsoft.Xna.Framework.Vector2 to, float seconds, Func<float, float> curve = null)
        {
            var animation = new Animation();

            var keyframes = new Timeline();
            keyframes.AddKeyframe(new Keyframe(to, curve), seconds);
            keyframes.OnInterpolate = InterpolateVector2Size;
            keyframes.GetFirstKey = (control) => control.Size_local;
            animation.SetKeyframes(keyframes);

            return animation;
        }

        public static Animation Zoom(float to, float seconds = 0.2f, Func<float, float> curve = null)
        {
            var animation = new Animation();

            var keyframes = new Timeline();
            keyframes.AddKeyframe(new Keyframe(to, curve), seconds);
            keyframes.OnInterpolate = InterpolateZoom;
            keyframes.GetFirstKey = (control) => control.Zoom_local;
            animation.SetKeyframes(keyframes);

            return animation;
        }







        /// <summary>
        /// Both casts need an exact boxed Color; unlike the opacity, rect and zoom interpolators
        /// there is no catch, so a wrong type throws to the caller.
        /// </summary>
        public static void InterpolateColor(IControl control, object a, object b, float percent)
        {
            var colorA = (Microsoft.Xna.Framework.Color)a;
            var colorB = (Microsoft.Xna.Framework.Color)b;
            control.Color = ColorUtility.Lerp(colorA, colorB, percent);
        }

        public static void InterpolateOpacity(IControl control, object a, object b, float percent)
        {
            try
            {
                // Linear blend of start and end: from 0.2 to 1 at percent 0.5 gives 0.2 * 0.5 + 1
                // * 0.5 = 0.6. Unboxing with (float) needs boxed floats; any exception is
                // swallowed, and that frame leaves Opacity as it was.
                control.Opacity = (float)a * (1f - percent) + (float)b * percent;
            } catch { }
        }

        public static void InterpolateRect(IControl control, object a, object b, float percent)
        {
            try
            {
                var rectA = (ContentRectangle)a;
                var rectB = (ContentRectangle)b;
                // Interpolate is called on the unboxed start rectangle with the end and percent,
                // and that rectangle is then forced onto the control through OverrideRectangle.
                rectA.Interpolate(rectB, percent);
                control.OverrideRectangle(rectA);
            }
            catch { }
        }

        public static void InterpolateVector2(IControl control, object a, object b, float percent)
        {
            // Per-component blend: from (0,0) to (100,40) at percent 0.25 gives (25,10).
            control.Location_local = (Microsoft.Xna.Framework.Vector2)a * (1f - percent) + (Microsoft.Xna.Framework.Vector2)b * percent;
        }

        public static void InterpolateVector2Size(IControl control, object a, object b, float percent)
        {
            control.Size_local = (Microsoft.Xna.Framework.Vector2)a * (1f - percent) + (Microsoft.Xna.Framework.Vector2)b * percent;
        }

        public static void InterpolateZoom(IControl control, object a, object b, float percent)
        {
            try
            {
                // Same linear blend as opacity, with exceptions swallowed so a failed frame leaves
                // Zoom_local unchanged.
                control.Zoom_local = (float)a * (1f - percent) + (float)b * percent;
            }
            catch { }
        }
    }
}
