/*
 * Models a resource deposit as a structure. It reuses StructureUser for drawing and saving and
 * adds build-mode highlighting, a map icon box and a world-wide built counter. OnCreate registers
 * it with the chunk UI and increments its threshold entry's Built count under a lock. DoDestroy
 * undoes both steps. Its save data is the Deposit type tag followed by the base structure data,
 * and SetData skips that tag before reading.
 */
using Microsoft.Xna.Framework;
using STMG.Drawing;
using STMG.Utility;
using Sweet_Transit.CustomGraphics.Drawing;
using Sweet_Transit.Entity;
using Sweet_Transit.UIPresets;
using Sweet_Transit.UIPresets.Factory;
using Sweet_Transit.World.Build;
using System;

namespace Sweet_Transit.World.User
{
    /// <summary>
    /// Deposit user
    /// </summary>
    public class DepositUser : StructureUser, ISelectable, IUIDrawUser
    {
        /// <inheritdoc />
        public WorldUser Get_select_user => this;

        /// <inheritdoc />
        public override EntityWithCost Cost_entity => entity;

        /// <summary>
        /// Creates new DepositUser instance
        /// </summary>
        public DepositUser() { }

        /// <summary>
        /// Creates new DepositUser instance
        /// </summary>
        public DepositUser(TileUser tile, BuildItemSettings settings) : base(tile, settings) { }

        /// <inheritdoc />
        protected override void DoDrawBuildMode(Camera camera, DrawSpriteCollectionLayers layers, BuildID build_id)
        {
            Color color = BuildData.Color_world_not_important;
            // A deposit is highlighted when the factory being placed uses this deposit entity.
            // Otherwise, build IDs from RailSignal upward, except Pollution, show it in the
            // collision colour, which relies on the enum's ordering.
            if (build_id == BuildID.Factory && Main.World.build_data.entity is FactoryEntity f && f.Deposit.Entity == this.entity) color = BuildData.Color_world_selection;
            else if (build_id != BuildID.Pollution && build_id >= BuildID.RailSignal) color = BuildData.Color_world_collision;

            // The chosen colour goes to the base structure drawing.
            DrawBuildMode(camera, layers, color);
        }

        #region UI

        /// <inheritdoc />
        public bool Connects
        {
            // Connects always reports true, and the setter discards assignments.
            get => true;
            set { }
        }

        /// <inheritdoc />
        public WorldUser User => this;

        /// <inheritdoc />
        public bool Needs_connection => false;

        /// <inheritdoc />
        public void DrawUI(Camera camera, DrawBatchLayer<Microsoft.Xna.Framework.Graphics.VertexPositionColorTexture, DrawTexture> layer_bottom, DrawBatchLayer<VertexPositionColor2Texture, DrawMultiTexture> layer_middle, DrawBatchLayer<Microsoft.Xna.Framework.Graphics.VertexPositionColorTexture, DrawTexture> layer_top, PanelCollisionCollection collisions)
        {
        }

        /// <inheritdoc />
        public void DrawUIMap(Camera camera, DrawBatchLayer<Microsoft.Xna.Framework.Graphics.VertexPositionColorTexture, DrawTexture> layer, PanelCollisionCollection collisions)
        {
            // The cast relies on the entity being a DepositEntity, the type GetEntityType
            // declares.
            DepositEntity entity = (DepositEntity)this.entity;
            MapUserUI.DrawUIMapBox(this, entity.Map_color_icon_back, entity.Map_color_icon_trim, entity.Map_icons, camera, layer, collisions);
        }

        /// <inheritdoc />
        public void ShowTooltip() { }

        #endregion

        /// <inheritdoc />
        public override void OnCreate(TileUser tile)
        {
            base.OnCreate(tile);
            // The deposit joins the chunk UI list, and DoDestroy removes it again.
            tile.AddChunkUI(this);
            // The lock guards the shared Deposits table, and Threshold_id selects the entry. Every
            // increment here is paired with the decrement in DoDestroy.
            lock (Main.World.threshold.Deposits) Main.World.threshold.Deposits[entity.Threshold_id].Built++;
        }

        /// <inheritdoc />
        protected override void DoDestroy()
        {
            // Base destruction runs before the deposit-specific cleanup.
            base.DoDestroy();

            tile.RemoveChunkUI(this);
            lock (Main.World.threshold.Deposits) Main.World.threshold.Deposits[entity.Threshold_id].Built--;
        }

        /// <inheritdoc />
        public override ContextTemplate GetContextControl() => new DepositContext(this);

        /// <inheritdoc />
        protected override Type GetEntityType() => typeof(DepositEntity);

        /// <inheritdoc />
        public override void GetData(SavingHeader header, SavingStream stream)
        {
            // The tag precedes the base fields, mirroring the read order in SetData.
            stream += (byte)UserType.Deposit;
            base.GetData(header, stream);
        }

        /// <inheritdoc />
        public override void SetData(SavingHeader header, ReadingStream stream)
        {
            // The tag byte is read and discarded, which aligns the stream before base.SetData
            // reads its fields.
            byte type = stream;
            base.SetData(header, stream);
        }
    }
}
