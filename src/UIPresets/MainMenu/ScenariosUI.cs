/*
 * Builds the scenarios window: a header with a title and close button above a scrolling panel that
 * lists scenarios grouped by category. Get creates the window and pairs its control with Close for
 * the caller. The constructor must run GetMainControls first, because that step creates Scroll,
 * the category lists and the content collection that the later steps and Repopulate depend on.
 * Repopulate stacks every category through a shared offset, sizes the content to the total height,
 * and then fits the scroll range and position to the visible area.
 */
using STMG.UI;
using STMG.UI.Control;
using System;
using STVisual.Utility;
using System.Linq;

namespace Sweet_Transit.UIPresets.MainMenu
{
    public class ScenariosUI
    {
        //Main
        private const int Width = 1400;
        private const int Height = 900;
        private Grid main_grid;
        public ScrollPresets Scroll { get; private set; }
        public IControl Main_control
        {
            get => main_grid;
        }
        private ControlCollection collection;
        private GrowArray<ScenarioListUI> items;

        //Init
        private ScenariosUI()
        {
            GetMainControls();
            GetHeader();
            GetBorder();
            Repopulate();
        }

        /// <summary>
        /// The constructor is private; the returned ControlChild carries the window's control and
        /// its Close method.
        /// </summary>
        public static ControlChild Get()
        {
            ScenariosUI _scenarios = new();
            return new(_scenarios.Main_control, _scenarios.Close);
        }

        private void Close()
        {
            // Clearing the field afterwards makes a repeated Close do nothing, through the
            // null-conditional call.
            main_grid?.Close(false);
            main_grid = null;
        }

        //Manipulation
        public void Repopulate()
        {
            // Each category moves the offset down by its own height. For example, one collapsed
            // category (70) and one with three rows (370) give a content height of 440.
            float offset = 0;
            for(int i=0; i<items.Count; i++)
            {
                items[i].PopulateItems(ref offset);
            }

            collection.Size_local = new(0, offset);

            ValidateScroll();
        }

        //Main
        public void GetMainControls()
        {
            // The grid starts only 40 wide. The open animation below grows it to Width while
            // fading it in, and the close animation shrinks it back to this rectangle.
            main_grid = new(new(0, 0, 40, Height), 1, 2, SizeType.Relative);
            main_grid.Opacity = 0;
            main_grid.horizontal_alignment = HorizontalAlignment.Center;
            main_grid.vertical_alignment = VerticalAlignment.Center;

            // Row 0 is the 53-high header, and row 1, the content, takes the rest. ValidateScroll
            // relies on this same 53.
            main_grid.SetRow(0, SizeType.Absolute, 53);

            var rectangle = main_grid.GetRectangle();
            var animation = AnimationPresets.Bounds(rectangle, 0.15f, Keyframe.EaseIn);
            animation.Add(AnimationPresets.Opacity(0, 0.15f, Keyframe.EaseIn));
            main_grid.SetCloseAnimation(animation);

            rectangle.local.width = Width;
            animation = AnimationPresets.Opacity(1, 0.15f, Keyframe.EaseIn);
            animation.Add(AnimationPresets.Bounds(rectangle, 0.15f, Keyframe.EaseIn));
            // The open animation starts after a delay of 0.1 seconds.
            animation.SetOffsetInSeconds(0.1f);
            main_grid.SetAnimation(animation);

            Panel panel = new(ContentRectangle.Stretched, GraphicsCollection.Panel_metal_background);
            // The panel takes the right mouse button, and its hold and wheel events drive the
            // vertical scroll.
            panel.button = MouseButton.right;
            panel.use_multi_texture = true;
            panel.Use_scissors = true;
            // GetContent assigns Scroll, so it has to run before the two handler lines below that
            // use Scroll.
            panel.TransferContent(GetContent());
            main_grid.Transfer(panel, 0, 1, 1, 1);
            panel.OnMouseHold += Scroll.ScrollVerticalWithMouseObject;
            panel.OnMouseWheel += Scroll.ScrollVerticalWithWheel;
        }

        private void GetHeader()
        {
            Panel panel = new(ContentRectangle.Stretched, GraphicsCollection.Panel_leather_header);
            panel.use_multi_texture = true;
            main_grid.Transfer(panel, 0, 0, 1, 1);

            ControlCollection _collection = new(ContentRectangle.Stretched);
            panel.TransferContent(_collection);

            Label label = LabelPresets.GetDefaultBoldCenter(Main.data.Localization.GetMainMenu("scenarios"), 20);
            label.Color = LabelPresets.Color_gold;
            _collection.Transfer(label);

            var _button = ButtonPresets.EngravingIcon(new(0, 0, 42, 32), GraphicsCollection.Icon_close);
            _button.horizontal_alignment = HorizontalAlignment.Right;
            _button.vertical_alignment = VerticalAlignment.Bottom;
            _button.Margin_local = new(5, 15, 5, 6);
            _collection.Transfer(_button);

            _button.OnButtonPress += Close;
            _button.OnMouseStillTime += () =>
            {
                Sweet_Transit.UIPresets.TrainAndRoute.RoutesUI.GetCloseTooltip(_button);
            };
        }

        private IControl GetContent()
        {
            Scroll = ScrollPresets.GetBasicVertical(new(0, 8, 4, 8));
            Scroll.HideScroll();

            //Gather entities
            items = new(8);
            // Groups scenarios by Category. GetList returns the existing list for a category or
            // appends a new one, so categories appear in the order they are first met.
            for(int i=0; i<Main.data.Scenarios.Length; i++)
            {
                GetList(Main.data.Scenarios[i].Category).Add(Main.data.Scenarios[i]);
            }

            //Content
            collection = new(ContentRectangle.Zero);
            collection.horizontal_alignment = HorizontalAlignment.Stretch;
            Scroll.SetContent(collection);

            for(int i=0; i<items.Count; i++)
            {
                collection.Transfer(items[i].Main_control);
            }

            return Scroll.Main_control;
        }

        private void ValidateScroll()
        {
            float content = collection.Size_local.Y;
            // Visible content height: the window height minus the 53-high header, which is 847.
            float main = Height - 53;

            if(main < content)
            {
                // For example, with content 1694, the maximum scroll is 847 and the thumb is 847 /
                // 1694 × 847, about 423; the thumb is never smaller than 50.
                Scroll.SetVerticalMaxScroll((int)(content - main));
                Scroll.SetVerticalScrollSize((int)Math.Max(50, main / content * main));
                Scroll.ShowScroll();

                // Keeps the current scroll position unless the content has shrunk past it. With
                // content 1694 and the collection at -900, it moves to -847, so the bottom of the
                // content meets the bottom of the view.
                var f = Math.Max(collection.Location_local.Y, main - content);
                collection.SetAnimation(AnimationPresets.Location(new(0, f), 0.1f));
            }
            else
            {
                // The content fits, so scrolling is turned off and the content slides back to the
                // top.
                Scroll.SetVerticalMaxScroll(0);
                Scroll.HideScroll();
                collection.SetAnimation(AnimationPresets.Location(Microsoft.Xna.Framework.Vector2.Zero, 0.1f));
            }
        }

        private ScenarioListUI GetList(string name)
        {
            for(int i=0; i<items.Count; i++)
            {
                if(items[i].Name == name)
                {
                    return items[i];
                }
            }

            //New
            ScenarioListUI ret = new(this, name);
            items.Add(ret);
            return ret;
        }

        private void GetBorder()
        {
            // A trim image is placed in the same cell as the content panel.
            Image image = new(ContentRectangle.Stretched, GraphicsCollection.Panel_trim);
            main_grid.Transfer(image, 0, 1, 1, 1);
        }
    }
}
