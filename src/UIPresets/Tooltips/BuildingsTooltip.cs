/*
 * Builds an advanced tooltip titled with the localized "buildings" text. It lists every distinct
 * entity among a station, warehouse, factory, city hall or distribution center user and its
 * sub-structures, with a count beside each. Each static Get creates a fresh instance and adds the
 * main building first, then each structure collection. Every user goes through TryAdd, which
 * groups users that share an entity. AddToControl then sorts the groups, builds one row per group
 * in a paper panel and attaches it. Hovering a row installs draw callbacks on Main.World.selected
 * that ghost-draw every user in that group; leaving the row clears them.
 */
using Microsoft.Xna.Framework;
using STMG.UI;
using STVisual.Utility;
using Sweet_Transit.Entity;
using Sweet_Transit.World;
using Sweet_Transit.World.User;
using Control = STMG.UI.Control;

namespace Sweet_Transit.UIPresets.Tooltips
{
    public class BuildingsTooltip
    {
        private readonly TooltipPreset preset;
        /// <summary>
        /// One UserCount per distinct entity, holding every user that shares it. The order is
        /// insertion order until AddItems sorts it.
        /// </summary>
        private readonly GrowArray<UserCount> items;

        /// <summary>
        /// Index into items of the row under the mouse, read by both draw callbacks. Rows capture
        /// their index after sorting, so the indices match the sorted order.
        /// </summary>
        private int hover_id;

        public BuildingsTooltip()
        {
            preset = TooltipPreset.GetAdvanced(Main.data.Localization.GetGeneral("buildings"), 0);
            items = new GrowArray<UserCount>(8);
        }

        public static void Get(Control.IControl parent, StationUser user)
        {
            BuildingsTooltip tp = new BuildingsTooltip();

            // The main building is added before its structures, so it opens the first group before
            // sorting.
            tp.TryAdd(user.entity, user);

            tp.AddBuildings(user.platforms);
            tp.AddBuildings(user.man_made);
            tp.AddBuildings(user.bridges.GetReadOnly());

            tp.AddToControl(parent);
        }
        public static void Get(Control.IControl parent, WarehouseUser user)
        {
            BuildingsTooltip tp = new BuildingsTooltip();

            tp.TryAdd(user.entity, user);

            tp.AddBuildings<WarehouseExpansionUser>(user.Expansions);
            tp.AddBuildings(user.Roads);
            tp.AddBuildings(user.Bridges);

            tp.AddToControl(parent);
        }
        public static void Get(Control.IControl parent, FactoryUser user)
        {
            BuildingsTooltip tp = new BuildingsTooltip();

            tp.TryAdd(user.entity, user);

            tp.AddBuildings<FactoryExpansionUser>(user.Settings.Expansion.GetReadOnly());
            tp.AddBuildings(user.Settings.Bridges.GetReadOnly());

            tp.AddToControl(parent);
        }
        public static void Get(Control.IControl parent, CityHallUser user)
        {
            BuildingsTooltip tp = new BuildingsTooltip();

            tp.TryAdd(user.entity, user);

            tp.AddBuildings(user.Roads);
            tp.AddBuildings(user.bridges.GetReadOnly());
            tp.AddBuildings<CityBuildingUser>(user.buildings);

            tp.AddToControl(parent);
        }
        public static void Get(Control.IControl parent, DistributionCenterUser user)
        {
            BuildingsTooltip tp = new BuildingsTooltip();

            tp.TryAdd(user.entity, user);

            tp.AddBuildings<WarehouseExpansionUser>(user.Expansions);
            tp.AddBuildings(user.Roads);
            tp.AddBuildings(user.Bridges.GetReadOnly());

            tp.AddToControl(parent);
        }

        /// <summary>
        /// Builds the row panel and then places the preset. Each call appends another panel to the
        /// preset, so it should run once.
        /// </summary>
        public void AddToControl(Control.IControl parent)
        {
            AddItems();
            preset.AddToControlRight(parent);
        }
        /// <summary>
        /// Each bridge is counted under its start ramp's entity and user.
        /// </summary>
        public void AddBuildings(GrowArrayRead<BridgeData> users)
        {
            for (int i = 0; i < users.Count; i++)
                TryAdd(users[i].ramp_start.entity, users[i].ramp_start);
        }
        public void AddBuildings<T>(GrowArrayRead<T> users) where T : StructureUser
        {
            for (int i = 0; i < users.Count; i++)
                TryAdd(users[i].entity, users[i]);
        }
        public void AddBuildings(DynamicArray<StationPlatformUser> users)
        {
            for (int i = 0; i < users.Count; i++)
                TryAdd(users[i].Entity, users[i]);
        }
        public void AddBuildings(GrowArray<ManMadeDecorUser> users)
        {
            for (int i = 0; i < users.Count; i++)
                TryAdd(users[i].Entity, users[i]);
        }
        public void AddBuildings(ThreadSafeUserArray<RoadUser> users)
        {
            // The array can hold null slots. user_index walks raw slots while stop_index counts
            // only non-null users, and the loop ends once users.count of them are seen. For
            // example, slots [A, null, B] with count 2 visit indices 0, 1 and 2, and stop after B.
            for (int user_index = 0, stop_index = 0; stop_index < users.count; user_index++)
            {
                if (users[user_index] == null)
                    continue;
                stop_index++;
                TryAdd(users[user_index].Entity, users[user_index]);
            }
        }
        /// <summary>
        /// Same null-skipping walk as the RoadUser overload, but it reads the entity field of
        /// StructureUser.
        /// </summary>
        public void AddBuildings<T>(ThreadSafeUserArray<T> users) where T : StructureUser
        {
            for (int user_index = 0, stop_index = 0; stop_index < users.count; user_index++)
            {
                if (users[user_index] == null)
                    continue;
                stop_index++;
                TryAdd(users[user_index].entity, users[user_index]);
            }
        }

        /// <summary>
        /// Compares entities by reference with a linear scan. A match appends the user to that
        /// group; otherwise a new UserCount starts with this user.
        /// </summary>
        private void TryAdd(EntityBase entity, WorldUser user)
        {
            for (int i = 0; i < items.Count; i++)
            {
                if (items[i].entity == entity)
                {
                    items.Items[i].users.Add(user);
                    return;
                }
            }

            items.Add(new UserCount(entity, user));
        }

        private void AddItems()
        {
            Control.Panel panel = new Control.Panel(GraphicsCollection.Panel_paper);
            panel.use_multi_texture = true;

            Control.ControlCollection collection = new Control.ControlCollection(Control.ContentRectangle.Stretched);
            panel.TransferContent(collection);

            // Sorting before rows are built keeps each row's captured id equal to its sorted
            // position.
            items.Sort(UserCount.Smaller);
            // The panel takes exactly the size measured while the rows are added.
            panel.Size_local = PopulateItems(collection);

            preset.AddControl(panel);
        }
        /// <summary>
        /// Stacks rows from an 8-unit top padding with 8-unit gaps and returns the needed size.
        /// Height is 8 + n × (8 + Text_height) + 8. Width is the widest name-plus-value text plus
        /// 48. If Text_height were 20, three rows would give a height of 8 + 84 + 8 = 100.
        /// </summary>
        private Vector2 PopulateItems(Control.ControlCollection collection)
        {
            Vector2 offset = new Vector2(0, 8);
            float height = TooltipPreset.Text_height;

            for (int i = 0; i < items.Count; i++)
            {
                collection.Transfer(GetItemControl(i, offset.Y, height));

                Vector2 size = LabelPresets.GetDefaultSize(items[i].Name + items[i].Value);
                offset.Y += 8 + height;
                offset.X = TooltipPreset.Max(48 + size.X, offset.X);
            }

            offset.Y += 8;

            return offset;
        }
        private Control.IControl GetItemControl(int id, float offset, float height)
        {
            // Each row spans the full width at its offset, with justified content and 16-unit side
            // margins, so the name sits left and the count right.
            Control.ControlCollection col = new Control.ControlCollection(new Control.ContentRectangle(0, offset, 0, height, 1))
            {
                horizontal_alignment = Control.HorizontalAlignment.justified,
                Margin_local = new FloatSpace(16, 0),
                mouse_pass = false
            };

            Control.Label _name = LabelPresets.GetDefaultCenter(items[id].Name);
            _name.horizontal_alignment = Control.HorizontalAlignment.left;
            _name.Color = LabelPresets.Color_silver;
            col.Transfer(_name);

            Control.Label _count = LabelPresets.GetDefaultBoldCenter(items[id].Value);
            _count.horizontal_alignment = Control.HorizontalAlignment.right;
            _count.Color = LabelPresets.Color_silver;
            col.Transfer(_count);

            // Highlights the row in gold and records its index before installing the callbacks,
            // because both callbacks read hover_id.
            col.OnMouseEnter += delegate
            {
                _name.Color = LabelPresets.Color_gold;
                _count.Color = LabelPresets.Color_gold;

                hover_id = id;
                Main.World.selected.additional_draw = DrawBuildingsGhost;
                Main.World.selected.additional_draw_map = DrawBuildingsGhostMap;
            };
            // Restores silver and sets both selection callbacks back to null.
            col.OnMouseLeave += delegate
            {
                _name.Color = LabelPresets.Color_silver;
                _count.Color = LabelPresets.Color_silver;

                Main.World.selected.additional_draw = null;
                Main.World.selected.additional_draw_map = null;
            };

            return col;
        }

        /// <summary>
        /// Station, warehouse, city hall and factory users are drawn with DrawGhostSimple; any
        /// other user uses its own DrawGhost.
        /// </summary>
        private void DrawBuildingsGhost(World.Camera camera, CustomGraphics.Drawing.DrawSpriteCollectionLayers layers, Color color)
        {
            for (int i = 0; i < items[hover_id].users.Count; i++)
            {
                if (items[hover_id].users[i] is StationUser station)
                    station.DrawGhostSimple(camera, layers, color);
                else if (items[hover_id].users[i] is WarehouseUser warehouse)
                    warehouse.DrawGhostSimple(camera, layers, color);
                else if (items[hover_id].users[i] is CityHallUser cityhall)
                    cityhall.DrawGhostSimple(camera, layers, color);
                else if (items[hover_id].users[i] is FactoryUser factory)
                    factory.DrawGhostSimple(camera, layers, color);
                else
                    items[hover_id].users[i].DrawGhost(camera, layers, color);
            }
        }
        /// <summary>
        /// Map view counterpart: draws the selection of every user in the hovered group.
        /// </summary>
        private void DrawBuildingsGhostMap(World.Camera camera, STMG.Drawing.DrawBatchLayer<Microsoft.Xna.Framework.Graphics.VertexPositionColorTexture, STMG.Drawing.DrawTexture> layer, Color color)
        {
            for (int i = 0; i < items[hover_id].users.Count; i++)
                items[hover_id].users[i].DrawSelectionMap(camera, layer, color);
        }
    }
}
