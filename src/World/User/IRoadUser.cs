/*
 * Declares a road entry and what it belongs to: a parent id, city, factory or warehouse flags and
 * their owners. It also holds service, station and storage lists, its entity, a range factor, a
 * variation and a direction. Operations gather, add or remove road info through a RoadInfoFinder,
 * give a service strength, force the direction or variation, and draw walking nodes.
 */
using Sweet_Transit.Entity;
using Sweet_Transit.World.Build;
using STVisual.Utility;
using static Sweet_Transit.World.User.RoadUser;

namespace Sweet_Transit.World.User
{
    public interface IRoadUser : ISelectable
    {
         int Id_parent { get; }
         bool Is_city{ get; }
         bool Is_factory { get; }
         bool Is_warehouse { get; }
         CityHallUser City { get; }
         FactoryUser Factory { get; }
         WarehouseUser Warehouse { get; }
        /// <summary>
        /// Services, Stations and Storage are GrowArrays of the nested RoadUser info types, brought
        /// in through the static using.
        /// </summary>
        GrowArray<ServiceRoadInfo> Services { get; }
        GrowArray<StationRoadInfo> Stations { get; }
        GrowArray<StorageRoadInfo> Storage { get; }
         RoadEntity Entity { get; }
         float Range_factor { get; }
         RoadVariation Variation { get; }
         /// <summary>
         /// Direction is a byte, the same type that ForceChangeDirection accepts.
         /// </summary>
         byte Direction { get; }

         void InvalidateBuildings();
         void GatherData(RoadInfoFinder finder);

         void TryAdd(RoadInfoFinder finder);

         void TryRemove(RoadInfoFinder finder);
         float GetServiceStrength(ServiceEntity service);

         void DrawWalkingNodes(Camera camera, STMG.Drawing.DrawBatchLayer<Microsoft.Xna.Framework.Graphics.VertexPositionColorTexture, STMG.Drawing.DrawTexture> layer);

         /// <summary>
         /// The Force methods set the direction or variation directly. GetVariationAndDirection
         /// takes no arguments and returns nothing, so it works from the road's own state.
         /// </summary>
         void ForceChangeDirection(byte direction);
         void ForceChangeRoadVariation(RoadVariation variation);

         void GetVariationAndDirection();
    }
}
