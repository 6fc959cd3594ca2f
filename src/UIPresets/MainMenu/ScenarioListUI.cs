/*
 * Represents one scenario category: a 70-high header with the localized category name, an
 * earned-over-possible star count and a collapse toggle, followed by one row per scenario added to
 * it. ScenariosUI creates one of these per category and feeds it scenarios with Add. On each
 * re-layout, ScenariosUI calls PopulateItems on every category in turn, passing a shared running
 * offset. PopulateItems animates the category to its new position and height, and it creates,
 * reuses or closes its rows. The collapse toggle flips a flag and asks the parent to re-lay out
 * every category.
 */
using STMG.UI;
using STMG.UI.Control;
using STVisual.Utility;
using Microsoft.Xna.Framework;

namespace Sweet_Transit.UIPresets.MainMenu
{
    public class ScenarioListUI
    {
        //Main
        public string Name { get; private set; }
        private readonly ScenariosUI parent;
        public IControl Main_control
        {
            get => main_collection;
        }

        private ControlCollection main_collection;
        private Label name_label;
        private Button collapse_button;

        /// <summary>
        /// Scenarios in this category, in the order they were added; rows are built from these.
        /// </summary>
        private GrowArray<Entity.ScenarioEntity> entities;
        /// <summary>
        /// Rows currently shown. The list is created on the first PopulateItems and emptied
        /// whenever the category is collapsed.
        /// </summary>
        private GrowArray<ScenarioListItem> items;
        private bool collapse;

        private const int Height = 70;

        //Init
        public ScenarioListUI(ScenariosUI parent, string name)
        {
            this.parent = parent;
            Name = name;
            entities = new(8);

            GetMainControl();
        }

        //Main
        private void GetMainControl()
        {
            main_collection = new(new(0, 0, 0, Height));
            main_collection.Opacity = 0;
            main_collection.horizontal_alignment = HorizontalAlignment.Stretch;

            // Inner collection fixed to the header's 70-high rectangle, so the header controls
            // stay at the top while the outer collection grows to hold the rows.
            ControlCollection _collection = new(main_collection.GetRectangle());
            main_collection.Transfer(_collection);

            name_label = LabelPresets.GetDefaultBoldCenter(Main.data.Localization.GetMod(Name), 16);
            name_label.Color = LabelPresets.Color_silver;
            _collection.Transfer(name_label);

            main_collection.SetAnimation(AnimationPresets.Opacity(1f, 0.2f));
            main_collection.SetCloseAnimation(AnimationPresets.Opacity(0, 0.2f));

            collapse_button = ButtonPresets.Icon(new(0, 0, Height, Height), GraphicsCollection.Icon_up);
            collapse_button.horizontal_alignment = HorizontalAlignment.Right;
            _collection.Transfer(collapse_button);
            var _icon = (Image)collapse_button.Content;
            // Toggling swaps the arrow icon and re-runs the layout of all categories through the
            // parent, because a height change moves every category below this one.
            collapse_button.OnButtonPress += () =>
            {
                collapse = !collapse;
                if (collapse)
                {
                    _icon.Graphics = GraphicsCollection.Icon_down;
                }
                else
                {
                    _icon.Graphics = GraphicsCollection.Icon_up;
                }
                parent.Repopulate();
            };

            // The count shows stars earned in this category over three per scenario in it. For
            // example, a category with 4 scenarios shows a maximum of 12.
            int _stars = Main.data.Scenario_data.GetStars(Name);
            int _max = 0;
            for(int i = 0; i < Main.data.Scenarios.Length; i++)
            {
                if(Main.data.Scenarios[i].Category == Name)
                {
                    _max++;
                }
            }
            _max *= 3;

            Grid grid = new Grid(new(0, 0, 120, Height), 2, 1, SizeType.Relative);
            grid.horizontal_alignment = HorizontalAlignment.Right;
            grid.vertical_alignment = VerticalAlignment.Stretch;
            // Right-aligned and shifted 170 to the left, which places the star count beside the
            // 70-wide collapse button.
            grid.Location_local = new(-170, 0);
            _collection.Transfer(grid);

            var image = new Image(GraphicsCollection.Challenge_star_3);
            image.horizontal_alignment = HorizontalAlignment.Center;
            image.vertical_alignment = VerticalAlignment.Center;
            image.Zoom_local = 0.75f;
            grid.Transfer(image, 0, 0, 1, 1);

            var _label = LabelPresets.GetDefaultCenter(_stars.CleanNumber() + "/" + _max.CleanNumber(), 16);
            _label.Color = LabelPresets.Color_gold;
            grid.Transfer(_label, 1, 0, 1, 1);
        }


        public void Add(Entity.ScenarioEntity entity)
        {
            entities.Add(entity);
        }

        public void PopulateItems(ref float offset)
        {
            // The row list is created lazily here rather than in the constructor.
            items ??= new(8);

            // The target bounds start at the running offset with only the header's height, then
            // grow by one row height per item.
            ContentRectangle rectangle = main_collection.GetRectangle();
            rectangle.local.y = offset;
            rectangle.local.height = Height;

            // When collapsed, the rows are closed and dropped, so expanding later builds them
            // anew. The category shrinks to its header, and the offset moves on by 70.
            if(collapse)
            {
                for(int i=0; i<items.Count; i++)
                {
                    items[i].Main_control.CloseWithAnimation(true);
                }
                items.Clear();

                main_collection.SetAnimation(AnimationPresets.Bounds(rectangle, 0.2f));
                offset += rectangle.local.height;

                return;
            }

            for(int i=0; i<entities.Count; i++)
            {
                // Each row fades in and slides to the current height, stacking under the header.
                // For example, three rows land at 70, 170 and 270, the category becomes 370 high,
                // and the offset advances by 370.
                var _control = GetItem(entities[i]);

                STMG.UI.Animation animation = AnimationPresets.Opacity(1, 0.2f);
                animation.Add(AnimationPresets.Location(new(0, rectangle.local.height), 0.2f));
                _control.Main_control.SetAnimation(animation);

                rectangle.local.height += ScenarioListItem.Height;
            }

            offset += rectangle.local.height;
            main_collection.SetAnimation(AnimationPresets.Bounds(rectangle, 0.2f));
        }

        /// <summary>
        /// Reuses the row whose entity is the same object. Otherwise it makes a new row numbered
        /// items.Count + 1; starting from an empty list, this numbers rows 1, 2, 3 and so on in
        /// entity order. The new row goes into the category's collection, so its location is
        /// relative to the header.
        /// </summary>
        private ScenarioListItem GetItem(Entity.ScenarioEntity entity)
        {
            for(int i=0; i<items.Count; i++)
            {
                if(items[i].Entity == entity)
                {
                    return items[i];
                }
            }

            //New
            ScenarioListItem _control = new(entity, items.Count + 1, parent.Scroll);
            main_collection.Transfer(_control.Main_control);
            items.Add(_control);

            return _control;
        }
    }
}
