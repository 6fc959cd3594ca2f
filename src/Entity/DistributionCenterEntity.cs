/*
 * Describes a distribution center: whether it is limited to the same type, its chunk radius, the
 * warehouse expansions, bridges and roads it lists, a build-next entity and its storage
 * containers, all read in Load. OnLoadEnd resolves every reference and keeps Build_next only when
 * it names one of the listed bridges or roads. Building is free only while First_is_free is set
 * and none of this threshold id has been built.
 */
using STVisual.DefReader;

namespace Sweet_Transit.Entity;

public class DistributionCenterEntity : StructureEntity
{
    public bool Limit_to_same_type { get; private set; }
    public float Chunk_radius { get; private set; }
    public EntityReference<WarehouseExpansionEntity>[] Expansions { get; private set; }
    public EntityReference<BridgeEntity>[] Bridges { get; private set; }
    public EntityReference<RoadEntity>[] Roads { get; private set; }
    public EntityReference<EntityWithCost> Build_next { get; private set; }
    public Entity.Goods.GoodsContainerEntity[] Storage { get; private set; }

    /// <summary>
    /// Default constructor
    /// </summary>
    public DistributionCenterEntity() { }

    /// <summary>
    /// For prepare variable
    /// </summary>
    public DistributionCenterEntity(int width, int height) : base(width, height) { }

    /// <summary>
    /// Load the entity
    /// </summary>
    /// <param name="definition">Definition file of the entity</param>
    /// <param name="data">Game data</param>
    public override void Load(DefValueArray definition, GameData.Data data)
    {
        base.Load(definition, data);

        Limit_to_same_type = definition.GetBool("limit_to_same_type", true);
        Chunk_radius = definition.GetFloat("chunk_radius", 0f);
        Expansions = EntityReference<WarehouseExpansionEntity>.GetReferenceArray(definition.GetChild("Expansions"), 0);
        Bridges = EntityReference<BridgeEntity>.GetReferenceArray(definition.GetChild("Bridges"), 0);
        Roads = EntityReference<RoadEntity>.GetReferenceArray(definition.GetChild("Roads"), 0);
        Build_next = new EntityReference<EntityWithCost>(definition.GetString("build_next"));
        Storage = Entity.Goods.GoodsContainerEntity.GetArrayValues(definition.GetChild("Storage"));
    }

    /// <summary>
    /// Called after all entities are loaded.
    /// </summary>
    /// <param name="data">Game data</param>
    public override void OnLoadEnd(GameData.Data data)
    {
        base.OnLoadEnd(data);

        for (int i = 0; i < Expansions.Length; i++)
        {
            Expansions[i].Get(data);
        }
        for (int i = 0; i < Bridges.Length; i++)
        {
            Bridges[i].Get(data);
        }
        for (int i = 0; i < Roads.Length; i++)
        {
            Roads[i].Get(data);
        }

        Build_next.Get(data);
        // Bridges and Roads must be resolved above before this check, because Valid compares their
        // resolved entities. A build_next that names a road missing from Roads, or a name that
        // matches nothing, is replaced by a reference built from an empty name.
        if (Build_next.Entity == null || Valid(Build_next.Entity) == false)
        {
            Build_next = new EntityReference<EntityWithCost>("");
        }

        for (int i = 0; i < Storage.Length; i++)
        {
            Storage[i].OnLoadEnd(data);
        }
    }

    public bool Valid(EntityWithIcon entity)
    {
        return Valid<BridgeEntity>(entity, Bridges) || Valid<RoadEntity>(entity, Roads);
    }

    /// <summary>
    /// Scans the list and compares each resolved entity with the given one by reference; an empty
    /// list gives false.
    /// </summary>
    public static bool Valid<T>(EntityWithIcon entity, EntityReference<T>[] list) where T : EntityWithIcon
    {
        for (int i = 0; i < list.Length; i++)
        {
            if (list[i].Entity == entity)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Is the entity free of construction cost?
    /// </summary>
    /// <returns>True/False</returns>
    public override bool IsFree()
    {
        // Free while First_is_free is set and the threshold count of built distribution centers
        // for this id is still 0.
        return First_is_free && Main.World.threshold.Distribution_centers[Threshold_id].Built == 0;
    }

    /// <summary>
    /// Is the removal of the entity free of construction cost?
    /// </summary>
    /// <returns>True/False</returns>
    public override bool IsFreeRemove()
    {
        // Removal is free when exactly one of this threshold id is built, under the same
        // First_is_free flag.
        return First_is_free && Main.World.threshold.Distribution_centers[Threshold_id].Built == 1;
    }
}
