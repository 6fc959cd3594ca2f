/*
 * Represents one tile-sized piece of a bridge span, whose BridgeData links it to the other pieces,
 * the two ramps and a parent user. Drawing picks a sprite variation from the piece's place in the
 * span and layers bottom, top, front and water-mask sprites. Its collision shape is added to world
 * collision list 1 on creation and removed on destruction; that is the list BuildTest.Collides
 * checks. Influence values for city build overlays are interpolated between the two ramps by the
 * piece's index, and saving stores only position, entity and direction.
 */
using STMG.Drawing;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using STMG.Utility;
using System.Collections.Generic;
using Sweet_Transit.UIPresets;
using Sweet_Transit.Entity;
using Sweet_Transit.Entity.Collision;
using Sweet_Transit.World.Build;
using Sweet_Transit.CustomGraphics;
using Sweet_Transit.CustomGraphics.Drawing;
using Tooltips = Sweet_Transit.UIPresets.Tooltips;
namespace Sweet_Transit.World.User
{
    public class BridgeUser : WorldUser, ICollisionCheckUser, IWaterLandUser
    {
        public BridgeEntity entity;
        public BridgeData data;
        /// <summary>
        /// Index of this piece within its span, which GetVariation uses to tell end pieces from
        /// middle ones; GetData does not write it.
        /// </summary>
        public int bridge_id;
        /// <summary>
        /// Set by the constructor and SetData and changed only by FlipDirection, which adds 2
        /// without wrapping, so the value can exceed 3.
        /// </summary>
        public int Direction { get; private set; }

        public CollisionPosition collision_position;
        public Sweet_Transit.Entity.Collision.ICollision Collision { get => BridgeEntity.Collision; }
        bool IWaterLandUser.Can_be_on_land { get => true; }
        bool IWaterLandUser.Can_be_on_water { get => true; }
        public Color Map_color { get => entity.Map_color; }
        public override EntityWithCost Cost_entity { get => entity; }
        /// <summary>
        /// Without BridgeData the piece stands for itself; otherwise the span's start ramp stands
        /// for it.
        /// </summary>
        public override WorldUser Get_user { get => data == null ? this : data.ramp_start; }
        /// <summary>
        /// Null when there is no BridgeData.
        /// </summary>
        public WorldUser Get_select_user => data?.Parent.Get_select_user ?? null;
        /// <summary>
        /// The flag is stored in BridgeData, not on the piece.
        /// </summary>
        public bool Connects { get => data.connects; set => data.connects = value; }
        public bool Needs_connection => true;
        public BridgeUser()
        {

        }
        /// <summary>
        /// settings.entity must be a BridgeEntity; the cast throws otherwise.
        /// </summary>
        public BridgeUser(BuildItemSettings settings, BridgeData data) : base(settings.position, settings.tile)
        {
            entity = (BridgeEntity)settings.entity;
            Direction = settings.direction;
            this.data = data;
        }
        protected override void DoDraw(Camera camera, DrawSpriteCollectionLayers layers)
        {
            layers.has_bridge = true;
            Vector2 position = camera.WorldToScreen(this.position);

            // Blend layouts choose the sprite by position in the span; other layouts reuse the
            // tile's own variation.
            int variation = GetVariation(tile, entity.Bridge_layout, bridge_id, data.bridges.Length);

            //bottom
            if (entity.Bridge_bottom != null)
            {
                // Bottom goes to layer 22, while top and front go to layer 23; only the top
                // carries DrawFlag.Bridge.
                IDrawSpriteEntity sprite = entity.Bridge_bottom.GetDrawSprite(variation, Direction, ChunkDrawHelper.direction_sprite);
                sprite.Draw(layers, position, Color.White, 22, 7, 5, camera.Zoom, 0, DrawFlag.None);
                if (sprite.Has_lights) sprite.DrawLights(layers, position, 22, 7, variation, camera.Zoom, 0, DrawFlag.None);
            }
            //top
            if (entity.Bridge_top != null)
            {
                IDrawSpriteEntity sprite = entity.Bridge_top.GetDrawSprite(variation, Direction, ChunkDrawHelper.direction_sprite);
                sprite.Draw(layers, position, Color.White, 23, 8, 5, camera.Zoom, 0, DrawFlag.Bridge);
                if (sprite.Has_lights) sprite.DrawLights(layers, position, 23, 8, variation, camera.Zoom, 0, DrawFlag.Bridge);
            }
            //front
            if (entity.Bridge_front != null)
            {
                IDrawSpriteEntity sprite = entity.Bridge_front.GetDrawSprite(variation, Direction, ChunkDrawHelper.direction_sprite);
                sprite.Draw(layers, position, Color.White, 23, 8, 5, camera.Zoom, 0, DrawFlag.None);
                if (sprite.Has_lights) sprite.DrawLights(layers, position, 23, 8, variation, camera.Zoom, 0, DrawFlag.None);
            }

            // The water mask goes on layer 10 when this tile or its bottom neighbour is water, and
            // it uses the tile's variation rather than the span variation.
            if (tile.Is_water || tile[ChunkDrawHelper.t_bottom].Is_water)
            {
                //watermask
                if (entity.Bridge_water_mask != null)
                    entity.Bridge_water_mask.Sprite.GetDrawSprite(tile.Variation, Direction, ChunkDrawHelper.direction_sprite).Draw(layers[10], position, Color.White, camera.Zoom);
            }
        }
        protected override void DoDrawBuildMode(Camera camera, DrawSpriteCollectionLayers layers, BuildID build_id)
        {
            layers.has_bridge = true;

            // Starts from the usual build-mode colour, which is overridden only in the cases
            // below.
            Color color = StructureUser.GetBuildModeColor(data.Parent as WorldUser, build_id, this);

            Vector2 position = camera.WorldToScreen(this.position);

            int variation = GetVariation(tile, entity.Bridge_layout, bridge_id, data.bridges.Length);

            // While rails are being laid, bridges are drawn in the muted colour.
            if (build_id == BuildID.Rails)
                color = BuildData.Color_world_not_important;
            else if (!Main.World.build_data.Remove_mode && Main.World.selected.User_parent == data.Parent)
            {
                if (data.Parent is CityHallUser)
                {
                    if (build_id == BuildID.ServiceBuilding)
                    {
                        ServiceBuildingEntity service_building = (ServiceBuildingEntity)Main.World.build_data.entity;

                        color = BuildData.Color_world_influence_negative;
                        float strength = GetServiceStrength(service_building.Service.Entity);
                        if (strength > 0)
                        {
                            // A strength of zero or less stays fully negative and 15 or more is
                            // fully positive. In between, the blend factor is (strength + 5) / 15;
                            // for example, strength 4 gives 0.6.
                            if (strength < 15)
                            {
                                color = ColorUtility.Lerp(color, BuildData.Color_world_influence_positive, (strength + 5) / 15);
                            }
                            else color = BuildData.Color_world_influence_positive;
                        }
                    }
                    else if (build_id == BuildID.ResidentialBuilding)
                    {
                        // Same colour scale as the service case, using station strength.
                        float strength = GetStationsStrength();
                        color = BuildData.Color_world_influence_negative;
                        if (strength > 0)
                        {
                            if (strength < 15)
                            {
                                color = ColorUtility.Lerp(color, BuildData.Color_world_influence_positive, (strength + 5) / 15);
                            }
                            else color = BuildData.Color_world_influence_positive;
                        }
                    }
                }
            }

            // Unlike DoDraw, this draws no lights and no water mask.
            entity.Bridge_bottom?.GetDrawSprite(variation, Direction, ChunkDrawHelper.direction_sprite).Draw(layers[22], position, color, camera.Zoom);
            entity.Bridge_top?.GetDrawSprite(variation, Direction, ChunkDrawHelper.direction_sprite).Draw(layers[23], position, color, camera.Zoom, 0, DrawFlag.Bridge);
            entity.Bridge_front?.GetDrawSprite(variation, Direction, ChunkDrawHelper.direction_sprite).Draw(layers[23], position, color, camera.Zoom);
        }
        public override void DrawGhost(Camera camera, DrawSpriteCollectionLayers layers, Color color)
        {
            Vector2 position = camera.WorldToScreen(this.position);

            int variation = GetVariation(tile, entity.Bridge_layout, bridge_id, data.bridges.Length);

            // The ghost draws all three parts on layer 2 in the given colour.
            entity.Bridge_bottom?.GetDrawSprite(variation, Direction, ChunkDrawHelper.direction_sprite).Draw(layers[2], position, color, camera.Zoom);
            entity.Bridge_top?.GetDrawSprite(variation, Direction, ChunkDrawHelper.direction_sprite).Draw(layers[2], position, color, camera.Zoom);
            entity.Bridge_front?.GetDrawSprite(variation, Direction, ChunkDrawHelper.direction_sprite).Draw(layers[2], position, color, camera.Zoom);
        }
        public override void DrawSelectionMap(Camera camera, DrawBatchLayer<VertexPositionColorTexture, DrawTexture> layer, Color color)
        {
            // Sprite 4 of the empty panel is used when the panel has more than one sprite;
            // otherwise sprite 0 is used.
            Sweet_Transit.CustomGraphics.Drawing.DrawSpriteDirectional region = GraphicsCollection.Panel_empty.draw_sprites[0];
            if (GraphicsCollection.Panel_empty.draw_sprites.Length > 1)
                region = GraphicsCollection.Panel_empty.draw_sprites[4];

            // Four vertices, in top-left, top-right, bottom-left, bottom-right order, span one
            // tile at height 0, offset half a unit each way from the piece's X and Z.
            VertexPositionColorTexture[] vertices = new VertexPositionColorTexture[4];
            vertices[0].Color = color;
            vertices[1].Color = color;
            vertices[2].Color = color;
            vertices[3].Color = color;
            vertices[0].TextureCoordinate = region.UV_top_left;
            vertices[1].TextureCoordinate = region.UV_top_right;
            vertices[2].TextureCoordinate = region.UV_bottom_left;
            vertices[3].TextureCoordinate = region.UV_bottom_right;

            vertices[0].Position = new Vector3(camera.WorldToScreen(new Vector3(position.X - 0.5f, 0, position.Z - 0.5f)), 0);
            vertices[1].Position = new Vector3(camera.WorldToScreen(new Vector3(position.X + 0.5f, 0, position.Z - 0.5f)), 0);
            vertices[2].Position = new Vector3(camera.WorldToScreen(new Vector3(position.X - 0.5f, 0, position.Z + 0.5f)), 0);
            vertices[3].Position = new Vector3(camera.WorldToScreen(new Vector3(position.X + 0.5f, 0, position.Z + 0.5f)), 0);

            layer.Add(GraphicsCollection.Panel_empty.Texture, vertices);
        }
        public void DrawCollision(Camera camera, DrawBatchLayer<VertexPositionColorTexture, DrawTexture> layer, Color color)
        {
            collision_position.Draw(camera, layer, color);
        }
        public override void DrawMap(Color[] buffer, int offset, int length, TileUser tile)
        {
            DrawMapFlat(buffer, offset, length, entity.Map_color);
        }
        public void ShowTooltip()
        {
            // A tooltip appears only while the span is not connected.
            if (!Connects) Tooltips.ProblemTooltips.Connection(this);
        }
        public override void OnCreate(TileUser tile)
        {
            base.OnCreate(tile);
            
            // Registering in collisions[1] is what lets BuildTest.Collides see this bridge;
            // DoDestroy removes the same CollisionPosition.
            collision_position = new CollisionPosition(position, Collision, this);
            Chunk.World.collisions[1].Add(collision_position);
        }
        protected override void DoDestroy()
        {
            // Removes the piece from its tile, then calls Destroy(true) on the BridgeData, then
            // drops the collision shape added in OnCreate.
            tile.RemoveUser(ref id);
            data?.Destroy(true);
            Chunk.World.collisions[1].Remove(collision_position);
        }
        public override bool CheckIfValid()
        {
            // A piece whose entity is a dummy is invalid; SetData falls back to new
            // BridgeEntity(true) when the saved entity does not resolve.
            return !entity.Dummy;
        }
        /// <summary>
        /// Blends the two ramps' values by the piece's place in the span: ramp_end gets the weight
        /// (i + 1) / data.Length for index i in data.bridges, and ramp_start gets the rest. For
        /// example, i = 1 with a length of 4 gives 0.5 each. If the piece is not in the array, the
        /// weight stays 0 and only ramp_start counts.
        /// </summary>
        public float GetServiceStrength(ServiceEntity service)
        {
            float bridge_offset = 0;
            for (int i = 0; i < data.bridges.Length; i++)
            {
                if (data.bridges[i] == this)
                {
                    bridge_offset = (i + 1);
                    break;
                }
            }
            bridge_offset /= data.Length;

            return data.ramp_start.GetServiceStrength(service) * (1 - bridge_offset) + data.ramp_end.GetServiceStrength(service) * bridge_offset;
        }
        /// <summary>
        /// Same interpolation as GetServiceStrength, applied to station strength.
        /// </summary>
        public float GetStationsStrength()
        {
            float bridge_offset = 0;
            for (int i = 0; i < data.bridges.Length; i++)
            {
                if (data.bridges[i] == this)
                {
                    bridge_offset = (i + 1);
                    break;
                }
            }
            bridge_offset /= data.Length;

            return data.ramp_start.GetStationsStrength() * (1 - bridge_offset) + data.ramp_end.GetStationsStrength() * bridge_offset;
        }
        /// <summary>
        /// A piece belonging to a warehouse, station, city hall or factory can be removed only when
        /// the matching world limitation allows it and the base check also passes.
        /// </summary>
        public override bool CanDestroy()
        {
            if (data == null) return base.CanDestroy();
            if (data.Parent is WarehouseUser) return Main.World.Limitations.D_warehouse && base.CanDestroy();
            if (data.Parent is StationUser) return Main.World.Limitations.D_stations && base.CanDestroy();
            if (data.Parent is CityHallUser) return Main.World.Limitations.D_city && base.CanDestroy();
            if (data.Parent is FactoryUser) return Main.World.Limitations.D_factories && base.CanDestroy();
            return base.CanDestroy();
        }
        /// <summary>
        /// For Blend, a one-piece span uses 0, the first and last pieces use 1 and all others use
        /// 2, so a span of four gives 1, 2, 2, 1.
        /// </summary>
        public static int GetVariation(TileUser tile, BridgeLayout layout, int id, int length)
        {
            if (layout == BridgeLayout.Blend)
            {
                if (length == 1) return 0;
                if (id == 0 || id == length - 1) return 1;
                return 2;
            }

            return tile.Variation;
        }
        public void FlipDirection()
        {
            // Adding 2 keeps the parity of Direction, so the piece stays on the same axis.
            Direction += 2;
        }
        public override void GetData(SavingHeader header, SavingStream stream)
        {
            // Leading type byte. SetData starts reading at X, so this byte has to be consumed
            // before SetData is called.
            stream += (byte)24;

            stream += position.X;
            stream += position.Z;
            stream += header.AddEntity(entity);
            stream += Direction;
        }
        public override void SetData(SavingHeader header, ReadingStream stream)
        {
            // Arguments are evaluated left to right, so the first float read is X and the second
            // is Z, matching GetData; Y is always 0.
            position = new Vector3((float)stream, 0, (float)stream);
            entity = header.GetEntity<BridgeEntity>((int)stream);
            Direction = (int)stream;

            // Keeps entity non-null when the saved index does not resolve.
            if (entity == null) entity = new BridgeEntity(true);
        }
    }
}
