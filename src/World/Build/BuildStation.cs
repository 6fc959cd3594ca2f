/*
 * Places a station structure on top of the shared structure placement in the base class, and looks
 * for an overlapping transfer point for the station to attach to. When a buildable item is added,
 * SearchForAttachment ranks the transfer points the footprint collides with and stores the first
 * one in the item's buffer. A city hall attachment also builds a dummy StationUser, links it to
 * the city and checks it for road access. The attachment and the dummy live in fields that
 * Invalidate clears; while they are set, DrawAttachment is hooked into the selection's extra
 * drawing.
 */
using Microsoft.Xna.Framework;
using STMG.Utility;
using STVisual.Utility;
using Sweet_Transit.CustomGraphics.Drawing;
using Sweet_Transit.Entity;
using Sweet_Transit.Entity.Collision;
using Sweet_Transit.World.People;
using Sweet_Transit.World.Tutorial;
using Sweet_Transit.World.User;

using static Sweet_Transit.Main;

namespace Sweet_Transit.World.Build
{
    public class BuildStation : BuildStructure
    {
        // -

        public override Entity.EntityWithIcon Entity => entity;

        // -

        /// <summary>
        /// What transfer station?
        /// </summary>
        private ITransferPoint attaches;
        /// <summary>
        /// Station building on dummy end?
        /// </summary>
        private StationUser station;
        /// <summary>
        /// Passengers at dummy end?
        /// </summary>
        private PeopleTransferCity station_transfer;

        // -

        public BuildStation(BuildData build_data, StationEntity entity) : base(build_data, entity, false)
        {
            // -
            build_data.build_cost_ui.AddLMBToPlace();
            build_data.build_cost_ui.AddRMBToCancel();
            build_data.build_cost_ui.AddRotate();

            // - Auto attach:

            TryToSelect(entity.Build_next);
        }

        /// <summary>
        /// Drops all attachment state so a later placement starts without a previous target.
        /// </summary>
        public override void Invalidate()
        {
            base.Invalidate();

            // -

            attaches = null;
            // The dummy from PrepareCityAttachment was attached to a city, so it is detached
            // before the reference is dropped.
            station?.Detatch();
            station = null;
            station_transfer = null;
            // Unhooks the DrawAttachment callback set in OnAddStructure, so the former
            // attachment's ghost stops drawing.
            Main.World.selected.additional_draw = null;
        }
        public override void Update()
        {
            base.Update();

            // - Update UI -

            build_data.build_cost_ui.AddItems(build_data.Items);
            build_data.build_cost_ui.AddRemoveItems(build_data.Remove_items);

            if (build_data.Items.Count > 0)
            {
                // The building range packs the first item's X and Z position with a radius of
                // Chunk_radius chunks converted to world units into the Z slot.
                build_data.Building_range = new Vector3(build_data.Items[0].position.X, build_data.Items[0].position.Z, ((StationEntity)entity).Chunk_radius * Chunk.chunk_size);
            }

            // - Attachment -

            if (attaches == null)
            {
                // This tip appears only while no attachment has been found. Once one is set,
                // attaches is not cleared here.
                build_data.build_cost_ui.SetDescription(data.Localization.GetBuildMode("tip_station_attach"));
            }
        }
        public override void Apply()
        {
            base.Apply();

            // - Rebuild around -

            Main.World.ValidateRouteProblems();
            BuildRails.IncrementNoPath();
        }
        public override void ValidateItems()
        {
            base.ValidateItems();

            // - -

            for (int i = 0; i < build_data.Items.Count; i++)
            {
                // Items whose buffer holds a transfer point are checked for a destroyed owner.
                var transfer = build_data.Items[i].buffer as ITransferPoint;

                if (transfer != null && transfer.Get_user.destroyed)
                {
                    // The buffer is swapped for whatever user is now locked on the tile at the old
                    // user's position. It becomes null if that user is not a transfer point.
                    build_data.Items.Items[i].buffer = WorldChunkHandler.GetUser(transfer.Get_user_position).objects.Locked as ITransferPoint;
                }
            }
        }

        // -

        protected override void OnAddStructure(ref BuildItemSettings settings)
        {
            base.OnAddStructure(ref settings);

            // - Skip -

            if (!settings.Can_build)
            {
                // Items that cannot be built get no attachment search, and the previous attachment
                // stays in place.
                return;
            }

            // -

            SearchForAttachment(entity, ref settings);

            // - Check attachment -

            if (settings.buffer is ITransferPoint attachment)
            {
                // - City attachment: -

                if (attachment is CityHallUser city)
                {
                    PrepareCityAttachment(city, settings);
                }

                // -
                attaches = attachment;
                Main.World.selected.additional_draw = DrawAttachment;
            }
        }

        /// <summary>
        /// Collects every transfer point among the selectable users that the footprint at this
        /// position and direction collides with. When there is at least one, the first after
        /// sorting goes into settings.buffer; with none, the buffer is left untouched.
        /// </summary>
        public static void SearchForAttachment(StructureEntity entity, ref BuildItemSettings settings)
        {
            var collisions = GetCollisions(entity, settings.position, settings.direction);

            // Search for city attachment, distribution center-, factory attachment...
            GrowArray<ITransferPoint> possible_attachments = new GrowArray<ITransferPoint>(8);

            for (int i = 0; i < collisions.Count; i++)
            {
                // -
                if (collisions[i].user is ISelectable selectable && selectable.Get_select_user is ITransferPoint attachment)
                {
                    if (attachment is DistributionCenterUser) possible_attachments.Add(attachment, 0);
                    else possible_attachments.Add(attachment);
                }
            }

            if (possible_attachments.Count > 0)
            {
                // Sorting uses SmallerTransfer, which reports true when a has a higher GetWeight
                // than b. Element 0 after sorting becomes the attachment.
                possible_attachments.Sort(SmallerTransfer);
                settings.buffer = possible_attachments[0];
            }

            // - When multi connect attachments, complete tutorial -

            int fac_count = 0;

            for (int i = 0; i < possible_attachments.Count; i++)
            {
                if (possible_attachments[i] is FactoryUser) fac_count++;
            }

            // Touching two or more factories at once counts as a multi connection for the advisor
            // tutorial. One factory plus a city hall does not.
            if (fac_count > 1)
            {
                if (Main.World.Tutorial is AdvisorTutorialSystem advisor)
                {
                    advisor.data.station_multi_connect = true;
                }
            }
        }
        private static bool SmallerTransfer(ITransferPoint a, ITransferPoint b)
        {
            return GetWeight(a) > GetWeight(b);
        }
        /// <summary>
        /// Ranks a distribution center 3, a factory 2, a city hall 1 and anything else 0. For
        /// example, overlapping a factory and a city hall compares 2 against 1.
        /// </summary>
        private static int GetWeight(ITransferPoint transfer)
        {
            if (transfer is DistributionCenterUser) return 3;
            if (transfer is FactoryUser) return 2;
            if (transfer is CityHallUser) return 1;

            return 0;
        }
        private void PrepareCityAttachment(CityHallUser _city, BuildItemSettings settings)
        {
            // - Create dummy station -

            settings.dummy = true;
            // The dummy station is built from the item's tile and settings, with dummy set, and is
            // then linked to the city's position.
            station = new StationUser(settings.tile, settings);

            // - Attach dummy station to station -

            station.Attach(_city.position);

            if (station.GetAttached() == null)
            {
                // If nothing was attached, the station field stays set but station_transfer stays
                // null and no road check is made.
                return;
            }

            // -

            station_transfer = (PeopleTransferCity)station.People_transfer;

            // - Connects to a road? -

            if (!ConnectsToARoad())
            {
                build_data.build_cost_ui.SetDescription(data.Localization.GetBuildMode("tip_station_road"));
            }
        }

        private bool ConnectsToARoad()
        {
            // The connection to a road is judged by whether the dummy's finder has at least one
            // open entry.
            return station.GetDummyFinder(false).Open.Count > 0;
        }

        // -

        protected override WorldUser Get(BuildItemSettings settings)
        {
            // Each placed item gets its own new StationUser.
            return new StationUser(settings.tile, settings);
        }

        // -

        private void DrawAttachment(Camera camera, DrawSpriteCollectionLayers layers, Color color)
        {
            // The station field is set only through the city hall path. Other attachments draw
            // their full ghost instead.
            if (station == null)
            {
                attaches.Get_select_user.DrawGhost(camera, layers, color);
                return;
            }

            ((CityHallUser)attaches.Get_select_user).DrawGhostSimple(camera, layers, color);
            // For a city, a simple ghost of the city hall is drawn together with the dummy
            // station's connection ghost.
            station.DrawConnectionGhost(camera, layers, color);
        }
    }
}
