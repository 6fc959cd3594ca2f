using Sweet_Transit.Entity.Goods;

namespace Sweet_Transit.Entity;

public class CommercialBuildingEntity : CityBuildingEntity
{
    /// <summary>
    /// Number of goods that this factory does per minute
    /// </summary>
    public float Speed { get; private set; }

    /// <summary>
    /// All types of goods that this commercial building needs (in batches) to keep people satisfied
    /// </summary>
    public FactoryGoodsEntity[] Input { get; private set; }

    /// <summary>
    /// All types of output goods that this factory can produce
    /// </summary>
    public FactoryGoodsEntity[] Output { get; private set; }

    /// <summary>
    /// People who goes to work there and live at the city
    /// </summary>
    public PeopleContainerEntity[] Workforce { get; private set; }

    /// <summary>
    /// How many walkers are there for each commercial batch.
    /// 
    /// This is to simulate traffic of how many shoppers interact with the industry
    /// </summary>
    public int Walker_every_batch { get; private set; }

    /// <summary>
    /// How much is gained from each waker visiting
    /// </summary>
    public int Visit_revenue { get; private set; }

    /// <summary>
    /// Upgrade version.
    /// 
    /// The commercial buildings are upgraded when they have some goods under their storage
    /// </summary>
    public EntityReference<CommercialBuildingEntity> Upgrade { get; private set; }

    /// <summary>
    /// All services needed for this commercial building to operate
    /// </summary>
    public EntityReference<ServiceEntity>[] Service_needed { get; private set; }

    /// <summary>
    /// Does it need water to work?
    /// </summary>
    public bool Needs_water { get; private set; }

    /// <summary>
    /// Default constructor
    /// </summary>
    public CommercialBuildingEntity() { }

    /// <summary>
    /// For prepareVariable
    /// </summary>
    public CommercialBuildingEntity(int width, int height) : base(width, height)
    {
        // The sizing constructor fills these arrays from a null child instead of leaving them
        // unset, so loops in OnLoadEnd can run on a prepared instance.
        Input = FactoryGoodsEntity.GetFactoryArray(null);
        Output = FactoryGoodsEntity.GetFactoryArray(null);
        Workforce = PeopleContainerEntity.GetArray(null);
        Needs_water = true;
    }

    /// <summary>
    /// Load the entity
    /// </summary>
    /// <param name="definition">Definition file of the entity</param>
    /// <param name="data">Game data</param>
    public override void Load(STVisual.DefReader.DefValueArray definition, GameData.Data data)
    {
        base.Load(definition, data);

        Speed = definition.GetFloat("speed", 1f);
        Needs_water = definition.GetBool("needs_water", false);
        Input = FactoryGoodsEntity.GetFactoryArray(definition.GetChild("Input"));
        Output = FactoryGoodsEntity.GetFactoryArray(definition.GetChild("Output"));
        Workforce = PeopleContainerEntity.GetArray(definition.GetChild("Workforce"));
        Walker_every_batch = definition.GetInt("walker_every_batch", 1);
        Upgrade = new EntityReference<CommercialBuildingEntity>(definition.GetString("upgrade", null));
        Service_needed = EntityReference<ServiceEntity>.GetReferenceArray(definition.GetChild("ServiceNeeded"), 0);
        Visit_revenue = definition.GetInt("visit_revenue", 0);
    }

    /// <summary>
    /// Called after all entities are loaded.
    /// </summary>
    /// <param name="data">Game data</param>
    public override void OnLoadEnd(GameData.Data data)
    {
        base.OnLoadEnd(data);

        // Resolving the upgrade marks its target as reachable by upgrade; this must happen after
        // all entities are loaded, so it stays in OnLoadEnd rather than Load.
        Upgrade.Get(data);
        if (Upgrade.Entity != null)
        {
            Upgrade.Entity.can_be_upgraded_to = true;
        }

        for (int i = 0; i < Service_needed.Length; i++)
        {
            Service_needed[i].Get(data);
        }

        for (int i = 0; i < Input.Length; i++)
        {
            Input[i].OnLoadEnd(data);
        }

        for (int i = 0; i < Output.Length; i++)
        {
            Output[i].OnLoadEnd(data);
        }

        for (int i = 0; i < Workforce.Length; i++)
        {
            Workforce[i].OnLoadEnd(data);
        }
    }

    /// <summary>
    /// Called after loading to check if everything is valid
    /// </summary>
    public override void CheckIntegrity()
    {
        // An upgrade replaces the building in place, so its footprint must match exactly; for
        // example a 3x2 shop can only upgrade to another 3x2.
        if (Upgrade.Entity != null && (Upgrade.Entity.Width != Width || Upgrade.Entity.Length != Length))
        {
            throw new GameData.LoadingException(this, "Upgrade needs to be the same width and length");
        }
    }

    /// <summary>
    /// Is the entity free of construction cost?
    /// </summary>
    /// <returns>True/False</returns>
    public override bool IsFree()
    {
        // Only the first copy is free: it is free while none are built, so a world that already
        // has one pays normally.
        return First_is_free && Main.World.threshold.Commercial_buildings[Threshold_id].Built == 0;
    }

    /// <summary>
    /// Is the removal of the entity free of construction cost?
    /// </summary>
    /// <returns>True/False</returns>
    public override bool IsFreeRemove()
    {
        // Removal is free only when exactly one copy is built, so tearing down the sole free copy
        // refunds nothing it did not cost.
        return First_is_free && Main.World.threshold.Commercial_buildings[Threshold_id].Built == 1;
    }
}
