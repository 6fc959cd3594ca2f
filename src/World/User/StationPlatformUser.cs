/*
 * Represents a station platform on a tile that belongs to a parent station. It keeps its index in
 * the parent's platform list and, when the station is attached to a city hall, builds walking-node
 * entrances. OnCreate locks the tile, registers collision and updates the threshold count and
 * station upkeep, and DoDestroy undoes each of these steps. Drawing shows the platform sprite,
 * shows a connection icon when the platform is not connected, and otherwise draws waiting people
 * facing the nearest rail. Saving writes the entity and direction, and loading uses a dummy entity
 * when the saved one cannot be found.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Steamworks;
using STMG.Drawing;
using STMG.Utility;
using Sweet_Transit.CustomGraphics;
using Sweet_Transit.CustomGraphics.Drawing;
using Sweet_Transit.Entity;
using Sweet_Transit.Entity.Collision;
using Sweet_Transit.GameData;
using Sweet_Transit.UIPresets;
using Sweet_Transit.UIPresets.Station;
using Sweet_Transit.World.Build;
using Sweet_Transit.World.People;
using Sweet_Transit.World.Walkers;
using System;
using System.Windows.Forms;
using Tooltips = Sweet_Transit.UIPresets.Tooltips;
using HudInfo = Sweet_Transit.UIPresets.HudInfo;

namespace Sweet_Transit.World.User
{
    public class StationPlatformUser : WorldUser, ISelectable, ICollisionCheckUser
    {
        /// <summary>
        /// Index of this platform in parent.platforms. SetParent assigns it from AddSafe, and
        /// DoDestroy renumbers the later platforms after a removal.
        /// </summary>
        internal int id_station;
        internal StationUser parent;

        public StationPlatformEntity Entity { get; private set; }
        public byte Direction { get; private set; }
        public StationUser Station { get => parent; }
        public WorldUser Get_select_user
        {
            get => parent;
        }
        public ICollision Collision
        {
            get => StationPlatformEntity.Collision;
        }
        public override EntityWithCost Cost_entity
        {
            get => Entity;
        }
        public override TileEntity Get_tile_entity
        {
            get => (TileEntity)Entity.Tile_replace;
        }

        public CollisionPosition collision_position;
        public WalkingNode[] entrances;
        private bool connects;
        /// <summary>
        /// Count of waiting people for each entry of Main.data.People, using the same index. As a
        /// byte, each type holds at most 255.
        /// </summary>
        public byte[] waiting;

        /// <summary>
        /// When this is false, DoDraw and DoDrawBuildMode draw the connection problem icon, DoDraw
        /// skips people, and ShowTooltip shows the connection problem.
        /// </summary>
        public bool Connects
        {
            get => connects;
            set => connects = value;
        }
        public bool Needs_connection
        {
            get => true;
        }



        /// <summary>
        /// Only allocates waiting. Entity, Direction and parent stay unset here; SetData fills
        /// Entity and Direction.
        /// </summary>
        public StationPlatformUser() 
        {
            waiting = new byte[Main.data.People.Length];
            // Writing index 0 needs Main.data.People to have at least one entry, or this throws
            // IndexOutOfRangeException.
            waiting[0] = 0;
        }

        public StationPlatformUser(TileUser tile, BuildItemSettings settings) : base(tile.Position, tile)
        {
            // The settings must hold a StationUser and a StationPlatformEntity, or the casts throw
            // InvalidCastException.
            Construct((StationUser)settings.world_user, (StationPlatformEntity)settings.entity, settings.direction);
            if (tile.Variation != settings.frame)
            {
                // The byte cast truncates any frame above 255.
                tile.SetVariation((byte)settings.frame);
            }
            waiting = new byte[Main.data.People.Length];
        }




        protected override void DoDraw(Camera camera, DrawSpriteCollectionLayers layers)
        {
            Vector2 wtos = camera.WorldToScreen(tile.Position);
            var s_draw = Entity.Sprite.GetDrawSprite(tile.Variation, Direction, ChunkDrawHelper.direction_sprite);
            s_draw.Draw(layers, wtos, Color.White, 23, 8, 5, camera.Zoom);
            if (s_draw.Has_lights)
            {
                s_draw.DrawLights(layers, wtos, 23, 8, tile.Variation, camera.Zoom);
            }

            // Returning here means people are never drawn on an unconnected platform.
            if (connects == false)
            {
                WorldProblemIcons.Connection(this, camera, layers);
                return;
            }

            // Person drawing.
            int drawn = 0;
            // People are drawn only when the entity defines waiting positions and the camera is
            // zoomed in at least to the people threshold.
            if (Entity.Waiting_positions != null && camera.Zoom >= Defaults.people_draw_zoom)
            {
                for (int i = 0; i < waiting.Length; i++)
                {
                    if (waiting[i] > 0)
                    {
                        // drawn is shared across all people types, so the total is capped by the
                        // number of waiting positions. For example, with 3 positions and waiting
                        // {2, 5}, two people of type 0 and one of type 1 are drawn.
                        for (int j = 0; j < waiting[i] && drawn < Entity.Waiting_positions.Length; j++, drawn++)
                        {
                            DrawPerson(camera, layers, i, drawn);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// id is the running slot number from DoDraw, and i is the people type. Both the slot and
        /// the graphic are offset by the tile variation, so platforms with different variations
        /// arrange people differently.
        /// </summary>
        private void DrawPerson(Camera camera, DrawSpriteCollectionLayers layers, int i, int id)
        {
            // Variables.
            Vector3 wp = Entity.Waiting_positions[(id + tile.Variation) % Entity.Waiting_positions.Length];
            Vector2 wtos_p = camera.WorldToScreen(position + wp);

            PeopleEntity people = Main.data.People[i];
            SpriteEntity ent = people.Graphics[(id + tile.Variation) % people.Graphics.Length].Entity.Animation;
            int frame = ent.Sprite.GetAnimationFrame(((tile.Variation + id) / (float)ent.Sprite.Frames) * 3);
            int direction = GetClosestRailDirection(position + wp, id);

            // Drawing.
            ent.GetDrawSprite(frame, direction, ChunkDrawHelper.direction_sprite).Draw(layers, wtos_p, Color.White, 23, 8, 5, camera.Zoom);
        }
        /// <summary>
        /// The search starts with a distance of 2, so only rails closer than 2 units count. Each
        /// hit shrinks the distance, so a later side wins only when it is strictly closer, and ties
        /// go to the earlier side in the order bottom, left, top, right. With no rail in range the
        /// result is Direction + id, which is not wrapped; for example, Direction 3 and id 2 give
        /// 5.
        /// </summary>
        private int GetClosestRailDirection(Vector3 position, int id)
        {
            float distance = 2f;
            int direction = Direction + id;

            if (TryGetRail(position, tile.ConnectionBottom, ref distance)) 
                direction = 0;
            if (TryGetRail(position, tile.ConnectionLeft, ref distance))
                direction = 1;
            if (TryGetRail(position, tile.ConnectionTop, ref distance))
                direction = 2;
            if (TryGetRail(position, tile.ConnectionRight, ref distance))
                direction = 3;

            return direction;
        }
        /// <summary>
        /// Returns true and lowers distance only for a railed tile strictly closer than the current
        /// best.
        /// </summary>
        private bool TryGetRail(Vector3 position, TileUser tile, ref float distance)
        {
            // No rail on that tile.
            if (!tile.objects.Has_rails)
            {
                return false;
            }

            // Set new distance.
            float d = Vector3.Distance(position, tile.Position);
            if (d < distance)
            {
                distance = d;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Draws only the sprite on layer 23, with no lights, tinted by the build-mode color. The
        /// icon is drawn without the early return DoDraw uses, because nothing follows it.
        /// </summary>
        protected override void DoDrawBuildMode(Camera camera, DrawSpriteCollectionLayers layers, BuildID build_id)
        {
            Color color = StructureUser.GetBuildModeColor(Station, build_id, this);

            Vector2 wtos = camera.WorldToScreen(tile.Position);
            Entity.Sprite.GetDrawSprite(tile.Variation, Direction, ChunkDrawHelper.direction_sprite).Draw(layers[23], wtos, color, camera.Zoom);

            if (connects == false)
            {
                WorldProblemIcons.Connection(this, camera, layers);
            }
        }

        /// <summary>
        /// SetParent runs last, so the platform joins the parent's list with Entity and Direction
        /// already set.
        /// </summary>
        protected void Construct(StationUser parent, StationPlatformEntity entity, int direction)
        {
            Entity = entity;

            // Direction.
            Direction = (byte)(direction % 4);

            // Parent.
            SetParent(parent);
        }

        public void DrawWalkingNodes(Camera camera, DrawBatchLayer<VertexPositionColorTexture, DrawTexture> layer)
        {
            if (entrances == null)
            {
                return;
            }
            for (int i = 0; i < entrances.Length; i++)
            {
                entrances[i].Draw(camera, layer);
            }
        }
        public override void DrawGhost(Camera camera, DrawSpriteCollectionLayers layers, Color color)
        {
            Vector2 wtos = camera.WorldToScreen(position);
            Entity.Sprite.GetDrawSprite(tile.Variation, Direction, ChunkDrawHelper.direction_sprite).Draw(layers[2], wtos, color, camera.Zoom);
        }
        /// <summary>
        /// Draws a flat one-unit square centred on position at height 0. Its vertices run top-left,
        /// top-right, bottom-left, bottom-right, matching the UV corners. When the panel has more
        /// than one sprite, index 4 is used, so such a panel needs at least five sprites.
        /// </summary>
        public override void DrawSelectionMap(Camera camera, DrawBatchLayer<VertexPositionColorTexture, DrawTexture> layer, Color color)
        {
            var sprite = GraphicsCollection.Panel_empty.draw_sprites[0];
            if (GraphicsCollection.Panel_empty.draw_sprites.Length > 1)
            {
                sprite = GraphicsCollection.Panel_empty.draw_sprites[4];
            }


            VertexPositionColorTexture[] vertices = new VertexPositionColorTexture[4];
            vertices[0].Color = color;
            vertices[1].Color = color;
            vertices[2].Color = color;
            vertices[3].Color = color;

            vertices[0].TextureCoordinate = sprite.UV_top_left;
            vertices[1].TextureCoordinate = sprite.UV_top_right;
            vertices[2].TextureCoordinate = sprite.UV_bottom_left;
            vertices[3].TextureCoordinate = sprite.UV_bottom_right;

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
        public void ShowTooltip()
        {
            if (connects == false)
            {
                Tooltips.ProblemTooltips.Connection(this);
            }
        }
        /// <summary>
        /// Entrances are built only when the station is attached to a CityHallUser. Otherwise the
        /// platform is registered without any entrances.
        /// </summary>
        public void SetParent(StationUser parent)
        {
            // Parent.
            this.parent = parent;
            id_station = parent.platforms.AddSafe(this);

            // Entrance.
            if ((parent.GetAttached() is CityHallUser city_hall) == false)
            {
                return;
            }

            SetEntrances(city_hall.walker_nodes);
        }
        public override void DrawMap(Color[] buffer, int offset, int length, TileUser tile)
        {
            DrawMapFlat(buffer, offset, length, Entity.Map_color);
        }



        /// <summary>
        /// The steps mirror OnCreate in reverse. The platform leaves its tile and parent list
        /// first, then its collision is removed, and the threshold and upkeep are restored last.
        /// </summary>
        protected override void DoDestroy()
        {
            // Remove entrances.
            ClearEntrances();

            // Remove parent reference.
            tile.RemoveUser(ref id);
            tile.objects.Locked = null;

            // Remove id.
            parent.platforms.RemoveSafeAt(id_station);
            // Shifts the index of every platform after the removed one; removing index 1 out of 4
            // turns the old indices 2 and 3 into 1 and 2. This loop must run before parent is
            // cleared.
            while (id_station < parent.platforms.Count)
            {
                parent.platforms[id_station].id_station = id_station;
                id_station++;
            }

            // Remove parent.
            parent = null;

            // Remove collision.
            Chunk.World.collisions[1].Remove(collision_position);

            // Threshold.
            if (Entity.Dummy == true)
            {
                return;
            }

            lock(Main.World.threshold.Station_platforms)
            {
                Main.World.threshold.Station_platforms[Entity.Threshold_id].Built--;
            }
            lock (Main.World.threshold.Stations)
            {
                HudInfo.HudInfoUI.upkeep_stations += Entity.Upkeep_coins_cost;
            }
        }
        /// <summary>
        /// Locks the tile to this platform, adds it to collision layer 1, and, for non-dummy
        /// entities, raises the Built count and subtracts the upkeep. DoDestroy undoes each of
        /// these steps.
        /// </summary>
        public override void OnCreate(TileUser tile)
        {
            base.OnCreate(tile);

            // Store as locked object.
            tile.objects.Locked = this;

            // Collision.
            collision_position = new CollisionPosition(position, Collision, this);
            Chunk.World.collisions[1].Add(collision_position);

            // Threshold.
            if (Entity.Dummy == true)
            {
                return;
            }

            lock (Main.World.threshold.Station_platforms)
            {
                Main.World.threshold.Station_platforms[Entity.Threshold_id].Built++;
            }
            lock (Main.World.threshold.Stations)
            {
                HudInfo.HudInfoUI.upkeep_stations -= Entity.Upkeep_coins_cost;
            }
        }
        /// <summary>
        /// Only a dummy entity, which SetData creates when the saved entity is missing, makes the
        /// platform invalid.
        /// </summary>
        public override bool CheckIfValid()
        {
            return !Entity.Dummy;
        }
        public override ContextTemplate GetContextControl()
        {
            return new StationPlatformContext(this);
        }
        public void ChangeDirection(int direction)
        {
            // Direction.
            Direction = (byte)(direction % 4);
        }
        /// <summary>
        /// A positive variation wraps modulo 256, so 256 becomes 0. Zero or a negative value maps
        /// to 255. When UpdateControl is called on variation 255, it passes 256 and so wraps to 0.
        /// </summary>
        public void ChangeVariation(int variation)
        {
            if (variation > 0)
            {
                tile.SetVariation((byte)(variation % 256));
                return;
            }
            tile.SetVariation(byte.MaxValue);
        }
        /// <summary>
        /// Handles at most one action per call, checking rotate left first, then rotate right, then
        /// variation.
        /// </summary>
        public override void UpdateControl()
        {
            // Rotate left.
            if (Main.keys.RotateLeft(KeyState.Pressed))
            {
                // Rotating left counts up and wraps 3 to 0; rotating right counts down and wraps 0
                // to 3.
                int direction = (Direction == 3) ? 0 : Direction + 1;
                ChangeDirection(direction);
                return;
            }

            // Rotate right.
            if (Main.keys.RotateRight(KeyState.Pressed))
            {
                int direction = (Direction == 0) ? 3 : Direction - 1;
                ChangeDirection(direction);
                return;
            }

            // Change variation.
            if (Main.keys.ChangeVariation(KeyState.Pressed))
            {
                ChangeVariation(tile.Variation + 1);
            }
        }
        /// <summary>
        /// Destruction is allowed only when the base check passes and the world's D_stations
        /// limitation is set.
        /// </summary>
        public override bool CanDestroy()
        {
            if (base.CanDestroy() == false)
            {
                return false;
            }
            if (Main.World.Limitations.D_stations == true)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Builds entrances only once. While entrances is non-null, later calls do nothing.
        /// </summary>
        public void SetEntrances(WalkingNodeSystem walker_nodes)
        {
            if (entrances != null)
            {
                return;
            }
            entrances = GetEntrances(walker_nodes, Entity.Entrances, tile.Variation, Direction);
        }
        /// <summary>
        /// Destroys each entrance node but keeps the array reference.
        /// </summary>
        public void ClearEntrances()
        {
            if (entrances == null)
            {
                return;
            }

            for (int i = 0; i < entrances.Length; i++)
            {
                entrances[i].Destroy();
            }
        }

        public override void GetData(SavingHeader header, SavingStream stream)
        {
            // A byte of 2 is written before the entity index and the direction.
            stream += (byte)2;

            stream += header.AddEntity(Entity); // Entity.
            stream += Direction;                // Direction.
        }
        public override void SetData(SavingHeader header, ReadingStream stream)
        {
            // The entity is looked up through the header from the saved index, and the direction
            // byte follows it.
            Entity = header.GetEntity<StationPlatformEntity>((int)stream);

            Direction = (byte)stream;

            // position is reset to the tile's position, which the drawing and collision code use.
            position = tile.Position;

            // If the station entity is not found, add a dummy so it will be destroyed later.
            if (Entity == null)
            {
                Entity = new StationPlatformEntity(true);
            }
        }
    }
}
