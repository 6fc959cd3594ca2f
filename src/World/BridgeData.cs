/*
 * Ties a bridge together: a start ramp, an end ramp and optional middle pieces, owned by an
 * IBridgeHolder. Create and Destroy keep the global and city bridge counts and the upkeep totals
 * in step, and choose the HUD upkeep bucket by the parent's type. Both price upkeep as the start
 * ramp entity's coin cost times Length. The extension methods apply the per-bridge operations to a
 * GrowArray and save or restore bridges as tile positions, so SetData must read in exactly the
 * order GetData writes and finishes each loaded bridge with Create.
 */
using System;
using Microsoft.Xna.Framework;
using STMG.Utility;
using STVisual.Utility;
using Sweet_Transit.CustomGraphics.Drawing;
using Sweet_Transit.UIPresets.HudInfo;
using Sweet_Transit.World.User;

namespace Sweet_Transit.World
{
    public class BridgeData
    {
        public BridgeRampUser ramp_start;
        public BridgeRampUser ramp_end;

        public BridgeUser[] bridges;

        public bool connects;

        public IBridgeHolder Parent { get; private set; }

        /// <summary>
        /// Counts every tile of the bridge, the two ramps plus each middle piece: 4 pieces give 6,
        /// and a bridge with ramps only gives 2.
        /// </summary>
        public int Length
        {
            get
            {
                if (bridges != null)
                    return bridges.Length + 2;
                else
                    return 2;
            }
        }

        public BridgeData(IBridgeHolder parent)
        {
            Parent = parent;
        }

        /// <summary>
        /// Does nothing when the start ramp is invalid; Destroy reverses these totals only under
        /// the same check. Upkeep is the start ramp's Upkeep_coins_cost times Length, so a cost of
        /// 3 with 4 pieces adds 18 to a city's Total_upkeep and takes 18 from the HUD figure.
        /// </summary>
        public void Create()
        {
            if (!ramp_start.CheckIfValid())
                return;

            lock (Main.World.threshold.Bridges)
                Main.World.threshold.Bridges[ramp_start.entity.Threshold_id].Built++;

            // Only city halls also keep their own threshold counts and Total_upkeep; other parents
            // change just the HUD field for their kind. Stations and distribution centers share
            // upkeep_stations, and each HUD field is updated under a lock on the matching
            // threshold collection.
            if (Parent is CityHallUser)
            {
                ((CityHallUser)Parent).Threshold.Bridges[ramp_start.entity.Threshold_id].Built++;
                lock (((CityHallUser)Parent))
                    ((CityHallUser)Parent).Total_upkeep += ramp_start.entity.Upkeep_coins_cost * Length;

                lock (Main.World.threshold.City_halls)
                    HudInfoUI.upkeep_cities -= ramp_start.entity.Upkeep_coins_cost * Length;
            }
            else if (Parent is StationUser || Parent is DistributionCenterUser)
            {
                lock (Main.World.threshold.Stations)
                    HudInfoUI.upkeep_stations -= ramp_start.entity.Upkeep_coins_cost * Length;
            }
            else if (Parent is WarehouseUser)
            {
                lock (Main.World.threshold.Warehouses)
                    HudInfoUI.upkeep_warehouse -= ramp_start.entity.Upkeep_coins_cost * Length;
            }
            else if (Parent is FactoryUser)
            {
                lock (Main.World.threshold.Factories)
                    HudInfoUI.upkeep_factories -= ramp_start.entity.Upkeep_coins_cost * Length;
            }
        }

        /// <summary>
        /// Reverses Create while Length still counts the pieces, then detaches and destroys the
        /// users. Pass false when the caller empties the holder's collection itself, as the
        /// GrowArray extension does.
        /// </summary>
        public void Destroy(bool remove_from_parent = true)
        {
            if (ramp_start.CheckIfValid())
            {
                lock (Main.World.threshold.Bridges)
                    Main.World.threshold.Bridges[ramp_start.entity.Threshold_id].Built--;

                if (Parent is CityHallUser)
                {
                    ((CityHallUser)Parent).Threshold.Bridges[ramp_start.entity.Threshold_id].Built--;
                    lock (((CityHallUser)Parent))
                        ((CityHallUser)Parent).Total_upkeep -= ramp_start.entity.Upkeep_coins_cost * Length;
                    lock (Main.World.threshold.City_halls)
                        HudInfoUI.upkeep_cities += ramp_start.entity.Upkeep_coins_cost * Length;
                }
                else if (Parent is StationUser || Parent is DistributionCenterUser)
                {
                    lock (Main.World.threshold.Stations)
                        HudInfoUI.upkeep_stations += ramp_start.entity.Upkeep_coins_cost * Length;
                }
                else if (Parent is WarehouseUser)
                {
                    lock (Main.World.threshold.Warehouses)
                        HudInfoUI.upkeep_warehouse += ramp_start.entity.Upkeep_coins_cost * Length;
                }
                else if (Parent is FactoryUser)
                {
                    lock (Main.World.threshold.Factories)
                        HudInfoUI.upkeep_factories += ramp_start.entity.Upkeep_coins_cost * Length;
                }
            }

            if (remove_from_parent)
                Parent.RemoveBridge(this);

            ramp_start.data = null;
            ramp_end.data = null;

            ramp_start.Destroy();
            ramp_end.Destroy();

            if (bridges != null)
            {
                for (int i = 0; i < bridges.Length; i++)
                {
                    bridges[i].data = null;
                    bridges[i].Destroy();
                }
            }
        }

        /// <summary>
        /// Ramp entrances are linked only after both ramps have built their road data.
        /// Entrance_connections is read as flat pairs of start entrance index then end entrance
        /// index, so [0,1,2,3] links start 0 to end 1 and start 2 to end 3.
        /// </summary>
        public void InitialiseRoadData()
        {
            if (!ramp_start.CheckIfValid())
                return;

            ramp_start.InitialiseRoadData();
            ramp_end.InitialiseRoadData();

            if (ramp_start.entity.Entrance_connections != null)
            {
                for (int i = 0; i < ramp_start.entity.Entrance_connections.Length; i += 2)
                {
                    int start = ramp_start.entity.Entrance_connections[i];
                    int end = ramp_start.entity.Entrance_connections[i + 1];

                    ramp_start.entrances[start].AddConnection(ramp_end.entrances[end]);
                }
            }
        }

        /// <summary>
        /// Only city hall, factory and distribution center parents take part; other parents, or an
        /// invalid start ramp, return without touching either ramp.
        /// </summary>
        public void GetVariationAndDirection()
        {
            if ((!(Parent is CityHallUser) && !(Parent is FactoryUser) && !(Parent is DistributionCenterUser)) || !ramp_start.CheckIfValid())
                return;

            ramp_start.GetVariationAndDirection();
            ramp_end.GetVariationAndDirection();
        }

        /// <summary>
        /// True only when both ramps and every middle piece allow destruction; the first refusal
        /// ends the check.
        /// </summary>
        public bool CanDestroy()
        {
            if (!ramp_start.CanDestroy() || !ramp_end.CanDestroy())
                return false;

            if (bridges != null)
            {
                for (int i = 0; i < bridges.Length; i++)
                    if (!bridges[i].CanDestroy())
                        return false;
            }

            return true;
        }
    }

    public static class BridgeDataExtension
    {
        /// <summary>
        /// Destroys each bridge without calling Parent.RemoveBridge, then empties the array in one
        /// step.
        /// </summary>
        public static void Destroy(this GrowArray<BridgeData> array)
        {
            for (int i = 0; i < array.Count; i++)
                array[i].Destroy(false);

            array.Clear();
        }

        public static void DrawGhost(this GrowArray<BridgeData> array, Camera camera, DrawSpriteCollectionLayers layers, Color color)
        {
            for (int i = 0; i < array.Count; i++)
            {
                array[i].ramp_start.DrawGhost(camera, layers, color);
                array[i].ramp_end.DrawGhost(camera, layers, color);

                if (array[i].bridges != null)
                    for (int j = 0; j < array[i].bridges.Length; j++)
                        array[i].bridges[j].DrawGhost(camera, layers, color);
            }
        }

        public static void InitialiseRoadData(this GrowArray<BridgeData> array)
        {
            for (int i = 0; i < array.Count; i++)
                array[i].InitialiseRoadData();
        }

        /// <summary>
        /// After a leading bridge count, each bridge writes start X and Z, end X and Z, the piece
        /// count (0 when bridges is null), then X and Z for each piece. Heights are not stored.
        /// </summary>
        public static void GetData(this GrowArray<BridgeData> array, SavingHeader header, SavingStream stream)
        {
            stream += array.Count;

            for (int i = 0; i < array.Count; i++)
            {
                stream += array[i].ramp_start.position.X;
                stream += array[i].ramp_start.position.Z;

                stream += array[i].ramp_end.position.X;
                stream += array[i].ramp_end.position.Z;

                if (array[i].bridges == null)
                    stream += 0;
                else
                {
                    stream += array[i].bridges.Length;
                    for (int j = 0; j < array[i].bridges.Length; j++)
                    {
                        stream += array[i].bridges[j].position.X;
                        stream += array[i].bridges[j].position.Z;
                    }
                }
            }
        }

        /// <summary>
        /// Reads the layout that GetData writes. Each new Vector3(stream, 0f, stream) reads X and
        /// then Z because C# evaluates arguments left to right; the height is fixed at 0.
        /// </summary>
        public static GrowArray<BridgeData> SetData(SavingHeader header, ReadingStream stream, IBridgeHolder holder)
        {
            int count = stream;
            // An empty save still returns an empty array with room for two, never null.
            if (count == 0)
                return new GrowArray<BridgeData>(2);

            GrowArray<BridgeData> array = new GrowArray<BridgeData>(count);
            for (int i = 0; i < count; i++)
            {
                BridgeData data = new BridgeData(holder);

                // Ramps are taken from each tile's objects.Locked and cast directly to
                // BridgeRampUser.
                data.ramp_start = (BridgeRampUser)WorldChunkHandler.GetUser(new Vector3(stream, 0f, stream)).objects.Locked;
                data.ramp_end = (BridgeRampUser)WorldChunkHandler.GetUser(new Vector3(stream, 0f, stream)).objects.Locked;
                data.ramp_start.data = data;
                data.ramp_end.data = data;

                int ids_length = stream;
                // A count of 0 leaves bridges null, the same state GetData writes as 0.
                if (ids_length > 0)
                    data.bridges = new BridgeUser[ids_length];

                for (int j = 0; j < ids_length; j++)
                {
                    TileUser tile = WorldChunkHandler.GetUser(new Vector3(stream, 0f, stream));

                    // Takes the first BridgeUser on the tile; if none is found, that slot stays
                    // null. bridge_id records the piece's index along the bridge.
                    for (int k = 0; k < tile.objects.Count; k++)
                    {
                        if (tile.objects[k] is BridgeUser)
                        {
                            data.bridges[j] = (BridgeUser)tile.objects[k];

                            data.bridges[j].data = data;
                            data.bridges[j].bridge_id = j;

                            break;
                        }
                    }
                }

                // For saves older than version 0.1.21, the direction of the last middle piece is
                // flipped on load.
                if (header.version < new STVisual.Utility.Version(0u, 1u, 21u) && data.bridges != null && data.bridges.Length != 0)
                    data.bridges[data.bridges.Length - 1].FlipDirection();

                // Counts and upkeep are not stored, so Create recomputes and applies them for each
                // loaded bridge.
                data.Create();
                array.Add(data);
            }

            return array;
        }
    }
}
