/*
 * IStorage is a storage structure with a parent, free and in-use counts and a road range, and it
 * can add itself to roads and remove itself from them. IStorageUser can be asked to drop a
 * storage.
 */
using STVisual.Utility;
using Sweet_Transit.GameData;
using Sweet_Transit.World.User;

namespace Sweet_Transit.World
{
    public interface IStorage
    {
        StructureUser Structure { get; }
        WorldUser Parent { get; }

        int Free { get; }
        int In_use { get; }

        int Road_range { get; }

        void AddToRoads();
        void RemoveFromRoads();

        /// <summary>
        /// AddBuilding reports a bool result, while RemoveBuilding returns nothing. GetArray hands
        /// back the storage users as an array.
        /// </summary>
        bool AddBuilding(IStorageUser user);
        void RemoveBuilding(IStorageUser user);

        IStorageUser[] GetArray();
    }

    public interface IStorageUser : IWorldUserInfo
    {
        void TryRemoveStorage(IStorage storage);
    }
}
