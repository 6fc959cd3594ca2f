/*
 * Builds the context menu for a deposit: one panel per factory the deposit entity offers, each
 * with a title, icon, build button and hover tooltip. The button's enabled state is recomputed on
 * every update from the unlock state, the Hud_bm limitation, the cost, and whether another
 * factory's block range covers the deposit's position. Edit mode skips all of these checks.
 * Pressing the button checks the cost again, then places a new FactoryUser on the deposit's tile,
 * using the deposit's position and direction, and selects it.
 */
using Sweet_Transit.Entity;
using STMG.UI;
using STMG.UI.Control;
using STVisual.Utility;
using Microsoft.Xna.Framework;
using Sweet_Transit.GameData;
using Sweet_Transit.World.User;
using Sweet_Transit.World.Build;
using Sweet_Transit.UIPresets.Tooltips;

namespace Sweet_Transit.UIPresets.Factory
{
    /// <summary>
    /// Context menu preset for factory deposit user type.
    /// </summary>
    public class DepositContext : ContextTemplate
    {
        /// <summary>
        /// Height of each factory control in context menu.
        /// </summary>
        private const int Factory_height = 140;
        /// <summary>
        /// Reference to user.
        /// </summary>
        private DepositUser user;

        /// <summary>
        /// Construct preset.
        /// </summary>
        /// <param name="user">Reference to user.</param>
        public DepositContext(DepositUser user)
        {
            this.user = user;
            Construct(user.entity.Translated_name, user.entity, 1);
        }

        /// <summary>
        /// Get context body.
        /// </summary>
        /// <returns>Body control.</returns>
        protected override IControl GetBody()
        {
            var body = new ContextList();
            DepositEntity entity = (DepositEntity)user.entity;
            // Adds one panel per entry in entity.Factories, in list order. An empty list gives an
            // empty ContextList.
            for (int i = 0; i < entity.Factories.Count; i++)
            {
                var factory_control = GetFactoryControl(entity.Factories[i]);
                body.AddControl(factory_control);
            }
            return body.GetControl();
        }

        /// <summary>
        /// Get control for factory.
        /// </summary>
        /// <param name="factory">Factory entity.</param>
        /// <returns>Control.</returns>
        private IControl GetFactoryControl(FactoryEntity factory)
        {
            // Only the height is fixed here, at Factory_height (140). The title row takes 40 of it
            // and the content row gets the rest.
            var outer = new Panel(new ContentRectangle(0, 0, 0, Factory_height, 1f), GraphicsCollection.Panel_paper);
            outer.use_multi_texture = true;
            // The 2x2 grid is relative, apart from its first row, which is pinned to 40 to match
            // the title strip.
            var grid = new Grid(ContentRectangle.Stretched, 2, 2, SizeType.Relative);
            grid.SetRow(0, SizeType.Absolute, 40);
            grid.mouse_pass = false;
            outer.TransferContent(grid);
            var title = LabelPresets.GetDefaultCenter(factory.Translated_name, 16f);
            title.Color = LabelPresets.Color_gold;
            // The title spans both columns of the top row. The icon goes in the left cell below it
            // and the button in the right cell.
            grid.Transfer(title, 0, 0, 2, 1);
            var icon = new Image(factory.Icon);
            icon.horizontal_alignment = HorizontalAlignment.Center;
            icon.vertical_alignment = VerticalAlignment.Center;
            icon.Zoom_local = 0.75f;
            grid.Transfer(icon, 0, 1);
            // The trim shares the icon's cell and is added after it.
            var trim = new Image(GraphicsCollection.Warehouse_info_trim);
            trim.horizontal_alignment = HorizontalAlignment.Center;
            trim.vertical_alignment = VerticalAlignment.Center;
            grid.Transfer(trim, 0, 1);
            var build_button = ButtonPresets.Text(new ContentRectangle(0, 0, 0, 40, 1f), Main.data.Localization.GetDepotUI("build"));
            build_button.horizontal_alignment = HorizontalAlignment.Stretch;
            build_button.vertical_alignment = VerticalAlignment.Center;
            build_button.Margin_local = new FloatSpace(24);
            grid.Transfer(build_button, 1, 1);
            // The cost is checked again on press rather than relying only on the button's enabled
            // state.
            build_button.OnButtonPress += delegate
            {
                Build(factory);
            };
            // Re-evaluated on every update, so the button follows unlocks, money and nearby
            // factories without the menu being rebuilt.
            build_button.OnUpdate += delegate
            {
                build_button.Enabled = CanBeBuilt(factory);
            };
            grid.OnMouseStillTime += delegate
            {
                GetFactryTooltip(grid, factory);
            };
            return outer;
        }

        /// <summary>
        /// Check if factory can be built.
        /// </summary>
        /// <param name="factory">Factory entity.</param>
        /// <returns>True if can be built.</returns>
        private bool CanBeBuilt(FactoryEntity factory)
        {
            // In edit mode every factory can be built, whatever its unlock state, cost or
            // placement.
            if (Main.World.edit_mode) return true;
            // Building needs all three: the factory's threshold unlocked, the Hud_bm limitation
            // set, and an affordable cost.
            if (!Main.World.threshold.Factories[factory.Threshold_id].Unlocked || !Main.World.Limitations.Hud_bm || !CostIsValid(factory)) return false;
            var factory_info = BuildFactory.GetNearestBlockRange(null, true, 0, user.position);
            // A null user means no blocking factory was found near the deposit, so building is
            // allowed.
            if (factory_info.user == null) return true;
            // The circle is packed as (X, Z, radius): the other factory's ground position, with
            // its block range as the third component.
            Vector3 circle = new Vector3(factory_info.user.position.X, factory_info.user.position.Z, factory_info.range);
            // Building is refused while the deposit's position lies inside that circle.
            return !BuildTest.IsInBlockRange(user.position, circle);
        }

        /// <summary>
        /// Get factory tooltip.
        /// </summary>
        /// <param name="parent">Parent control.</param>
        /// <param name="factory">Factory entity.</param>
        private void GetFactryTooltip(IControl parent, FactoryEntity factory)
        {
            // A locked factory outside edit mode shows only the short "locked" text, with no stats
            // or cost.
            if (!Main.World.threshold.Factories[factory.Threshold_id].Unlocked && !Main.World.edit_mode)
            {
                TooltipPreset.AttachSimpleRight(parent, Main.data.Localization.GetBuildMode("locked"));
                return;
            }
            TooltipPreset text = FactoryTooltip.Get(factory);
            EntityTooltip.TryAttachCost(text, factory);
            text.AddToControlRight(parent);
        }

        /// <summary>
        /// Check if factory cost is valid.
        /// </summary>
        /// <param name="factory">Factory entity.</param>
        /// <returns>True if terms of cost are met.</returns>
        private bool CostIsValid(FactoryEntity factory)
        {
            // A fresh BuildCost is made on each call, so nothing carries over between checks.
            // Update must run after AddBuildCost and before Valid is read.
            BuildCost cost = new BuildCost();
            cost.AddBuildCost(factory);
            cost.Update();
            return cost.Valid;
        }

        /// <summary>
        /// Build factory.
        /// </summary>
        /// <param name="factory">Factory entity.</param>
        private void Build(FactoryEntity factory)
        {
            if (!CostIsValid(factory))
            {
                Defaults.sound_error.PlayUI();
                return;
            }
            // Tile, position and direction are copied from the deposit, so the factory takes the
            // deposit's place.
            BuildItemSettings settings = new BuildItemSettings();
            settings.tile = user.tile;
            settings.entity = factory;
            settings.position = user.position;
            settings.direction = user.Direction;
            settings.buffer = 1;
            FactoryUser selected = new FactoryUser(user.tile, settings);
            // The new user is set on the deposit's tile first, then made the current selection.
            settings.tile.SetUser(selected);
            Main.World.selected.Select(selected);
            Defaults.sound_build.PlayUI();
        }
    }
}
