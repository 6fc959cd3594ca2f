/*
 * Draws a single animated highlight frame over the game UI, either around a live control or around
 * a fixed screen rectangle, and keeps at most one frame in the static grid. Each request closes
 * any frame still open and builds a new one through CreateNew. CreateNew lays out a 5x5 grid: the
 * second and fourth rows and columns hold border images, and the middle cell is the hole being
 * highlighted. The show animation shrinks the frame from its current grid sizes onto the target,
 * and Interpolate writes row and column pixel sizes at each step. Control frames then pulse and
 * follow their control until it closes, while rectangle frames fade out on their own.
 */
using STMG.UI;
using STMG.UI.Control;
using Sweet_Transit.GameData;
using Sweet_Transit.UIPresets.MainMenu;
using Microsoft.Xna.Framework;
using System.Linq;

namespace Sweet_Transit.UIPresets
{
    public static class UIFocus
    {
        /// <summary>
        /// These values are passed to the animation presets and keyframes. fade_in and pulse serve
        /// both as durations and, in the control pulse, as opacity arguments.
        /// </summary>
        const float fade_in = 0.3f;
        const float fade_out = 3f;
        const float pulse = 1f;

        /// <summary>
        /// Border thickness in pixels at the start and end of the show animation. Interpolate
        /// shrinks it linearly from 100 to 6, so at percent 0.5 it is 100 - 94 * 0.5 = 53.
        /// </summary>
        const int thickness_start = 100;
        const int thickness_end = 6;

        /// <summary>
        /// The one tracked frame. Close, Get and the main-menu check all replace or null it, so the
        /// handlers capture their own grid_local copies instead of reading this field.
        /// </summary>
        static Grid grid;
        /// <summary>
        /// True only while a frame exists, is not already fading out and is still attached to a UI.
        /// </summary>
        public static bool Opened => grid != null && !grid.Closing && grid.Ui != null;

        /// <summary>
        /// Looks up the control registered under the tag and frames it with block false. Nothing
        /// happens if no control carries the tag.
        /// </summary>
        public static void TryShow(UITag tag)
        {
            IControl control_tagged = Main.ui.GetTagged((short) tag);
            if (control_tagged != null) Get(control_tagged, false);
        }
        /// <summary>
        /// Same as the one-argument overload, with offset passed on to the tag lookup.
        /// </summary>
        public static void TryShow(UITag tag, int offset)
        {
            IControl control_tagged = Main.ui.GetTagged((short) tag, offset);
            if (control_tagged != null) Get(control_tagged, false);
        }

        /// <summary>
        /// Clearing OnUpdate first stops the tracking and main-menu handlers from acting on a frame
        /// that is already closing. The field is then nulled so the next Get builds a fresh grid.
        /// </summary>
        public static void Close()
        {
            if (!Opened) return;
            grid.OnUpdate.Clear();
            grid.CloseWithAnimation(true);
            grid = null;
        }

        /// <summary>
        /// Frames a live control. The frame animates onto the control's global rectangle, then
        /// pulses and re-fits itself every update, so it follows the control if it moves or
        /// resizes. It closes once the control closes or leaves the UI. Nothing happens outside a
        /// loaded in-game world.
        /// </summary>
        public static void Get(IControl control, bool block = true)
        {
            if (!Main.World.loaded || Main.game_state != GameState.InGame) return;

            // If not exist, create new
            if (grid == null || grid.Closing || grid.Ui == null) CreateNew(new ContentSize(), control);
            // If does exist, close and create new
            else
            {
                // The old frame's handlers are dropped so it stops tracking, and it fades out
                // quickly while the new frame is built in its place.
                grid.OnUpdate.Clear();
                grid.SetCloseAnimation(AnimationPresets.Opacity(0f, fade_in));
                grid.CloseWithAnimation(true);
                CreateNew(new ContentSize(), control);
            }

            // Add pulsing for input device selection
            Animation animation = AnimationPresets.Opacity(fade_in, pulse, Keyframe.EaseInOut);
            // A second keyframe returns to opacity 1 after one time unit, and loop repeats the
            // pair for as long as the frame stays open.
            animation.Keyframes[0].AddKeyframe(new Keyframe(pulse, Keyframe.EaseInOut), pulse);
            animation.loop = true;

            // Tracking starts only after the show animation ends, so the per-update re-fit does
            // not fight the size animation.
            bool track = false;
            // Captured copy of this frame, so the handlers keep acting on it even after the static
            // field points to a newer frame.
            Grid grid_local = grid;
            grid.OnAnimationEnd += () =>
            {
                track = true;
                grid_local.SetAnimation(animation);
            };
            grid.OnUpdate += () =>
            {
                // With percent 1 the start drops out ((end - start) * 1 + start = end) and the
                // thickness is the final 6 pixels. This snaps the frame onto the control's current
                // rectangle in the static grid.
                if (track) Interpolate(grid_local, default(ContentSize), default(ContentSize), pulse, control);
                if (control.Closing || control.Ui == null)
                {
                    grid_local.CloseWithAnimation(true);
                    grid_local.OnUpdate.Clear();
                }
            };

            // block drives Mouse_visible on the grid itself. The border images are mouse-visible
            // either way.
            grid.Mouse_visible = block;
        }
        /// <summary>
        /// Frames a fixed screen rectangle. It animates in like the control version, but as soon as
        /// the show animation ends it closes with a slow fade instead of pulsing.
        /// </summary>
        public static void Get(ContentSize size, bool block = true)
        {
            if (!Main.World.loaded || Main.game_state != GameState.InGame) return;

            // If not exist, create new
            if (grid == null || grid.Closing || grid.Ui == null) CreateNew(size);
            // If does exist, close and create new
            else
            {
                grid.OnUpdate.Clear();
                grid.SetCloseAnimation(AnimationPresets.Opacity(0f, fade_in));
                grid.CloseWithAnimation(true);
                CreateNew(size);
            }

            // Slowly fade out after showing
            Animation animation = AnimationPresets.Opacity(pulse, fade_out);
            animation.Keyframes[0].AddKeyframe(new Keyframe(0f, Keyframe.EaseIn), fade_out);
            // Replaces the quick close animation that CreateNew set, so the close triggered below
            // uses this slow fade.
            grid.SetCloseAnimation(animation);

            Grid grid_local = grid;
            grid.OnAnimationEnd += () =>
            {
                grid_local.CloseWithAnimation(true);
            };

            grid.Mouse_visible = block;
        }
        // Creates new grid from stretch
        static void CreateNew(ContentSize size, IControl control = null)
        {
            // Get control global to make a rectangle
            if (control != null) size = control.GetRectangleGlobal().global;

            // Make sure size is whole
            size = FixSize(size);

            // Create grid
            grid = new(ContentRectangle.Stretched, 5, 5);
            grid.Absolute_position = true;
            grid.Absolute_zoom = true;
            // Starts fully transparent, and the show animation raises the opacity. The quick fade
            // set next is only the default close animation, which Get(ContentSize) replaces.
            grid.Opacity = 0;
            grid.SetCloseAnimation(AnimationPresets.Opacity(0, fade_in));

            // Closes and forgets the frame as soon as the in-game main menu opens. It also nulls
            // the static field, so Opened then reports false.
            Grid grid_local = grid;
            grid.OnUpdate += () =>
            {
                // If game menu, close
                if (!InGameMainMenu.Opened) return;
                grid_local.CloseWithAnimation(true);
                grid_local.OnUpdate.Clear();
                grid = null;
            };

            // Set width and height properties
            grid.SetRow(0, SizeType.Pixel, 0f);
            // Initial layout before any animation: no offset, 6-pixel borders and an interior the
            // size of the back buffer. GetFirstKey reads these values as the start, so with a
            // 1920-wide buffer the frame begins at x 0 with width 1920 and shrinks onto the
            // target.
            grid.SetRow(1, SizeType.Pixel, thickness_end);
            grid.SetRow(2, SizeType.Pixel, Main.graphics.PreferredBackBufferHeight); // Arbitrarilly high # to make it fit screen
            grid.SetRow(3, SizeType.Pixel, thickness_end);

            grid.SetColumn(0, SizeType.Pixel, 0f);
            grid.SetColumn(1, SizeType.Pixel, thickness_end);
            grid.SetColumn(2, SizeType.Pixel, Main.graphics.PreferredBackBufferWidth); // Arbitrarilly high # to make it fit screen
            grid.SetColumn(3, SizeType.Pixel, thickness_end);

            // Show animation
            Animation animation = AnimationPresets.Opacity(pulse, fade_in);
            // The size keyframe runs alongside the opacity fade, so the frame shrinks onto the
            // target while it appears.
            animation.Add(GetAnimation(size, control));
            grid.SetAnimation(animation);

            // Fill empty spaces with borders
            grid.Transfer(GetFill(), 1, 1, 3, 1);
            // The Transfer arguments are column, row, column span and row span. The top and bottom
            // borders span columns 1 to 3, and the side pieces fill only row 2, which leaves the
            // middle cell empty.
            grid.Transfer(GetFill(), 1, 2, 1, 1);
            grid.Transfer(GetFill(), 3, 2, 1, 1);
            grid.Transfer(GetFill(), 1, 3, 3, 1);

            // Bring to front
            Main.ui_tooltip.Transfer(grid);
            Main.ui_tooltip.MoveToBottom(grid);
        }
        /// <summary>
        /// Truncates each field toward zero with an int cast (10.7 becomes 10, -2.5 becomes -2), so
        /// the grid sizes land on whole pixels.
        /// </summary>
        static ContentSize FixSize(ContentSize size)
        {
            size.x = (int) size.x;
            size.y = (int) size.y;
            size.width = (int) size.width;
            size.height = (int) size.height;

            return size;
        }
        /// <summary>
        /// Builds a one-keyframe animation that reaches size after fade_in with ease-out. The start
        /// value comes from GetFirstKey, and every step goes through Interpolate with parent, so a
        /// control target is re-read each frame.
        /// </summary>
        static Animation GetAnimation(ContentSize size, IControl parent = null)
        {
            // Set keyframes
            Animation animation = new();
            Timeline keyframes = new();

            keyframes.AddKeyframe(new Keyframe(size, Keyframe.EaseOut), fade_in);

            // Set interpolation
            keyframes.OnInterpolate = (control, a, b, percent) => Interpolate(control, a, b, percent, parent);
            keyframes.GetFirstKey = GetFirstKey;

            animation.SetKeyframes(keyframes);

            return animation;
        }
        /// <summary>
        /// Reads the animation's start back from the current grid: column 0 and row 0 give the
        /// position, and column 2 and row 2 give the interior size.
        /// </summary>
        static object GetFirstKey(IControl control)
        {
            return new ContentSize
            {
                x = grid.GetColumnWeight(0),
                width = grid.GetColumnWeight(2),
                y = grid.GetRowWeight(0),
                height = grid.GetRowWeight(2)
            };
        }
        /// <summary>
        /// Writes one animation step into the static grid and ignores the control argument. Each of
        /// x, y, width and height is lerped as (end - start) * percent + start. The offset row and
        /// column subtract the current thickness so the borders sit outside the target. For
        /// example, start y 0, end y 200 and percent 0.5 give y 100 and thickness 53, so row 0
        /// becomes 47.
        /// </summary>
        static void Interpolate(IControl control, object a, object b, float percent, IControl parent)
        {
            if (grid == null) return;

            ContentSize start = (ContentSize) a;
            ContentSize end = (ContentSize) b;

            // A live parent overrides the keyframe's end value, so the frame follows a control
            // that moves during the animation.
            if (parent != null) end = FixSize(parent.GetRectangleGlobal().global);

            int current_thickness = (int) (thickness_start - thickness_start * (1 - thickness_end / (float) thickness_start) * percent);
            
            grid.SetRow(0, SizeType.Pixel, (int) ((end.y - start.y) * percent + start.y) - current_thickness);
            grid.SetRow(1, SizeType.Pixel, current_thickness);
            grid.SetRow(2, SizeType.Pixel, (int) ((end.height - start.height) * percent + start.height));
            grid.SetRow(3, SizeType.Pixel, current_thickness);

            grid.SetColumn(0, SizeType.Pixel, (int) ((end.x - start.x) * percent + start.x) - current_thickness);
            grid.SetColumn(1, SizeType.Pixel, current_thickness);
            grid.SetColumn(2, SizeType.Pixel, (int) ((end.width - start.width) * percent + start.width));
            grid.SetColumn(3, SizeType.Pixel, current_thickness);
        }
        /// <summary>
        /// A stretched, pixel-snapped, mouse-visible border piece in the selection-help colour.
        /// </summary>
        static IControl GetFill()
        {
            IControl fill = new Image(ContentRectangle.Stretched, GraphicsCollection.Panel_empty);
            fill.snaps_to_pixel = true;
            fill.Color = Defaults.color_selection_help;
            fill.Mouse_visible = true;

            return fill;
        }
    }
}
