/*
 * Builds the selection panel for a city storage building: a storage-count label and one
 * CommercialStorageUI card per occupied slot, refreshed on every update of the main control. The
 * constructor adds an upgrade control under the same unlock rules as service buildings. It also
 * registers a range preview that ghosts each stored item's world object plus the roads reachable
 * through pieces that report this storage, reusing ServiceContext's flood-fill helpers.
 * UpdateStorage reuses cards: it keeps the array while the non-null slots match it in order.
 * Otherwise it builds a new one, moving over matching cards, closing the leftovers and animating
 * each card to an evenly spaced spot.
 */
using Sweet_Transit.World.Goods;
using Sweet_Transit.World.User;
using STMG.UI.Control;
using Sweet_Transit.Entity;
using STVisual.Utility;
using STMG.Drawing;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework;
using Sweet_Transit.World;
using Sweet_Transit.CustomGraphics.Drawing;

namespace Sweet_Transit.UIPresets.City
{
    public class StorageContext : ContextTemplate
    {
        /// <summary>
        /// Height is the panel height; Item_height is both the card height and the cards' vertical
        /// offset.
        /// </summary>
        const int Height = 100, Item_height = 40;

        CityStorageUser user;
        ControlCollection main_collection;
        Label label_storage;
        CommercialStorageUI[] storage;

        GrowArray<WorldUser> additional_draw;

        public StorageContext(CityStorageUser user)
        {
            additional_draw = new GrowArray<WorldUser>(8);


            this.user = user;

            // Starts empty so the first UpdateStorage compares against zero cards.
            storage = new CommercialStorageUI[0];

            Construct(user.entity.Translated_name, user.entity, 1);
            AddUpgrade();
            AddRange(PrepareRange);

            Main_control.OnUpdate += Update;
        }

        private void AddUpgrade()
        {
            // Same rule as service buildings, but checked against the City_storage thresholds.
            if(user.Entity.Upgrade.Entity == null || (!Main.World.edit_mode && (!Main.World.threshold.City_storage[user.Entity.Upgrade.Entity.Threshold_id].Unlocked || !user.City.Threshold.City_storage[user.Entity.Upgrade.Entity.Threshold_id].Unlocked)))
            {
                return;
            }
            else
            {
                AddUpgrade(user.Upgrade, user, user.entity, user.Entity.Upgrade.Entity, null);
            }
        }

        protected override IControl GetBody()
        {
            GetMainCollection();
            GetStorage();

            return main_collection;
        }

        private void Update()
        {
            // The {count} placeholder is replaced with the storage count.
            label_storage.Text = Main.data.Localization.GetCityUI("storage_count").Replace("{count}", user.GetStorageCount());

            UpdateStorage();
        }

        private void PrepareRange()
        {
            PrepareRangeGhost();
            Main.World.selected.additional_draw = DrawRangeGhost;
            Main.World.selected.additional_draw_map = DrawRangeGhostMap;
        }

        private void PrepareRangeGhost()
        {
            additional_draw.Clear();

            // The list is cleared before this check, so a destroyed storage draws no ghost.
            if (user.destroyed)
                return;

            if (user.In_use > 0)
            {
                // Slots can be null; only filled slots contribute their world object.
                IStorageUser[] items = user.GetArray();

                for (int i = 0; i < items.Length; i++)
                {
                    if (items[i] != null)
                        additional_draw.Add(items[i].Get_user);
                }
            }

            GrowArray<IRoadUser> roads = user.GetRoads();

            // Same walk as ServiceContext: only the original roads are iterated, and AddRoads
            // expands anything it appends.
            for (int i = roads.Count - 1; i >= 0; i--)
            {
                ServiceContext.AddRoadsAround(roads, roads[i], AddRoads);
            }

            for (int i = 0; i < roads.Count; i++)
                additional_draw.Add((WorldUser)roads[i]);
        }

        private void AddRoads(GrowArray<IRoadUser> roads, IRoadUser user)
        {
            // Keeps a neighbour only if it has storage data, reports this storage and isn't
            // already listed.
            if (user == null || user.Storage == null || !user.GetStorage(this.user) || roads.Contains(user, ServiceContext.CompareRoads))
                return;

            roads.Add(user);
            ServiceContext.AddRoadsAround(roads, user, AddRoads);
        }

        private void DrawRangeGhostMap(Camera camera, DrawBatchLayer<VertexPositionColorTexture, DrawTexture> layer, Color color)
        {
            for (int i = 0; i < additional_draw.Count; i++)
            {
                if (!additional_draw[i].destroyed)
                    additional_draw[i].DrawSelectionMap(camera, layer, color);
            }
        }

        private void DrawRangeGhost(Camera camera, DrawSpriteCollectionLayers layers, Color color)
        {
            for (int i = 0; i < additional_draw.Count; i++)
            {
                if (!additional_draw[i].destroyed)
                    additional_draw[i].DrawGhost(camera, layers, color);
            }
        }

        private void GetMainCollection()
        {
            main_collection = new ControlCollection(new ContentRectangle(0, 0, 0, Height));
            main_collection.horizontal_alignment = HorizontalAlignment.Stretch;

            Panel background = new Panel(ContentRectangle.Stretched, GraphicsCollection.Panel_metal_background);
            background.use_multi_texture = true;

            main_collection.Transfer(background);
        }

        private void GetStorage()
        {
            label_storage = LabelPresets.GetDefault("", 14);
            label_storage.horizontal_alignment = HorizontalAlignment.Centre;
            label_storage.Location_local = new Vector2(0, 12);
            label_storage.Color = LabelPresets.Color_gold;
            main_collection.Transfer(label_storage);
        }

        private void UpdateStorage()
        {
            IStorage storageUser = this.user;
            IStorageUser[] items = storageUser.GetArray();

            // The same count and the same non-null items in the same order mean the cards and
            // their positions stay as they are.
            if(storageUser.In_use == storage.Length && StorageTheSame(items))
            {
                return;
            }

            // The new array has In_use entries. n walks all slots while i counts filled cards, so
            // items must hold at least In_use non-null slots.
            CommercialStorageUI[] temp = new CommercialStorageUI[storageUser.In_use];
            int width, n = 0;

            for (int i = 0; i < temp.Length; n++)
            {
                if (items[n] == null)
                    continue;

                // GetStorage nulls any card it moves over in the old array, so the loop below
                // closes only cards that weren't reused.
                temp[i] = GetStorage(items[n]);
                i++;
            }

            for (int i = 0; i < storage.Length; i++)
            {
                if (storage[i] != null)
                    storage[i].Main_control.CloseWithAnimation(true);
            }

            storage = temp;

            if (storage.Length == 0)
                return;

            // Each card gets an equal share of the width. Example: Width 800 with 2 cards gives
            // 400, centres 200 and 600, and x values 0 and 400 after subtracting 200, divided by
            // the card's zoom.
            width = Width / storage.Length;

            for (int i = 0; i < storage.Length; i++)
            {
                Vector2 loc = new Vector2(((i + 0.5f) * width - 200) / storage[i].Main_control.Zoom_local, Item_height * 1);

                // New cards, which GetStorage creates fully transparent, are placed at once and
                // faded in. Half-faded cards fade and move; visible cards only move.
                if (storage[i].Main_control.Opacity == 0)
                {
                    storage[i].Main_control.Location_local = loc;
                    storage[i].Main_control.SetAnimation(AnimationPresets.Opacity(1, 0.2f));
                }
                else if (storage[i].Main_control.Opacity < 1)
                {
                    var anim = AnimationPresets.Opacity(1, 0.2f);

                    anim.Add(AnimationPresets.Location(loc, 0.2f));
                    storage[i].Main_control.SetAnimation(anim);
                }
                else
                {
                    storage[i].Main_control.SetAnimation(AnimationPresets.Location(loc, 0.2f));
                }
            }
        }

        private bool StorageTheSame(IStorageUser[] items)
        {
            // Fewer slots than cards means a mismatch. The caller also checks In_use first, so the
            // loop below sees enough non-null slots.
            if (items.Length < storage.Length)
                return false;

            // i walks the slots, skipping nulls, while j walks the cards, so the comparison is by
            // order among filled slots.
            for (int i = 0, j = 0; j < storage.Length; i++)
            {
                if (items[i] == null)
                    continue;

                if (items[i] != storage[j++].User)
                    return false;
            }

            return true;
        }

        private CommercialStorageUI GetStorage(IStorageUser user)
        {
            for (int i = 0; i < storage.Length; i++)
            {
                // Cards already closing, or already taken this round, aren't reused.
                if (storage[i] != null && !storage[i].Main_control.Closing && storage[i].User == user)
                {
                    CommercialStorageUI result = storage[i];
                    storage[i] = null;
                    return result;
                }
            }

            CommercialStorageUI ui = new CommercialStorageUI(user);
            // A new card is scaled to Item_height and starts transparent so that UpdateStorage
            // fades it in.
            ui.Main_control.ZoomFitHeight(Item_height);
            ui.Main_control.Opacity = 0;
            main_collection.Transfer(ui.Main_control);
            return ui;
        }
    }
}
