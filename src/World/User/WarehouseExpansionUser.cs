/*
 * A building section that works as part of a parent warehouse holder. Goods transfer and selection
 * are forwarded to that parent. When Connects is false, the section shows a connection problem
 * icon and tooltip. Creating or destroying a section that is not a dummy updates the threshold's
 * built count and the warehouse upkeep shown in the HUD.
 */
using Microsoft.Xna.Framework;
using Sweet_Transit.CustomGraphics.Drawing;
using Sweet_Transit.UIPresets;
using Sweet_Transit.UIPresets.HudInfo;
using Sweet_Transit.UIPresets.Tooltips;
using Sweet_Transit.UIPresets.Warehouse;
using Sweet_Transit.World;
using Sweet_Transit.World.Build;
using STMG.Utility;
using System;

namespace Sweet_Transit.World.User
{
    public class WarehouseExpansionUser : StructureUser, ITransferPointGet, ISelectable, IWorldUserInfo
    {
        #region Variables

        private IWarehouseExpansionHolder parent;
        /// <summary>
        /// Set from outside through Connects; it drives the problem icons and the tooltip.
        /// </summary>
        private bool connects;

        public IWarehouseExpansionHolder Parent
        {
            get { return parent; }
        }

        /// <summary>
        /// Null when the parent is not a WorldUser.
        /// </summary>
        public WorldUser Get_select_user
        {
            get { return parent as WorldUser; }
        }

        public bool Connects
        {
            get { return connects; }
            set { connects = value; }
        }

        public bool Needs_connection
        {
            get { return true; }
        }

        #endregion

        #region Constructor(s)

        /// <summary>
        /// Used when loading; parent stays null until TrySetParent is called.
        /// </summary>
        public WarehouseExpansionUser() { }

        public WarehouseExpansionUser(TileUser tile, BuildItemSettings settings, IWarehouseExpansionHolder parent) : base(tile, settings)
        {
            this.parent = parent;
        }

        #endregion

        #region Virtual methodes

        protected override void DoDraw(Camera camera, DrawSpriteCollectionLayers layers)
        {
            base.DoDraw(camera, layers);
            if (!connects)
            {
                WorldProblemIcons.Connection(this, camera, layers);
            }
        }

        protected override void DoDrawBuildMode(Camera camera, DrawSpriteCollectionLayers layers, BuildID build_id)
        {
            Color color = GetBuildModeColor(Get_select_user, build_id, this);
            this.DrawBuildMode(camera, layers, color);
            if (!connects)
            {
                WorldProblemIcons.Connection(this, camera, layers);
            }
        }

        public void ShowTooltip()
        {
            if (!connects)
            {
                ProblemTooltips.Connection(this);
            }
        }

        #endregion

        #region Interface methodes

        public ITransferPoint GetGoodsTransfer()
        {
            return parent;
        }

        #endregion

        #region Other methodes

        /// <summary>
        /// The first parent is kept and later calls do nothing.
        /// </summary>
        public void TrySetParent(IWarehouseExpansionHolder parent)
        {
            if (this.parent != null)
            {
                return;
            }
            this.parent = parent;
        }

        #endregion

        #region Overridden methodes

        public override void OnCreate(TileUser tile)
        {
            base.OnCreate(tile);
            if (entity.Dummy)
            {
                return;
            }

            // Dummy entities return earlier, so they never change these counts.
            lock (Main.World.threshold.Warehouse_expansions)
            {
                Main.World.threshold.Warehouse_expansions[entity.Threshold_id].Built++;
            }
            lock (Main.World.threshold.Warehouses)
            {
                // Subtracting here and adding back in DoDestroy makes a create and destroy pair
                // cancel out. The change is guarded by the lock on Warehouses.
                HudInfoUI.upkeep_warehouse -= entity.Upkeep_coins_cost;
            }
        }

        protected override void DoDestroy()
        {
            base.DoDestroy();
            // The parent is told before the dummy check, so it is informed for dummy entities as
            // well. This requires parent to be set.
            parent.Invalidate();
            if (entity.Dummy)
            {
                return;
            }

            lock (Main.World.threshold.Warehouse_expansions)
            {
                Main.World.threshold.Warehouse_expansions[entity.Threshold_id].Built--;
            }
            lock (Main.World.threshold.Warehouses)
            {
                HudInfoUI.upkeep_warehouse += entity.Upkeep_coins_cost;
            }
        }

        public override bool CanDestroy()
        {
            // Destruction also needs the D_warehouse flag in the world limitations.
            return base.CanDestroy() && Main.World.Limitations.D_warehouse;
        }

        public override UIPresets.ContextTemplate GetContextControl()
        {
            return new WarehouseExpansionContext(this);
        }

        protected override Type GetEntityType()
        {
            return typeof(Entity.WarehouseExpansionEntity);
        }

        #endregion

        #region Saving / Reading

        public override void GetData(SavingHeader header, SavingStream stream)
        {
            // A type byte comes before the base data; SetData reads it back so that the base
            // reader starts in the right place.
            stream += (byte)23;
            base.GetData(header, stream);
        }

        public override void SetData(SavingHeader header, ReadingStream stream)
        {
            // The byte is consumed so that base.SetData starts at the base data; its value is not
            // checked.
            byte type = (byte)stream;
            base.SetData(header, stream);
        }

        #endregion

    }

}
