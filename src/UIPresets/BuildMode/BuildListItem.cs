/*
 * Builds one 100 by 100 cell of the build list for an entity: it picks an icon layout by BuildID,
 * adds a hidden selection outline and a count badge, then wires update and mouse handlers that
 * animate the outline and switch the world into building this entity on a left press. The
 * constructor must create main_collection first, because every icon builder and GetCount transfer
 * their controls into it. An item counts as locked until SetUnlocked gives it a count provider;
 * SetLocked and PrepareLocked take the provider away again. UpdateCount reads the provider to
 * refresh the badge, and the static GetIcon builds a standalone icon for any entity into a
 * caller's parent.
 */
using Sweet_Transit.CustomGraphics.Drawing;
using Sweet_Transit.Entity;
using Sweet_Transit.Helper;
using Sweet_Transit.UIPresets.Tooltips;
using Sweet_Transit.UIPresets.TrainAndRoute;
using Sweet_Transit.World;
using Sweet_Transit.World.Build;
using Sweet_Transit.World.TrainData;
using STMG.UI;
using STMG.UI.Control;
using System;

namespace Sweet_Transit.UIPresets.BuildMode
{
    public class BuildListItem
    {
        /// <summary>
        /// Used as the cell's width and height, as the outline size, as the downward offset of tree
        /// sprites, and scaled by 0.4 for the 40 unit wagon offset.
        /// </summary>
        public const int Size = 100;
        public EntityWithIcon Entity { get; private set; }
        public IControl Main_control
            => main_collection;
        public int ID
           => Entity.Sort_id.ID;
        /// <summary>
        /// Every train spawner item gets the fixed section value 1000000 instead of its entity's
        /// own section.
        /// </summary>
        public int Section
            => build_id == BuildID.TrainSpawner ? 1000000 : Entity.Sort_id.Section;
        /// <summary>
        /// Locked is derived from the count provider: it is null at construction, cleared by
        /// PrepareLocked and set by SetUnlocked.
        /// </summary>
        public bool Locked
            => count == null;
        /// <summary>
        /// Recomputed from world state on every read: it is true only while build mode is on and
        /// both the build id and the entity's Threshold_id match this item.
        /// </summary>
        public bool Selected
            => Main.World.Build_mode && Main.World.build_data.Build_id == build_id && Main.World.build_data.Entity_id == Entity.Threshold_id;
        private ControlCollection main_collection;
        private IControl icon_control;
        private BuildID build_id;
        private Func<int> count;
        private Label label_count;
        /// <summary>
        /// Holds the Selected value seen on the previous update, so the update handler starts
        /// outline animations only when the selection changes.
        /// </summary>
        private bool selected;
        public BuildListItem(EntityWithIcon entity, BuildID build_id)
        {
            Entity = entity;
            this.build_id = build_id;

            // Must run before the icon builders and GetCount, which all transfer into
            // main_collection.
            GetMainControl();
            if (build_id == BuildID.Tile)
                GetTileIcon();
            else if (build_id == BuildID.Train)
                GetWagonIcon();
            else if (build_id == BuildID.Deco)
                GetDecoIcon();
            else if (build_id == BuildID.Tree)
                GetTreeIcon();
            else
                GetRoundIcon();

            // Train spawners fall through to the round icon branch and are told apart by a light
            // cyan tint, which SetUnlocked restores.
            if (build_id == BuildID.TrainSpawner)
                icon_control.Color = Microsoft.Xna.Framework.Color.LightCyan;
            // Creates label_count, which ShowCount and UpdateCount dereference, so it has to exist
            // before either can run.
            GetCount();

            // Warehouse items re-evaluate their lock state on every update through
            // UpdateWarehouse, not only when SetLocked or SetUnlocked is called.
            if (Entity is WarehouseEntity)
                main_collection.OnUpdate += UpdateWarehouse;
        }

        /// <summary>
        /// Compares only ID and ignores Section.
        /// </summary>
        public static bool Smaller(BuildListItem a, BuildListItem b)
        {
            return a.ID < b.ID;
        }

        /// <summary>
        /// Clearing first leaves the unlock tooltip as the only hover handler. PrepareLocked then
        /// nulls the provider, which makes Locked true, grays the icon and hides the badge.
        /// </summary>
        public void SetLocked(ThresholdCondition condition)
        {
            main_collection.OnMouseStillTime.Clear();
            main_collection.OnMouseStillTime += () => 
                UnlockTooltip.AttachLeft(BuildListUI.Main_control, condition, Entity.Translated_name);
            PrepareLocked();
        }

        /// <summary>
        /// The out parameter is assigned on every branch. A null entity gets the Icon_false panel;
        /// otherwise the first matching type test decides, so wagons, goods, people and service
        /// entities, and structures each get their own layout, and any other entity gets a panel
        /// with a trim ring.
        /// </summary>
        public static void GetIcon(EntityWithIcon entity, ControlCollection parent, out IControl icon)
        {
            if (entity == null)
            {
                icon = new Panel(GraphicsCollection.Icon_false);
                icon.horizontal_alignment = HorizontalAlignment.Middle;
                icon.vertical_alignment = VerticalAlignment.Middle;
                icon.Mouse_visible = false;
                parent.Transfer(icon);
            }
            else if (entity is WagonEntity w)
            {
                WagonSprite wagon_sprite = new WagonSprite(new WagonItem(w), 0);
                wagon_sprite.main_control.horizontal_alignment = HorizontalAlignment.Middle;
                wagon_sprite.main_control.vertical_alignment = VerticalAlignment.Middle;
                wagon_sprite.main_control.Location_local = Microsoft.Xna.Framework.Vector2.Zero;
                wagon_sprite.main_control.Mouse_visible = false;
                wagon_sprite.main_control.Zoom_local = .75f;
                parent.Transfer(wagon_sprite.main_control);
                icon = wagon_sprite.main_control;
            }
            else if (entity is GoodsEntity || entity is PeopleEntity || entity is ServiceEntity)
            {
                icon = new Panel(entity.Icon);
                icon.horizontal_alignment = HorizontalAlignment.Middle;
                icon.vertical_alignment = VerticalAlignment.Middle;
                icon.Mouse_visible = false;
                parent.Transfer(icon);
            }
            else if (entity is StructureEntity se)
            {
                IDrawSpriteDirectional sprite = se.Sprite.Sprite.GetDrawSprite(0, 0);
                UISprite ui_sprite = new UISprite(ContentRectangle.Zero, sprite );
                ui_sprite.horizontal_alignment = HorizontalAlignment.Middle;
                ui_sprite.vertical_alignment = VerticalAlignment.Middle;
                // Scales the structure sprite to 120 units tall; for example, a sprite 240 high
                // gets zoom 0.5.
                ui_sprite.Zoom_local = 120f / sprite.Height;
                parent.Transfer(ui_sprite);
                icon = ui_sprite;
            }
            else
            {
                icon = new Panel(entity.Icon);
                icon.horizontal_alignment = HorizontalAlignment.Middle;
                icon.vertical_alignment = VerticalAlignment.Middle;
                icon.Mouse_visible = false;
                parent.Transfer(icon);

                // Fallback icons get the same Warehouse_info_trim ring at 4/3 zoom that
                // GetRoundIcon adds.
                Panel parrent = icon as Panel;
                Image inner = new Image(GraphicsCollection.Warehouse_info_trim);
                inner.horizontal_alignment = HorizontalAlignment.Middle;
                inner.vertical_alignment = VerticalAlignment.Middle;
                inner.Zoom_local = 1.3333334f;
                parrent.TransferContent(inner);
            }
        }

        /// <summary>
        /// Replaces the hover handler with the entity tooltip and stores the provider, which makes
        /// Locked false. It also undoes the gray from PrepareLocked, using cyan for spawners and
        /// white for others, and refreshes the badge at once.
        /// </summary>
        public void SetUnlocked(Func<int> count)
        {
            main_collection.OnMouseStillTime.Clear();
            main_collection.OnMouseStillTime += GetTooltip;
            this.count = count;

            if (build_id == BuildID.TrainSpawner)
                icon_control.Color = Microsoft.Xna.Framework.Color.LightCyan;
            else
                icon_control.Color = Microsoft.Xna.Framework.Color.White;
            UpdateCount();
        }

        /// <summary>
        /// Runs on every update. While Main.World.warehouse is non-null the item is kept locked;
        /// otherwise it is unlocked again with a provider that reads the Built value of this
        /// entity's warehouse threshold entry.
        /// </summary>
        private void UpdateWarehouse()
        {
            var region = Main.World.warehouse;
            if (region != null)
            {
                PrepareLocked();
                return;
            }
            SetUnlocked(() => Main.World.threshold.Warehouses[Entity.Threshold_id].Built);
        }

        private void GetTooltip()
        {
            // Spawner tooltips show a one-based border number: a Threshold_id of 0 replaces {id}
            // with "1".
            if (build_id == BuildID.TrainSpawner)
            {
                string text = (Entity.Threshold_id + 1).ToString();
                var adv = TooltipPreset.GetAdvanced(Main.data.Localization.GetDepotUI("border").Replace("{id}", text), 0);
                adv.AddDescription(Main.data.Localization.GetDepotUI("border_info"));
                adv.AddToControlLeft(BuildListUI.Main_control);
                return;
            }

            // For all other entities an automatic tooltip is used, and a cost section is appended
            // when the entity carries a cost.
            TooltipPreset ttp = EntityTooltip.GetAuto(Entity);
            if (Entity is EntityWithCost c)
                EntityTooltip.TryAttachCost(ttp, c);
            ttp.AddToControlLeft(BuildListUI.Main_control);
        }

        /// <summary>
        /// A provider result of -1 hides the badge. For expansion entities with a positive Limit
        /// the badge shows count and limit, for example 3 and 5 give "3/5". A Limit of 0 or less
        /// falls through to the plain count.
        /// </summary>
        public void UpdateCount()
        {
            // Locked items have no provider, so the badge keeps whatever state PrepareLocked left
            // it in.
            if (count == null) return;

            int c = count.Invoke();

            if (c == -1)
            {
                ShowCount(0f);
                return;
            }
            ShowCount(1f);

            if (Entity is FactoryExpansionEntity fee && fee.Limit > 0)
            {
                label_count.Text = (c).CleanNumber() + "/" + (fee.Limit).CleanNumber();
                return;
            }
            else if (Entity is WarehouseExpansionEntity wee && wee.Limit > 0)
            {
                label_count.Text = (c).CleanNumber() + "/" + (wee.Limit).CleanNumber();
                return;
            }

            label_count.Text = (c).CleanNumber();
        }

        private void PrepareLocked()
        {
            count = null;
            icon_control.Color = Microsoft.Xna.Framework.Color.Gray;
            ShowCount(0f);
        }

        /// <summary>
        /// The same value drives both opacity and zoom, so the badge shrinks while it fades out and
        /// grows while it fades in. It works on label_count's parent panel, not on the label.
        /// </summary>
        private void ShowCount(float opacity)
        {
            IControl c = label_count.Parent;
            // When the badge already has the target opacity, any running animation is stopped and
            // the badge kept at that value.
            if (c.Opacity == opacity)
            {
                c.ClearAnimation();
                c.Zoom_local = c.Opacity = opacity;
                return;
            }

            // main_collection starts at opacity 0, and while the whole cell is invisible the
            // values are set directly instead of animated.
            if (main_collection.Opacity == 0f)
            {
                c.Zoom_local = opacity;
                c.Opacity = opacity;
            }
            else
            {
                // Otherwise opacity and zoom animate together over 0.2 seconds.
                Animation animation = AnimationPresets.Opacity(opacity, .2f);
                animation.Add(AnimationPresets.Zoom(opacity, .2f));
                c.SetAnimation(animation);
            }
        }

        private void GetMainControl()
        {
            // The cell starts fully transparent and its close animation fades it back to 0 over
            // 0.2 seconds. Right clicks are added to the buttons it reacts to.
            main_collection = new ControlCollection(new ContentRectangle(0f, 0f, Size, Size, 1f));
            main_collection.mouse_pass = false;
            main_collection.Opacity = 0f;
            main_collection.button |= MouseButton.Right;
            main_collection.SetCloseAnimation(AnimationPresets.Opacity(0f, .2f));
        }

        /// <summary>
        /// The out assignment happens when GetRoundIcon runs, before icon_control.Zoom_local is
        /// read as the next argument, so the outline grows to the zoom that ZoomFit(92) gave the
        /// icon.
        /// </summary>
        private void GetRoundIcon() =>
            GetSelectionAnimation(GetRoundIcon(Entity, main_collection, out icon_control), icon_control.Zoom_local);

        private static Image GetRoundIcon(EntityWithIcon entity, ControlCollection parent, out IControl icon_control)
        {
            Panel icon = new Panel(entity.Icon);
            icon.horizontal_alignment = HorizontalAlignment.Middle;
            icon.vertical_alignment = VerticalAlignment.Middle;
            icon.Mouse_visible = false;
            icon.ZoomFit(92f);
            parent.Transfer(icon);
            icon_control = icon;

            Image inner = new Image(GraphicsCollection.Warehouse_info_trim);
            inner.horizontal_alignment = HorizontalAlignment.Middle;
            inner.vertical_alignment = VerticalAlignment.Middle;
            inner.Zoom_local = 1.3333334f;
            icon.TransferContent(inner);

            // The selection ring starts at zoom 0 and opacity 0, so it is invisible until
            // GetSelectionAnimation grows it.
            Image selection = new Image(GraphicsCollection.Icon_trim_select);
            selection.horizontal_alignment = HorizontalAlignment.Middle;
            selection.vertical_alignment = VerticalAlignment.Middle;
            selection.Zoom_local = 0f;
            selection.Opacity = 0f;
            parent.Transfer(selection);
            return selection;
        }

        private void GetTileIcon() =>
            GetSelectionAnimation(GetTileIcon(Entity, main_collection, out icon_control), 1f);

        private static Image GetTileIcon(EntityWithIcon entity, ControlCollection parent, out IControl icon_control)
        {
            // A scissored container clips the tile sprite to the cell. The container is the
            // icon_control, so lock and unlock tints apply to it.
            var panel = new ControlContainer(ContentRectangle.Stretched);
            panel.Mouse_visible = false;
            panel.Use_scissors = true;
            parent.Transfer(panel);
            icon_control = panel;

            Image entity_icon = new Image(((TileEntity)entity).Sprite);
            entity_icon.horizontal_alignment = HorizontalAlignment.Middle;
            entity_icon.vertical_alignment = VerticalAlignment.Middle;
            panel.TransferContent(entity_icon);

            // Tile, deco, tree and wagon outlines are 100 by 100 panels that animate up to zoom 1.
            Image selection = new Image(new ContentRectangle(0f, 0f, Size, Size, 0f), GraphicsCollection.Panel_outline);
            selection.horizontal_alignment = HorizontalAlignment.Middle;
            selection.vertical_alignment = VerticalAlignment.Middle;
            selection.Opacity = 0f;
            parent.Transfer(selection);
            return selection;
        }

        private void GetDecoIcon() =>
            GetSelectionAnimation(GetDecoIcon(Entity, main_collection, out icon_control), 1f);

        private static Image GetDecoIcon(EntityWithIcon entity, ControlCollection parent, out IControl icon_control)
        {
            var _container = new ControlContainer(ContentRectangle.Stretched);
            _container.Mouse_visible = false;
            _container.Use_scissors = true;
            parent.Transfer(_container);
            icon_control = _container;

            // The casts here and in the tile, tree and wagon builders assume the constructor
            // paired the BuildID with the matching entity type.
            DecoEntity _entity = (DecoEntity)entity;
            ControlCollection collect = new ControlCollection(ContentRectangle.Stretched);
            _container.TransferContent(collect);
            if (_entity.Sprite != null)
            {
                UISprite _icon = new UISprite(ContentRectangle.Stretched, _entity.Sprite.Sprite.GetDrawSprite());
                _icon.Color = _entity.Leaf_colors[0];
                _icon.Zoom_local = .5f;
                collect.Transfer(_icon);
                // On every update the sprite swaps to its max-resolution version and picks a
                // color. The container's color is used whenever its red channel isn't 255; for
                // example, gray from PrepareLocked has red 128 and turns the sprite gray, while
                // white falls back to the first leaf color.
                _icon.OnUpdate += () =>
                {
                    _icon.Graphics = _entity.Sprite.Sprite.GetDrawSpriteMaxRes(0, 0);
                    _icon.Color  = _container.Color.R != 255 ? _container.Color : _entity.Leaf_colors[0];
                };
            }
            if (_entity.Sprite_top != null)
            {
                UISprite _icon = new UISprite(ContentRectangle.Stretched, _entity.Sprite_top.Sprite.GetDrawSprite());
                _icon.Color = _entity.Leaf_colors[0];
                _icon.Zoom_local = .5f;
                collect.Transfer(_icon);
                _icon.OnUpdate += () =>
                {
                    _icon.Graphics = _entity.Sprite_top.Sprite.GetDrawSpriteMaxRes(0, 0);
                    _icon.Color = _container.Color.R != 255 ? _container.Color : _entity.Leaf_colors[0];
                };
            }

            Image selection = new Image(new ContentRectangle(0f, 0f, Size, Size, 0f), GraphicsCollection.Panel_outline);
            selection.horizontal_alignment = HorizontalAlignment.Middle;
            selection.vertical_alignment = VerticalAlignment.Middle;
            selection.Opacity = 0f;
            parent.Transfer(selection);
            return selection;
        }

        private void GetTreeIcon() =>
            GetSelectionAnimation(GetTreeIcon(Entity, main_collection, out icon_control), 1f);

        private static Image GetTreeIcon(EntityWithIcon entity, ControlCollection parent, out IControl icon_control)
        {
            var _container = new ControlContainer(ContentRectangle.Stretched);
            _container.Mouse_visible = false;
            _container.Use_scissors = true;
            parent.Transfer(_container);
            var collect = new ControlCollection(ContentRectangle.Stretched);
            _container.TransferContent(collect);
            icon_control = _container;

            TreeEntity _entity = (TreeEntity)entity;
            // Trunk and leaves are pushed down by Size (100) at zoom 0.45.
            if (_entity.Foliage.Trunk != null)
            {
                UISprite _icon = new UISprite(ContentRectangle.Zero, _entity.Foliage.Trunk.Sprite.GetDrawSprite());
                _icon.horizontal_alignment = HorizontalAlignment.Middle;
                _icon.vertical_alignment = VerticalAlignment.Middle;
                _icon.Location_local = new Microsoft.Xna.Framework.Vector2(0f, Size);
                _icon.Zoom_local = .45f;
                collect.Transfer(_icon);
                _icon.OnUpdate += () =>
                {
                    _icon.Graphics = _entity.Foliage.Trunk.Sprite.GetDrawSpriteMaxRes(0, 0);
                };
                // When a trunk exists, icon_control becomes the trunk sprite, so lock and unlock
                // tints land on it. The trunk's update handler swaps only its graphics, which
                // leaves that tint in place.
                icon_control = _icon;
            }
            if (_entity.Foliage.Leafs != null)
            {
                UISprite _icon = new UISprite(ContentRectangle.Zero, _entity.Foliage.Leafs.GetDrawSprite());
                _icon.horizontal_alignment = HorizontalAlignment.Middle;
                _icon.vertical_alignment = VerticalAlignment.Middle;
                _icon.Location_local = new Microsoft.Xna.Framework.Vector2(0f, Size);
                _icon.Zoom_local = .45f;
                _icon.Color = _entity.Foliage.Leaf_colors[0];
                collect.Transfer(_icon);
                _icon.OnUpdate += () =>
                {
                    _icon.Graphics = _entity.Foliage.Leafs.GetDrawSpriteMaxRes(0, 0);
                    // Leaves follow the container's color by the same red channel rule as deco
                    // sprites.
                    _icon.Color = _container.Color.R != 255 ? _container.Color : _entity.Foliage.Leaf_colors[0];
                };
            }

            Image selection = new Image(new ContentRectangle(0f, 0f, Size, Size, 0f), GraphicsCollection.Panel_outline);
            selection.horizontal_alignment = HorizontalAlignment.Middle;
            selection.vertical_alignment = VerticalAlignment.Middle;
            selection.Opacity = 0f;
            parent.Transfer(selection);
            return selection;
        }

        private void GetWagonIcon() =>
            GetSelectionAnimation(GetWagonIcon(Entity, main_collection, out icon_control), 1f);

        private static Image GetWagonIcon(EntityWithIcon entity, ControlCollection parent, out IControl icon_control)
        {
            WagonSprite icon = new WagonSprite(new WagonItem((WagonEntity)entity), 0);
            // The wagon is offset 40 units down and drawn at half zoom.
            icon.main_control.Location_local = new Microsoft.Xna.Framework.Vector2(0f, Size * .4f);
            icon.main_control.Mouse_visible = false;
            parent.Transfer(icon.main_control);
            icon_control = icon.main_control;
            icon_control.Zoom_local = .5f;

            Image selection = new Image(new ContentRectangle(0f, 0f, Size, Size, 0f), GraphicsCollection.Panel_outline);
            selection.horizontal_alignment = HorizontalAlignment.Middle;
            selection.vertical_alignment = VerticalAlignment.Middle;
            selection.Opacity = 0f;
            parent.Transfer(selection);
            return selection;
        }

        /// <summary>
        /// Attaches all outline behavior to main_collection. zoom is the scale the outline grows to
        /// when it is shown.
        /// </summary>
        private void GetSelectionAnimation(Image selection, float zoom)
        {
            main_collection.OnUpdate += () =>
            {
                // A selected outline is recolored on every update from WorldProblemIcons.GetColor.
                if (Selected)
                    selection.Color = WorldProblemIcons.GetColor();
                if (selected == Selected) return;
                selected = Selected;
                if (Selected)
                {
                    Animation animation = AnimationPresets.Opacity(1f, 0.2f);
                    animation.Add(AnimationPresets.Zoom(zoom, .2f));
                    selection.SetAnimation(animation);
                }
                else if (Main.ui.Mouse.Control != Main_control)
                {
                    Animation animation = AnimationPresets.Opacity(0f, 0.2f);
                    animation.Add(AnimationPresets.Zoom(0f, .2f));
                    animation.Add(AnimationPresets.Color(Microsoft.Xna.Framework.Color.White, .2f));
                    selection.SetAnimation(animation);
                }
            };
            // Hover feedback is skipped for locked or already selected items, because the update
            // handler owns the outline while the item is selected.
            main_collection.OnMouseEnter += () =>
            {
                if (Locked || Selected)
                    return;
                Animation animation = AnimationPresets.Opacity(1f, 0.2f);
                animation.Add(AnimationPresets.Zoom(zoom, .2f));
                selection.SetAnimation(animation);
                Main.pointer.Set(PointerControl.PointerType.Hand);
                GameData.Defaults.sound_button_enter.PlayUI();
            };
            main_collection.OnMouseLeave += () =>
            {
                if (Locked || Selected)
                    return;
                Animation animation = AnimationPresets.Opacity(0f, 0.2f);
                animation.Add(AnimationPresets.Zoom(0f, .2f));
                selection.SetAnimation(animation);
                Main.pointer.Set(PointerControl.PointerType.Default);
            };
            // Release restores the full zoom after the press animation shrank it.
            main_collection.OnMouseRelease += () =>
            {
                if (Locked || Selected)
                    return;
                Animation animation = AnimationPresets.Opacity(1f, 0.2f);
                animation.Add(AnimationPresets.Zoom(zoom, .2f));
                selection.SetAnimation(animation);
            };
            main_collection.OnMousePress += () =>
            {
                // Presses are ignored when the item is locked, when it isn't the left button, or
                // when it is already selected and remove mode is off. So pressing a selected item
                // while in remove mode switches back to building it.
                if (Locked || ((Selected && !Main.World.build_data.Remove_mode) || Main.ui.Mouse.Button != MouseButton.Left))
                    return;
                Animation animation = AnimationPresets.Opacity(1f, 0.1f);
                // Press feedback shrinks the outline to 85% of its target zoom, for example from 1
                // to 0.85, over 0.1 seconds.
                animation.Add(AnimationPresets.Zoom(zoom * 0.85f, .1f));
                selection.SetAnimation(animation);
                GameData.Defaults.sound_button_press.PlayUI();

                // Remove mode is cleared before SetBuildMode. Selected becomes true on the next
                // read if SetBuildMode turns on build mode and stores these ids.
                Main.World.build_data.Remove_mode = false;
                Main.World.build_data.SetBuildMode(build_id, Entity.Threshold_id);
            };
        }

        private void GetCount()
        {
            // The badge panel sits at the top left, 35 units high, with a width of 0 given here.
            // It is label_count's parent, which ShowCount fades and zooms.
            Panel count = new Panel(new ContentRectangle(0f, 0f, 0f, 35f, 1f), GraphicsCollection.Panel_menu_shadow);
            count.horizontal_alignment = HorizontalAlignment.Left;
            count.vertical_alignment = VerticalAlignment.Up;
            count.Mouse_visible = false;
            main_collection.Transfer(count);

            label_count = LabelPresets.GetDefaultCenter("", 14f);
            label_count.Color = LabelPresets.Color_silver;
            count.TransferContent(label_count);
        }
    }
}
