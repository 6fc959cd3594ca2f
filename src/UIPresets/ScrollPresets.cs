/*
 * Builds a vertical scroll view: a 2x2 Grid holds the content control and a track panel with a
 * thumb inside it. The scroll position is the content's Location_local.Y, which the scroll methods
 * keep between -max_vertical_scroll and 0. Every change goes through SetVerticalScrollPos, which
 * also places the thumb proportionally along the track and raises OnScroll. Dragging on the track,
 * the wheel, and a right-button drag over the content each compute a new Y and feed it there. The
 * scroll controls, the content and the maximum scroll must be set before scrolling, since those
 * methods read content and the thumb directly.
 */
using Microsoft.Xna.Framework;
using STMG.UI;
using STMG.UI.Control;
using STVisual.Utility;
using System;
using static System.Math;
using UI = STMG.UI;

namespace Sweet_Transit.UIPresets
{
    public class ScrollPresets
    {
        private Grid main_control;
        private IControl content = null;
        private Panel vertical_track = null;
        private ControlContainer vertical_thumb = null;
        private Panel vertical_thumb_graphics = null;

        /// <summary>
        /// Height in units that the content can move up; 0 means no scrolling, and the thumb then
        /// stays at offset 0.
        /// </summary>
        private int max_vertical_scroll = 0;

        public IControl Main_control => main_control;
        /// <summary>
        /// True while the track is shown, i.e. while its local zoom is above zero; HideScroll and
        /// ShowScroll change it.
        /// </summary>
        public bool Vertical_track => vertical_track.Zoom_local > 0;


        /// <summary>
        /// Units moved per wheel event; the wheel value is clamped to -1..1 first, so a larger
        /// wheel value moves no further.
        /// </summary>
        public float wheel_scroll_sensitivity = 50;
        public float mouse_scroll_sensitivity = 1;
        public float mouse_scroll_object_sensitivity = 1;

        public event Action OnScroll;
        public const int Basic_scroll_size = 28;

        public ScrollPresets()
        {
            GetMainControl();
        }
        
        /// <summary>
        /// Builds a scroll with the default slider sprites and a 24 wide track, using a default
        /// margin when none is given.
        /// </summary>
        public static ScrollPresets GetBasicVertical(FloatSpace? margin = null)
        {
            ScrollPresets scroll = new ScrollPresets();
            scroll.SetVerticalScrollControls(GraphicsCollection.Panel_slider_track, GraphicsCollection.Panel_slider, 24, margin ?? new FloatSpace(4, 8));
            return scroll;
        }


        public void SetVerticalMaxScroll(int amount)
        {
            max_vertical_scroll = amount;
        }

        public void SetVerticalScrollSize(int size)
        {
            vertical_thumb.Size_local = new Vector2(vertical_thumb.Size_local.X, size);
        }

        /// <summary>
        /// Adds a handler to main_control's OnUpdate that resizes the thumb on every update; each
        /// call adds another handler, and none is removed.
        /// </summary>
        public void SetVerticalScrollSizeAuto(float percent = 1, int min = 0, int max = 0)
        {
            main_control.OnUpdate += () => SetVerticalScrollSize(percent, min, max);
        }

        /// <summary>
        /// Without a Ui the zoom is set at once; otherwise it animates over 0.1.
        /// </summary>
        public void HideScroll()
        {           
            if (Main_control.Ui == null)
                vertical_track.Zoom_local = 0;
            else
                vertical_track.SetAnimation(AnimationPresets.Zoom(0, 0.1f));
        }

        public void UpdatePos()
        {
            // Re-places the thumb and raises OnScroll from the content's current Y, without
            // clamping the content.
            SetVerticalScrollPos(content.Location_local.Y);
        }

        public void ShowScroll()
        {
            // Syncs the thumb before it becomes visible, so it does not appear at a stale
            // position.
            UpdatePos();
            
            if (Main_control.Ui == null)
                vertical_track.Zoom_local = 1;
            else
                vertical_track.SetAnimation(AnimationPresets.Zoom(1, 0.1f));
        }

        public void SetVerticalScrollControls(ISpriteUI thumb, int width, FloatSpace margin, Microsoft.Xna.Framework.Color color)
        {
            // Only the first call of either overload builds the controls; later calls do nothing.
            if (vertical_thumb != null) return;

            // The track is width wide with zero height and stretches vertically, so its height
            // follows its grid cell.
            vertical_track = new Panel(new ContentRectangle(0, 0, width, 0, 1));
            vertical_track.button = MouseButton.Left;
            vertical_track.vertical_alignment = UI.Control.VerticalAlignment.Stretch;
            vertical_track.Margin_local = margin;
            main_control.Transfer(vertical_track, 1, 0, 1, 1);
            
            vertical_thumb = new ControlContainer(new ContentRectangle(0, 0, width, width, 1));
            vertical_thumb.horizontal_alignment = HorizontalAlignment.Middle;
            // The thumb ignores the mouse; the drag and wheel handlers are all on the track.
            vertical_thumb.Mouse_visible = false;
            vertical_track.TransferContent(vertical_thumb);
            
            // In this overload the thumb graphics are width by width and tinted with color, while
            // the other overload sizes them from the sprite.
            vertical_thumb_graphics = new Panel(new ContentRectangle(0, 0, width, width, 1), thumb);
            vertical_thumb_graphics.horizontal_alignment = HorizontalAlignment.Middle;
            vertical_thumb_graphics.vertical_alignment = UI.Control.VerticalAlignment.Stretch;
            vertical_thumb_graphics.Color = color;
            vertical_thumb.TransferContent(vertical_thumb_graphics);

            PrepareVerticalControls();
        }

        public void SetVerticalScrollControls(ISpriteUI track, ISpriteUI thumb, int width, FloatSpace margin)
        {
            if (vertical_thumb != null) return;
                
            vertical_track = new Panel(new ContentRectangle(0, 0, width, 0, 1), track);
            vertical_track.button = MouseButton.Left;
            vertical_track.vertical_alignment = UI.Control.VerticalAlignment.Stretch;
            vertical_track.Margin_local = margin;
            main_control.Transfer(vertical_track, 1, 0, 1, 1);

            // The thumb container is as wide as the track sprite and as tall as the thumb sprite.
            vertical_thumb = new ControlContainer(new ContentRectangle(0, 0, track.Width, thumb.Height, 1));
            vertical_thumb.horizontal_alignment = HorizontalAlignment.Middle;
            vertical_thumb.Mouse_visible = false;
            vertical_track.TransferContent(vertical_thumb);

            vertical_thumb_graphics = new Panel(new ContentRectangle(0, 0, thumb.Width, thumb.Height, 1), thumb);
            vertical_thumb_graphics.horizontal_alignment = HorizontalAlignment.Middle;
            vertical_thumb_graphics.vertical_alignment = UI.Control.VerticalAlignment.Stretch;
            vertical_thumb.TransferContent(vertical_thumb_graphics);

            PrepareVerticalControls();
        }

        public void SetContent(IControl control)
        {
            // Any previous content is closed before the new one takes its place.
            content?.Close();
            this.content = control;
            main_control.Transfer(content, 0, 0, 1, 1);
        }

        public void ScrollVerticalWithMouse()
        {
            // Does nothing while the thumb's zoom is zero or below, which also keeps the division
            // by it defined.
            if (vertical_thumb.Zoom <= 0) return;
            float mouse_delta = ((Main.ui.Mouse.Position.Y - Main.ui.Mouse.Past_position.Y) / vertical_thumb.Zoom) * mouse_scroll_sensitivity;
            // Converts thumb travel into content travel: with a track height of 250, a thumb of 50
            // and a max scroll of 400 the factor is 2, so a 10 unit drag down moves the content
            // from -100 to -120.
            mouse_delta *= max_vertical_scroll / (vertical_thumb.Parent.Size_local.Y - vertical_thumb.Size_local.Y);
            mouse_delta = (float)Math.Clamp(content.Location_local.Y - mouse_delta, -max_vertical_scroll, 0);
            SetVerticalScrollPos(mouse_delta);
        }

        public void ScrollVerticalWithMouseObject()
        {
            if (Main_control.Ui == null) return;
            // Only right-button drags scroll; this method is not subscribed here, so the caller
            // hooks it to an event.
            if (Main_control.Ui.Mouse.Button != MouseButton.Right) return;
            if (vertical_thumb.Zoom <= 0) return;
            // Negated so the content follows the pointer: dragging down 10 units at zoom 1 moves Y
            // from -100 to -90.
            float mouse_delta = -((Main.ui.Mouse.Position.Y - Main.ui.Mouse.Past_position.Y) / content.Zoom) * mouse_scroll_object_sensitivity;
            mouse_delta = (float)Math.Clamp(content.Location_local.Y - mouse_delta, -max_vertical_scroll, 0);
            SetVerticalScrollPos(mouse_delta);
        }

        public void ScrollVerticalWithWheel()
        {
            if (vertical_thumb.Zoom <= 0) return;
            // Positive wheel values scroll toward the top: at Y -100, a wheel value of 3 clamps to
            // 1 and gives -50, so Y becomes -50. The thumbstick adds up to 20 units, scaled by
            // main_control.Zoom.
            float wheel_delta = -Clamp(Main.ui.Mouse.Scroll_value, -1, 1) * wheel_scroll_sensitivity;
            wheel_delta += -Clamp(Main.ui.Mouse.Thumbstic_scroll, -1, 1) * 20 * main_control.Zoom;
            wheel_delta = (float)Math.Clamp(content.Location_local.Y - wheel_delta, -max_vertical_scroll, 0);
            SetVerticalScrollPos(wheel_delta);
        }

        private void PrepareVerticalControls()
        {
            // Hover enlarges the thumb graphics to 1.3, a press returns them to 1 while dragging,
            // a release enlarges them again, and leaving restores 1.
            vertical_track.OnMouseEnter += () => {
                Sweet_Transit.GameData.Defaults.sound_menu_enter.PlayUI();
                vertical_thumb_graphics.SetAnimation(AnimationPresets.Zoom(1.3f, 0.1f));
            };

            vertical_track.OnMouseLeave += () => vertical_thumb_graphics.SetAnimation(AnimationPresets.Zoom(1, 0.1f));

            vertical_track.OnMousePress += () => {
                Sweet_Transit.GameData.Defaults.sound_menu_press.PlayUI();
                vertical_thumb_graphics.SetAnimation(AnimationPresets.Zoom(1, 0.1f));
            };

            vertical_track.OnMouseRelease += () => vertical_thumb_graphics.SetAnimation(AnimationPresets.Zoom(1.3f, 0.1f));
            vertical_track.OnMouseHold += ScrollVerticalWithMouse;
            vertical_track.OnMouseWheel += ScrollVerticalWithWheel;
        }

        private void GetMainControl()
        {
            // Column 0 and row 0 take the remaining space for the content, while column 1 and row
            // 1 size to their content, so the track takes only its own width.
            main_control = new Grid(ContentRectangle.Zero, 2, 2, SizeType.Static);
            main_control.horizontal_alignment = HorizontalAlignment.Stretch;
            main_control.vertical_alignment = UI.Control.VerticalAlignment.Stretch;
            main_control.SetColumn(0, SizeType.Dynamic, 1);
            main_control.SetColumn(1, SizeType.Content, 1);
            main_control.SetRow(0, SizeType.Dynamic, 1);
            main_control.SetRow(1, SizeType.Content, 1);
        }
        
        private void SetVerticalScrollPos(float y)
        {
            // Assigns only when Y changed, which avoids a needless Location_local update; OnScroll
            // still fires.
            if(content.Location_local.Y != y) 
                content.Location_local = new Vector2(content.Location_local.X, y);
            // This clamp applies only to the thumb; the content keeps the Y it was given.
            if (y < -max_vertical_scroll) y = -max_vertical_scroll;
            // The thumb offset is the free track length times the scrolled fraction: a grid height
            // of 300, a margin height of 20 and a thumb of 80 leave 200, and Y -100 with a max of
            // 400 puts the thumb at 50.
            float trackFactor = (vertical_thumb.Parent.Parent.Size_local.Y - vertical_thumb.Parent.Margin_local.Height - vertical_thumb.Size_local.Y) * (max_vertical_scroll > 0 ? -y / max_vertical_scroll : 0);
            vertical_thumb.Location_local =  new Vector2(vertical_thumb.Location_local.X, trackFactor);
            
            OnScroll?.Invoke();
        }

        private void SetVerticalScrollSize(float percent = 1, int min = 0, int max = 0)
        {
            // Thumb height is the view height squared over the max scroll, times percent: a height
            // of 300 and a max scroll of 600 give 150 at percent 1, and with no scroll the thumb
            // fills the view height. It is then raised to min and, only when max is positive,
            // lowered to max.
            float proportion = max_vertical_scroll > 0 ? (main_control.Size_local.Y / max_vertical_scroll) * (main_control.Size_local.Y) * percent : main_control.Size_local.Y;
            proportion = proportion < min ? min : proportion;

            if (max > 0)
                proportion = proportion > max ? max : proportion;

            SetVerticalScrollSize((int)proportion);
        }
    }
}
