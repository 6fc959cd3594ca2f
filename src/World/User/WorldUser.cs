/*
 * Base for everything placed on a tile. It stores the owning tile, the index id kept by UserArray,
 * a destroyed flag and the world position, and provides empty virtual hooks for drawing, updating
 * and selection. OnCreate and Destroy form a pair: OnCreate sets the tile, clears destroyed and
 * adds the cost entity's upkeep, while Destroy runs once, deselects the user if selected, calls
 * the subclass's DoDestroy and removes the upkeep. GetEntrances builds walking nodes for one
 * variation and rotation from entrance data.
 */
using Microsoft.Xna.Framework;
using Sweet_Transit.Entity;
using Sweet_Transit.World.Build;
using Sweet_Transit.World.Walkers;
using STMG.Drawing;
using STMG.UI.Control;
using Sweet_Transit.UIPresets;
using Microsoft.Xna.Framework.Graphics;
using Sweet_Transit.CustomGraphics.Drawing;

namespace Sweet_Transit.World.User
{
    public abstract class WorldUser : UserBase, IWorldUserInfo
    {
        public abstract EntityWithCost Cost_entity { get; }

        public TileUser tile;
        /// <summary>
        /// Index of this user in its tile's UserArray, kept in sync by that array; -1 once the
        /// array has cleared it.
        /// </summary>
        public int id;
        public bool destroyed;
        public Vector3 position;

        public virtual Vector3 Get_user_position => position;
        public virtual WorldUser Get_user => this;
        /// <summary>
        /// A non-null tile entity makes UserArray's Locked setter invalidate tile graphics once the
        /// world is loaded.
        /// </summary>
        public virtual TileEntity Get_tile_entity => null;

        public WorldUser() { }
        public WorldUser(Vector3 position, TileUser tile)
        {
            this.tile = tile;
            this.position = position;
        }


        public virtual void DrawGhost(Camera camera, DrawSpriteCollectionLayers layers, Color color) { }
        protected override void DoDrawUI(Camera camera, DrawSpriteCollection<VertexPositionColorTexture, DrawTexture> layer)
        {
        }
        public override void DrawMap(Color[] buffer, int offset, int length, TileUser tile)
        {
        }
        public virtual void DrawSelection(Camera camera, DrawSpriteCollectionLayers layers) { }
        public virtual void DrawSelectionMap(Camera camera, DrawBatchLayer<VertexPositionColorTexture, DrawTexture> layer, Color color) { }

        public virtual void Update() { }
        public virtual void UpdateControl() { }
        public virtual void SetSprites() { }

        public virtual void OnCreate(TileUser tile)
        {
            this.tile = tile;
            this.destroyed = false;

            // Upkeep is added here and removed in Destroy; a null cost entity skips both.
            Cost_entity?.AddWorldUpkeep();
        }
        public virtual ContextTemplate GetContextControl()
        {
            return null;
        }
        public virtual void OnSelect() { }

        public virtual void OnDeselect() { }

        public void Destroy()
        {
            // Runs at most once per creation: destroyed is set before DoDestroy, so a call made
            // during DoDestroy returns here.
            if (destroyed || !CanDestroy())
                return;

            destroyed = true;

            if (Main.World.selected.User_parent == this)
                Main.World.selected.Deselect();

            DoDestroy();

            Cost_entity?.RemoveWorldUpkeep();
        }
        protected abstract void DoDestroy();
        public virtual bool CanDestroy()
        {
            return !destroyed;
        }

        public void ApplyRemoveCost()
        {
            var cost = new BuildCost();
            cost.AddRemoveCost(Cost_entity);

            cost.Update();
            cost.ApplyCost();
        }
        public void ApplyBuildCost()
        {
            var cost = new BuildCost();
            cost.AddBuildCost(Cost_entity);

            cost.Update();
            cost.ApplyCost();
        }
        public bool BuildModeValid()
        {
            // In remove mode only users that can be destroyed are valid; in other modes every user
            // is.
            return !Main.World.build_data.Remove_mode || CanDestroy();
        }

        public abstract bool CheckIfValid();

        public WalkingNode[] GetEntrances(WalkingNodeSystem walker_nodes, WalkingNodeEntrances entrances_data, int variation, int direction)
        {
            if (!GameSettings.People_loaded || entrances_data.Circles == null)
                return null;

            // Circles holds Variations equal groups, one node per entry in a group.
            var nodes = new WalkingNode[entrances_data.Circles.Length / entrances_data.Variations];
            for (int i = 0; i < nodes.Length; i++)
            {
                // Selects the group for variation; with 12 circles and 3 variations there are 4
                // nodes, and variation 4 maps to group 1, ids 4 to 7.
                int id = i + variation % entrances_data.Variations * nodes.Length;
                var offset = Vector3.Zero;
                offset.X += entrances_data.Circles[id].X;
                offset.Y += entrances_data.Circles[id].Y;
                offset.Z += entrances_data.Circles[id].Z;
                // Offsets are rotated by direction quarter turns and then moved to this user's
                // position; W is passed to the node system as is.
                offset = StaticParticleEntity.Rotate(offset, MathHelper.ToRadians(direction * 90));
                offset += this.position;

                nodes[i] = walker_nodes.Add(this, entrances_data.Circles[id].W, offset);
            }

            // Connections holds pairs of node indices within the group, each pair linking the
            // first node to the second.
            if (entrances_data.Connections != null)
                for (int i = 0; i < entrances_data.Connections.Length; i += 2)
                    nodes[entrances_data.Connections[i]].AddConnection(nodes[entrances_data.Connections[i + 1]]);

            return nodes;
        }

        public virtual void OnGetEnd() { }
        public virtual void OnSetEnd() { }

        public virtual void GetDataCustom(SavingHeader header, STMG.Utility.SavingStream stream) { }
        public virtual void SetDataCustom(SavingHeader header, STMG.Utility.ReadingStream stream) { }
    }
}
