/*
 * Terrain action contract: OnLoadEnd receives the loaded game data, and Invoke runs with the
 * generation settings.
 */
using Sweet_Transit.GameData;

namespace Sweet_Transit.Entity.AdvancedTerrain
{
    public interface ITerrainAction
    {
        void OnLoadEnd(Data data);
        void Invoke(GenerationSettings settings);
    }
}
