/*
 * Draws one ground tile in the normal view, in build mode and into a minimap colour buffer, and
 * picks the sprites it draws. SetSprites has to run before DoDraw, because DoDraw only reads the
 * base sprite and transition overlays that SetSprites cached from the tile's visual entity,
 * variation and neighbours. In the normal view the base sprite, transitions, decoration, sound
 * entries and a state sample are queued into the shared layer collection. Build mode skips all of
 * that and draws only the shared grid sprite, tinted by GetBuildModeColor. The build-mode minimap
 * uses the same colour routine, so both views agree on which tiles are blocked, selected or out of
 * range.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using STMG;
using STMG.Drawing;
using STMG.Utility;
using STVisual.Utility;
using Sweet_Transit.CustomGraphics;
using Sweet_Transit.CustomGraphics.Drawing;
using Sweet_Transit.Entity;
using Sweet_Transit.GameData;
using Sweet_Transit.World.Build;

namespace Sweet_Transit.World.User.Tile
{
	public class TileGroundGraphics : ITileGraphics
    {
        /// <summary>
        /// Built once from the default tile's sprite on the ground layer. Every ground tile in
        /// build mode reuses this one instance and gives it a different tint per draw.
        /// </summary>
        internal static readonly DrawTile Grid = new DrawTile(Defaults.tile.Sprite, 0, 0, 1, null, DrawLayers.Ground);

        /// <summary>
        /// Cached by SetBaseSprite. It is null for a tile inside a big group that is not the
        /// group's parent, so only the parent draws the large sprite.
        /// </summary>
        internal DrawTile sprite;
        /// <summary>
        /// Overlays that blend neighbouring layers into this tile. SetTransitionSprites stores null
        /// instead of an empty array when nothing applies, and Can_be_batched depends on that.
        /// </summary>
        private DrawTileTransition[] transitions;

        /// <summary>
        /// Set by SetEntity. DoDraw uses its State_tile id as the key for the state sample counter.
        /// </summary>
        public TileEntity Entity { get; private set; }
		/// <summary>
		/// A tile with transition overlays needs extra per-tile draws on other layers. Only tiles
		/// that have nothing but a base sprite report themselves as batchable.
		/// </summary>
		public bool Can_be_batched
        {
            get
            {
                return this.transitions == null;
            }
        }

		public virtual void DoDraw(Camera camera, DrawSpriteCollectionLayers layers, TileUser tile)
		{
            if (this.sprite != null)
            {
                // A big parent anchors its large sprite at (X + 0.5, 0, Y + 0.5) rather than at
                // its own position. For example, tile (4, 7) draws at (4.5, 0, 7.5).
                Vector3 draw_pos = tile.Has_big_parent ? new Vector3(tile.X + 0.5f, 0.0f, tile.Y + 0.5f) : tile.Position;
                this.sprite.Draw(layers[(int)sprite.layer], camera.WorldToScreen(draw_pos), Color.White, camera.Zoom);
            }

            if (this.transitions != null)
            {
                // All transitions share one screen point, taken from the tile's own position even
                // when the base sprite used the big-parent anchor.
                Vector2 tile_gfx_pos = camera.WorldToScreen(tile.Position);

                for (int i = 0; i < this.transitions.Length; i++)
                {
                    // Overlays flagged Top go to a separate top transition layer, so they are
                    // drawn apart from the ordinary ground transitions.
                    if (this.transitions[i].Top)
                    {
                        this.transitions[i].Draw(layers.ground_transitions_top, tile_gfx_pos, Color.White, camera.Zoom);
                    }
                    else
                    {
                        this.transitions[i].Draw(layers.ground_transitions, tile_gfx_pos, Color.White, camera.Zoom);
                    }
                    
                }
            }

            // Ground decoration is drawn only when no object locks the tile, so anything placed on
            // the tile hides it.
            if (tile.objects.Locked == null)
            {
                TileDeco[] deco = tile.Visual_entity.Decoration;
                if (deco != null)
                {
                    for (int i = 0; i < deco.Length; i++)
                    {
                        deco[i].Draw(camera, layers, tile);
                    }
                }
            }

            // A field sound entry is added for each drawn tile, but ambience is added only for
            // unlocked tiles. That check repeats the lock test above.
            layers.sound_list.AddField();

            if (tile.objects.Locked == null)
            {
                layers.sound_list.AddAmbience(tile.Entity.Ambience.Entity.id, 1f);
            }

            // Adds 10 to the sample count for this entity's state tile. Build mode adds the same
            // amount under the default tile's state id instead.
            layers.state_samples[this.Entity.State_tile.Id] += 10;
        }
        /// <summary>
        /// Draws only the tinted grid, with no base sprite, transitions or decoration, and
        /// otherwise keeps the same sound handling as DoDraw.
        /// </summary>
        public virtual void DoDrawBuildMode(Camera camera, DrawSpriteCollectionLayers layers, BuildID build_id, TileUser tile)
        {
            Color gfx_color = GetBuildModeColor(build_id, tile, false);

            Vector2 grid_pos = camera.WorldToScreen(tile.Position);
            Grid.Draw(layers[(int)DrawLayers.Ground], grid_pos, gfx_color, camera.Zoom);

            layers.sound_list.AddField();

            if (tile.objects.Locked == null)
            {
                layers.sound_list.AddAmbience(tile.Entity.Ambience.Entity.id, 1f);
            }

            layers.state_samples[Defaults.tile.State_tile.Id] += 10;
        }
        /// <summary>
        /// Starts from white, or from the tile's map colour when map is true, then overrides it in
        /// priority order. Pollution view blends toward the removal colour, and mountains get the
        /// mountain colour. Outside remove mode, blocking, per-tool rules, distance limits and the
        /// block range decide the colour. In remove mode only selection highlighting applies. Last,
        /// city decoration and residential modes blend non-mountain tiles toward the removal colour
        /// by pollution.
        /// </summary>
        private Color GetBuildModeColor(BuildID build_id, TileUser tile, bool map)
        {
            Color gfx_color = Color.White;
            if (map)
            {
                // Uses the same rule as DrawMap: tiles with rails show the real entity's map
                // colour, and other tiles show the visual entity's.
                gfx_color = tile.objects.Has_rails ? tile.Entity.Map_color : tile.Visual_entity.Map_color;
            }

            if (build_id == BuildID.Pollution)
            {
                // The pollution amount at the tile is the blend factor. For example, 0.5 gives an
                // even mix of the base colour and Color_remove.
                gfx_color = Color.Lerp(gfx_color, BuildData.Color_remove, Main.World.pollution.GetAmount(new Vector2(tile.X, tile.Y)));
            }
            else if (tile.Is_mountain)
            {
                gfx_color = BuildData.Color_world_mountain;
            }
            else if (!Main.World.build_data.Remove_mode)
            {
                ISelectable selectable = tile.objects.Locked as ISelectable;
                // A tile counts as blocked if anything locks it or its chunk cannot be built on.
                // Warehouses ignore the chunk rule and are blocked only by locks.
                if (tile.objects.Locked != null || (!tile.CanChunkBuild() && build_id != BuildID.Warehouse))
                {
                    // A blocked tile whose locking object belongs to the current selection gets
                    // the selection colour rather than the blocked colour, so the selected object
                    // stays visible.
                    if (selectable != null && selectable.Get_select_user == Main.World.selected.User_parent)
                    {
                        gfx_color = BuildData.Color_world_selection;
                    }
                    else
                    {
                        // A road on the tile is checked separately from the locking object, and it
                        // also shows the selection colour when it belongs to the selection.
                        RoadUser user_locked = tile.GetUser<RoadUser>();
                        if (user_locked != null && user_locked.Get_select_user == Main.World.selected.User_parent)
                        {
                            gfx_color = BuildData.Color_world_selection;
                        }
                        else if (build_id == BuildID.Factory && Main.World.build_data.entity is FactoryEntity factory && tile.objects.Locked is DepositUser deposit && deposit.entity == factory.Deposit.Entity)
                        {
                            gfx_color = BuildData.Color_world_selection;
                        }
                        else
                        {
                            gfx_color = BuildData.Color_world_cant_build;
                        }
                    }
                }
                else
                {
                    // Even on an unblocked tile, a road prevents building unless it belongs to the
                    // current selection.
                    RoadUser user_locked = tile.GetUser<RoadUser>();
                    if (user_locked != null)
                    {
                        if (user_locked.Get_select_user == Main.World.selected.User_parent)
                        {
                            gfx_color = BuildData.Color_world_selection;
                        }
                        else
                        {
                            gfx_color = BuildData.Color_world_cant_build;
                        }
                    }
                    else if (build_id == BuildID.Factory)
                    {
                        if (Main.World.build_data.entity is FactoryEntity factory)
                        {
                            // A factory that needs a resource marks every tile lacking that
                            // resource.
                            if (factory.Resource != null && !tile.GetResource(factory.Resource))
                            {
                                gfx_color = BuildData.Color_world_cant_build;
                            }

                            // Outside edit mode, height and fertility must lie inside the
                            // factory's min/max bounds, with the bounds themselves allowed, and
                            // the factory must allow land. A factory tied to a deposit is also
                            // refused once that deposit's threshold has a Built count above 0. For
                            // example, with heights 2 to 5, a tile of height 6 is marked.
                            if (!Main.World.edit_mode && (tile.Height < factory.Min_build_height || tile.Height > factory.Max_build_height || tile.fertility < factory.Min_fertility || tile.fertility > factory.Max_fertility || !factory.Can_build_on_land || (factory.Deposit.Entity != null && Main.World.threshold.Deposits[factory.Deposit.Entity.Threshold_id].Built > 0)))
                            {
                                gfx_color = BuildData.Color_world_cant_build;
                            }
                        }
                    }
                    else if (build_id == BuildID.FactoryExpansion || build_id == BuildID.Plantation)
                    {
                        // Expansions and plantations both read the build entity as a
                        // FactoryExpansionEntity. If it is another type, the colour is left
                        // unchanged.
                        if (Main.World.build_data.entity is FactoryExpansionEntity extension)
                        {
                            if (extension.Resource != null && !tile.GetResource(extension.Resource))
                            {
                                gfx_color = BuildData.Color_world_cant_build;
                            }
                        }
                    }
                    else if (build_id == BuildID.Rails && tile.objects.Has_rails && Main.mouse.left == KeyState.Hold && !Main.mouse.on_ui && !Main.keys.Shift && tile.objects.Count == 1 && tile.GetRailsUser().Signals > 0)
                    {
                        // Applies only while rails are being dragged with the left button held,
                        // off the UI and without Shift. It marks tiles whose single object is a
                        // rail that carries signals.
                        gfx_color = BuildData.Color_world_cant_build;
                    }
                    else if (build_id == BuildID.RailSignal && tile.objects.Has_rails && tile.objects.Count > 1)
                    {
                        // Signals are refused on a rail tile that also holds another object.
                        gfx_color = BuildData.Color_world_cant_build;
                    }
                    else if (build_id == BuildID.ManMade && (!tile.objects.Has_rails || tile.objects.Block_particles || tile.GetRailsUser().Signals > 0 || (Main.World.build_data.Build_mode is BuildManMadeDecor manmade_stuff && !manmade_stuff.HasParentAround(tile))))
                    {
                        // Man-made decor needs a rail with no particle blocking and no signals,
                        // plus a parent nearby when the build mode is BuildManMadeDecor. The rails
                        // check is tested first, so GetRailsUser is reached only when rails exist.
                        gfx_color = BuildData.Color_world_cant_build;
                    }
                }

                // A positive build distance together with a selected user is a hard limit: tiles
                // farther away by block distance become unbuildable. Otherwise a building range
                // with positive Z only dims tiles outside it.
                if (Main.World.build_data.distance > 0 && Main.World.selected.User_parent != null)
                {
                    if (Vector3Utility.BlockDistance(Main.World.selected.User_parent.position, tile.Position) > Main.World.build_data.distance)
                    {
                        gfx_color = BuildData.Color_world_cant_build;
                    }
                }
                else if (Main.World.build_data.Building_range.Z > 0)
                {
                    // Tiles outside the building range are dimmed only at or above the map zoom
                    // threshold.
                    if (Main.World.camera.Zoom >= GameWorld.map_zoom_threshold)
                    {
                        if (Vector3Utility.BlockDistance(tile.Position, new Vector3(Main.World.build_data.Building_range.X, 0f, Main.World.build_data.Building_range.Y)) > Main.World.build_data.Building_range.Z)
                        {
                            // The 0.75 factor also scales alpha. For example, opaque white (255,
                            // 255, 255, 255) becomes about (191, 191, 191, 191).
                            gfx_color *= 0.75f;
                        }
                    }
                }

                // Runs after the distance checks and overrides any colour chosen earlier in this
                // branch for tiles within Block_range.Z of its centre.
                if (Main.World.build_data.Block_range.Z > 0 && Vector3Utility.BlockDistance(tile.Position, new Vector3(Main.World.build_data.Block_range.X, 0f, Main.World.build_data.Block_range.Y)) <= Main.World.build_data.Block_range.Z)
                {
                    gfx_color = BuildData.Color_world_mountain;
                }
            }
            else
            {
                // In remove mode no buildability rules apply, and only objects or roads belonging
                // to the selection are highlighted.
                ISelectable selectable = tile.objects.Locked as ISelectable;
                if (selectable != null && selectable.Get_select_user == Main.World.selected.User_parent)
                {
                    gfx_color = BuildData.Color_world_selection;
                }
                else
                {
                    RoadUser user_locked = tile.GetUser<RoadUser>();
                    if (user_locked != null && user_locked.Get_select_user == Main.World.selected.User_parent)
                    {
                        gfx_color = BuildData.Color_world_selection;
                    }
                }
            }

            if (!tile.Is_mountain)
            {
                if (build_id == BuildID.CityDecoration || build_id == BuildID.ResidentialBuilding)
                {
                    // Alpha is saved because Lerp also blends it, and the alpha is put back only
                    // when it was 0. This keeps a fully transparent colour transparent after the
                    // pollution blend.
                    byte a = gfx_color.A;
                    gfx_color = Color.Lerp(gfx_color, BuildData.Color_remove, Main.World.pollution.GetAmount(new Vector2(tile.X, tile.Y)));
                    if (a == 0) { gfx_color.A = a; }
                }
            }

            return gfx_color;
        }

        public virtual void SetEntity(TileEntity tile)
		{
			this.Entity = tile;
		}
		/// <summary>
		/// The base sprite is chosen before the transitions, and both stay cached until the next
		/// call.
		/// </summary>
		public virtual void SetSprites(TileUser tile)
		{
			SetBaseSprite(tile);
			SetTransitionSprites(tile);
		}

		/// <summary>
		/// Each tile fills a 2x2 block of the buffer, with length acting as the row stride. For
		/// example, offset 10 and length 64 write indices 10, 11, 74 and 75.
		/// </summary>
		public void DrawMap(Color[] buffer, int offset, int length, TileUser tile)
        {
            TileEntity tile_entity = tile.objects.Has_rails ? tile.Entity : tile.Visual_entity;
            buffer[offset] = tile_entity.Map_color;
            buffer[offset + 1] = tile_entity.Map_color;
            buffer[offset + length] = tile_entity.Map_color;
            buffer[offset + length + 1] = tile_entity.Map_color;
        }
        public void DrawMapBuildMode(Color[] buffer, int offset, int length, BuildID build_id, TileUser tile)
        {
            // The build-mode colour, which here starts from the map colour, is multiplied by the
            // shared build-mode map tint before being written into the same 2x2 block as DrawMap.
            Color color = Defaults.color_bm_map.Multiply(GetBuildModeColor(build_id, tile, true));
            buffer[offset] = color;
            buffer[offset + 1] = color;
            buffer[offset + length] = color;
            buffer[offset + length + 1] = color;
        }

        /// <summary>
        /// The variation modulo the array length picks the sprite, so the same tile always gets the
        /// same one. For example, variation 7 with 3 sprites gives index 1. A big parent uses the
        /// big sprite array, and its other group tiles get none.
        /// </summary>
        private void SetBaseSprite(TileUser tile)
		{
            TileEntity entity = tile.Visual_entity;

            if (tile.Big_parent == null)
            {
                this.sprite = entity.Draw_sprites[tile.Variation % entity.Draw_sprites.Length];
            }
            else if (tile.Big_parent == tile)
            {
                this.sprite = entity.Draw_sprites_big[tile.Variation % entity.Draw_sprites_big.Length];
            }
            else
            {
                this.sprite = null;
            }
		}
		/// <summary>
		/// For each connecting layer, checks which of the four corner and four edge neighbours
		/// belong to it. When three or four corners match, it adds exactly one full or U-shaped
		/// overlay. Otherwise it adds outer, inner and side pieces independently, so several can
		/// stack. Each overlay takes its sprites from a matching neighbour's visual entity and its
		/// direction 0–3 from the branch.
		/// </summary>
		private void SetTransitionSprites(TileUser tile)
        {
            TileEntity other = null;

            GrowArray<DrawTileTransition> transitions = new GrowArray<DrawTileTransition>(1);
            GrowArrayRead<ushort> layers = tile.GetConnectingLayers();

            for (int i = 0; i < layers.Count; i++)
            {
                ushort _layer = layers[i];
                // A neighbour counts only if it exists, is not water, and has a visual entity on
                // the current layer. Neighbours past the map edge therefore never match.
                bool _isLayer(int pos)
                {
                    return tile[pos] != null && !tile[pos].Is_water && tile[pos].Visual_entity.Layer == _layer;
                }

                // All four corners match, so one full overlay covers the tile and no other piece
                // is added for this layer.
                if (_isLayer(ChunkDrawHelper.t_top_left) && _isLayer(ChunkDrawHelper.t_top_right) && _isLayer(ChunkDrawHelper.t_bottom_left) && _isLayer(ChunkDrawHelper.t_bottom_right))
                {
                    other = tile[ChunkDrawHelper.t_top_left].Visual_entity;

                    DrawTileTransition _transition = DrawTileTransition.Get(other.Draw_sprites_o, other.O, tile.Variation, 0);
                    if (_transition != null) { transitions.Add(_transition); }
                }
                else if (_isLayer(ChunkDrawHelper.t_top_left) && _isLayer(ChunkDrawHelper.t_top_right) && _isLayer(ChunkDrawHelper.t_bottom_left) && !_isLayer(ChunkDrawHelper.t_bottom_right))
                {
                    // Three corners match and a U-shaped overlay is used. Its direction comes from
                    // the missing corner: bottom-right gives 1, bottom-left 0, top-right 2 and
                    // top-left 3.
                    other = tile[ChunkDrawHelper.t_top_left].Visual_entity;

                    DrawTileTransition _transition = DrawTileTransition.Get(other.Draw_sprites_u, other.U, tile.Variation, 1);
                    if (_transition != null) { transitions.Add(_transition); }
                }
                else if (_isLayer(ChunkDrawHelper.t_top_left) && _isLayer(ChunkDrawHelper.t_top_right) && !_isLayer(ChunkDrawHelper.t_bottom_left) && _isLayer(ChunkDrawHelper.t_bottom_right))
                {
                    other = tile[ChunkDrawHelper.t_top_left].Visual_entity;

                    DrawTileTransition _transition = DrawTileTransition.Get(other.Draw_sprites_u, other.U, tile.Variation, 0);
                    if (_transition != null) { transitions.Add(_transition); }
                }
                else if (_isLayer(ChunkDrawHelper.t_top_left) && !_isLayer(ChunkDrawHelper.t_top_right) && _isLayer(ChunkDrawHelper.t_bottom_left) && _isLayer(ChunkDrawHelper.t_bottom_right))
                {
                    other = tile[ChunkDrawHelper.t_top_left].Visual_entity;

                    DrawTileTransition _transition = DrawTileTransition.Get(other.Draw_sprites_u, other.U, tile.Variation, 2);
                    if (_transition != null) { transitions.Add(_transition); }
                }
                else if (!_isLayer(ChunkDrawHelper.t_top_left) && _isLayer(ChunkDrawHelper.t_top_right) && _isLayer(ChunkDrawHelper.t_bottom_left) && _isLayer(ChunkDrawHelper.t_bottom_right))
                {
                    // The top-left corner is the missing one here, so the overlay entity is read
                    // from the top-right neighbour.
                    other = tile[ChunkDrawHelper.t_top_right].Visual_entity;

                    DrawTileTransition _transition = DrawTileTransition.Get(other.Draw_sprites_u, other.U, tile.Variation, 3);
                    if (_transition != null) { transitions.Add(_transition); }
                }
                else
                {
                    //TOP

                    if (_isLayer(ChunkDrawHelper.t_top) && !_isLayer(ChunkDrawHelper.t_top_left) && !_isLayer(ChunkDrawHelper.t_top_right))
                    {
                        // Two or fewer corners match, and each side is tested on its own. For
                        // example, a tile whose only matching neighbours are its top and left
                        // edges gets outer pieces 0 and 1.
                        other = tile[ChunkDrawHelper.t_top].Visual_entity;

                        DrawTileTransition _transition = DrawTileTransition.Get(other.Draw_sprites_outer, other.Outer, tile.Variation, 0);
                        if (_transition != null) { transitions.Add(_transition); }
                    }
                    else if (_isLayer(ChunkDrawHelper.t_top_left) && _isLayer(ChunkDrawHelper.t_top_right) && !_isLayer(ChunkDrawHelper.t_bottom_left) && !_isLayer(ChunkDrawHelper.t_bottom_right))
                    {
                        // Matching top corners with neither bottom corner give an inner piece.
                        // This never overlaps the outer test above, which requires both top
                        // corners to be absent.
                        other = tile[ChunkDrawHelper.t_top_left].Visual_entity;
                        
                        DrawTileTransition _transition = DrawTileTransition.Get(other.Draw_sprites_inner, other.Inner, tile.Variation, 0);
                        if (_transition != null) { transitions.Add(_transition); }
                    }

                    //TOP LEFT

                    if (_isLayer(ChunkDrawHelper.t_top_left) && !_isLayer(ChunkDrawHelper.t_top_right) && !_isLayer(ChunkDrawHelper.t_bottom_left))
                    {
                        other = tile[ChunkDrawHelper.t_top_left].Visual_entity;
                        
                        // A lone corner with both of its adjacent corners unmatched gets a side
                        // piece. The directions are top-left 1, top-right 0, bottom-left 2 and
                        // bottom-right 3.
                        DrawTileTransition _transition = DrawTileTransition.Get(other.Draw_sprites_sides, other.Sides, tile.Variation, 1);
                        if (_transition != null) { transitions.Add(_transition); }
                    }

                    //TOP RIGHT

                    if (_isLayer(ChunkDrawHelper.t_top_right) && !_isLayer(ChunkDrawHelper.t_top_left) && !_isLayer(ChunkDrawHelper.t_bottom_right))
                    {
                        other = tile[ChunkDrawHelper.t_top_right].Visual_entity;
                        
                        DrawTileTransition _transition = DrawTileTransition.Get(other.Draw_sprites_sides, other.Sides, tile.Variation, 0);
                        if (_transition != null) { transitions.Add(_transition); }
                    }

                    //LEFT

                    if (_isLayer(ChunkDrawHelper.t_left) && !_isLayer(ChunkDrawHelper.t_top_left) && !_isLayer(ChunkDrawHelper.t_bottom_left))
                    {
                        other = tile[ChunkDrawHelper.t_left].Visual_entity;
                        
                        DrawTileTransition _transition = DrawTileTransition.Get(other.Draw_sprites_outer, other.Outer, tile.Variation, 1);
                        if (_transition != null) { transitions.Add(_transition); }
                    }
                    else if (_isLayer(ChunkDrawHelper.t_top_left) && !_isLayer(ChunkDrawHelper.t_top_right) && _isLayer(ChunkDrawHelper.t_bottom_left) && !_isLayer(ChunkDrawHelper.t_bottom_right))
                    {
                        other = tile[ChunkDrawHelper.t_top_left].Visual_entity;
                        
                        DrawTileTransition _transition = DrawTileTransition.Get(other.Draw_sprites_inner, other.Inner, tile.Variation, 1);
                        if (_transition != null) { transitions.Add(_transition); }
                    }

                    //RIGHT

                    if (_isLayer(ChunkDrawHelper.t_right) && !_isLayer(ChunkDrawHelper.t_top_right) && !_isLayer(ChunkDrawHelper.t_bottom_right))
                    {
                        other = tile[ChunkDrawHelper.t_right].Visual_entity;
                        
                        DrawTileTransition _transition = DrawTileTransition.Get(other.Draw_sprites_outer, other.Outer, tile.Variation, 3);
                        if (_transition != null) { transitions.Add(_transition); }
                    }
                    else if (!_isLayer(ChunkDrawHelper.t_top_left) && _isLayer(ChunkDrawHelper.t_top_right) && !_isLayer(ChunkDrawHelper.t_bottom_left) && _isLayer(ChunkDrawHelper.t_bottom_right))
                    {
                        // The right-hand inner piece reads its entity from the bottom-right
                        // neighbour. The left-hand one reads it from the top-left.
                        other = tile[ChunkDrawHelper.t_bottom_right].Visual_entity;
                        
                        DrawTileTransition _transition = DrawTileTransition.Get(other.Draw_sprites_inner, other.Inner, tile.Variation, 3);
                        if (_transition != null) { transitions.Add(_transition); }
                    }

                    //BOTTOM LEFT

                    if (_isLayer(ChunkDrawHelper.t_bottom_left) && !_isLayer(ChunkDrawHelper.t_top_left) && !_isLayer(ChunkDrawHelper.t_bottom_right))
                    {
                        other = tile[ChunkDrawHelper.t_bottom_left].Visual_entity;
                        
                        DrawTileTransition _transition = DrawTileTransition.Get(other.Draw_sprites_sides, other.Sides, tile.Variation, 2);
                        if (_transition != null) { transitions.Add(_transition); }
                    }

                    //BOTTOM RIGHT

                    if (_isLayer(ChunkDrawHelper.t_bottom_right) && !_isLayer(ChunkDrawHelper.t_top_right) && !_isLayer(ChunkDrawHelper.t_bottom_left))
                    {
                        other = tile[ChunkDrawHelper.t_bottom_right].Visual_entity;
                        
                        DrawTileTransition _transition = DrawTileTransition.Get(other.Draw_sprites_sides, other.Sides, tile.Variation, 3);
                        if (_transition != null) { transitions.Add(_transition); }
                    }

                    //BOTTOM

                    if (_isLayer(ChunkDrawHelper.t_bottom) && !_isLayer(ChunkDrawHelper.t_bottom_right) && !_isLayer(ChunkDrawHelper.t_bottom_left))
                    {
                        other = tile[ChunkDrawHelper.t_bottom].Visual_entity;
                        
                        DrawTileTransition _transition = DrawTileTransition.Get(other.Draw_sprites_outer, other.Outer, tile.Variation, 2);
                        if (_transition != null) { transitions.Add(_transition); }
                    }
                    else if (!_isLayer(ChunkDrawHelper.t_top_left) && !_isLayer(ChunkDrawHelper.t_top_right) && _isLayer(ChunkDrawHelper.t_bottom_left) && _isLayer(ChunkDrawHelper.t_bottom_right))
                    {
                        other = tile[ChunkDrawHelper.t_bottom_right].Visual_entity;
                        
                        DrawTileTransition _transition = DrawTileTransition.Get(other.Draw_sprites_inner, other.Inner, tile.Variation, 2);
                        if (_transition != null) { transitions.Add(_transition); }
                    }
                }
            }

            // Storing null when nothing was found keeps Can_be_batched true for this tile.
            if (transitions.Count == 0)
            {
                this.transitions = null;
            }
            else
            {
                this.transitions = transitions.ToArray();
            }
        }
    }
}
