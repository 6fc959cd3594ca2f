/*
 * Loads a service building type: road range, service, upgrade target, storage, workforce, speed,
 * goods input, wanderers, capacity and visit values. OnLoadEnd resolves the service and upgrade
 * references and marks the upgrade target. It also passes OnLoadEnd to each storage, input and
 * workforce entry. CheckIntegrity then checks range, upgrade size and speed.
 */
using STVisual.DefReader;

using Sweet_Transit.Entity.Goods;
using Sweet_Transit.GameData;

namespace Sweet_Transit.Entity;

public class ServiceBuildingEntity : CityBuildingEntity {
	public int Road_range { get; private set; }
	public bool Has_bells { get; private set; }
	public EntityReference<ServiceBuildingEntity>? Upgrade { get; private set; }
	public EntityReference<ServiceEntity> Service { get; private set; }
	public GoodsContainerEntity[] Storage { get; private set; }
	public PeopleContainerEntity[] Workforce { get; private set; }
	public float Speed { get; private set; }
	public FactoryGoodsEntity[] Input { get; private set; }
	public int Wanderers { get; private set; }
	public int Inhabitants_capacity { get; private set; }
	public float Visit_factor { get; private set; }
	public int Visit_revenue { get; private set; }

	public ServiceBuildingEntity() : base() {}
	/// <summary>
	/// Builds storage and input from an empty definition and workforce from null, so these fields
	/// are assigned even without Load.
	/// </summary>
	public ServiceBuildingEntity(int width, int height) : base(width, height) {
		Storage = GoodsContainerEntity.GetArray(new DefValueArray());
		Workforce = PeopleContainerEntity.GetArray(null);
		Input = FactoryGoodsEntity.GetFactoryArray(new DefValueArray());
	}

	public override void Load(DefValueArray definition, Data data) {
		base.Load(definition, data);
		Road_range = definition.GetInt("road_range", 1);
		Has_bells = definition.GetBool("has_bells", false);
		Upgrade = new EntityReference<ServiceBuildingEntity>(definition.GetString("upgrade"));
		Service = new EntityReference<ServiceEntity>(definition.GetString("service"));
		Storage = GoodsContainerEntity.GetArrayValues(definition.GetChild("Storage"));
		Workforce = PeopleContainerEntity.GetArray(definition.GetChild("Workforce"));
		Speed = definition.GetFloat("speed", 1);
		Input = FactoryGoodsEntity.GetFactoryArray(definition.GetChild("Input"));
		Wanderers = definition.GetInt("wanderers", 1);
		Inhabitants_capacity = definition.GetInt("inhabitants_capacity", 0);
		Visit_factor = definition.GetFloat("visit_factor", 1);
		Visit_revenue = definition.GetInt("visit_revenue", 0);
	}

	public override void OnLoadEnd(Data data) {
		base.OnLoadEnd(data);
		Upgrade.Get(data);
		Service.Get(data);
		if(Upgrade.Entity != null) {
			Upgrade.Entity.can_be_upgraded_to = true;
		}
		for(int i = 0; i < Storage.Length; i++) {
			Storage[i].OnLoadEnd(data);
		}
		for(int i = 0; i < Input.Length; i++) {
			Input[i].OnLoadEnd(data);
		}
		for(int i = 0; i < Workforce.Length; i++) {
			Workforce[i].OnLoadEnd(data);
		}
	}

	public override void CheckIntegrity() {
		base.CheckIntegrity();
		// Road range must be at least 1 and speed above 0. An upgrade target must have the same
		// width and length.
		if(Road_range < 1) throw new LoadingException(this, "Range cannot be smaller than 1.");
		if(Upgrade.Entity != null) {
			if(Upgrade.Entity.Width != Width || Upgrade.Entity.Length != Length)
				throw new LoadingException(this, "Upgrade needs to be the same width and length");
		}
		if(Speed <= 0) throw new LoadingException(this, "Service speed must be > 0.");
	}

	/// <summary>
	/// Free when first placement is free and none of this type is built; removal is free when
	/// exactly one is built.
	/// </summary>
	public override bool IsFree() {
		return First_is_free && Main.World.threshold.Service_buildings[Threshold_id].Built == 0;
	}

	public override bool IsFreeRemove() {
		return First_is_free && Main.World.threshold.Service_buildings[Threshold_id].Built == 1;
	}
}
