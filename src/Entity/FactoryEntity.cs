/*
 * Describes a production building kind: where it may be placed, its speed, power, goods input and
 * output, workers, and which expansions, upgrades, plantations, bridges and roads belong to it.
 * Load reads raw values and keeps cross-references as names. OnLoadEnd then resolves those names,
 * links the factory into its deposit and drops a build_next entry that is not among its own
 * add-ons. The cost and free-build methods read the world's threshold counters by Threshold_id.
 */
using Sweet_Transit.CustomGraphics;
using Sweet_Transit.Entity.Goods;
using Sweet_Transit.GameData;
using Sweet_Transit.GameData.DefReader;
using STVisual.DefReader;
using Microsoft.Xna.Framework;

namespace Sweet_Transit.Entity
{
    public class FactoryEntity : StructureEntity
    {
        /// <summary>
        /// Allowed terrain height band; Load defaults it to -1 to 1.
        /// </summary>
        public float Min_build_height, Max_build_height;
        /// <summary>
        /// Fertility bounds stored as bytes, converted by GetFertility from floats in the 0 to 1
        /// range.
        /// </summary>
        public byte Min_fertility, Max_fertility;
        /// <summary>
        /// Goods names from the MapIcons block. OnLoadEnd resolves them and copies each goods icon
        /// into Map_icons.
        /// </summary>
        private EntityReference<GoodsEntity>[] map_icons_goods;

        public float Chunk_radius { get; private set; }
        public float Chunk_block_radius { get; private set; }
        public SpriteEntity Animation { get; private set; }
        public float Animation_loop { get; private set; }
        public float Speed { get; private set; }
        public float Rest_speed { get; private set; }
        public int Income { get; private set; }
        public int Attractiveness { get; protected set; }
        public long Power_production { get; private set; }
        public long Power_consumption { get; private set; }
        public int Power_priority { get; private set; }
        public FactoryGoodsEntity[] Input { get; private set; }
        public FactoryGoodsEntity[] Output { get; private set; }
        public PeopleContainerEntity[] Workforce { get; private set; }
        public float Speed_tooltip { get; private set; }
        public FactoryGoodsEntity[] Input_tooltip { get; private set; }
        public FactoryGoodsEntity[] Output_tooltip { get; private set; }
        public PeopleContainerEntity[] Workforce_tooltip { get; private set; }
        public EntityReference<DepositEntity> Deposit { get; private set; }
        public EntityReference<FactoryExpansionEntity>[] Expansions { get; private set; }
        public EntityReference<FactoryUpgradeEntity>[] Upgrades { get; private set; }
        public BonusEntity[] Bonuses { get; private set; }
        public EntityReference<PlantationEntity>[] Plantations { get; private set; }
        public EntityReference<BridgeEntity>[] Bridges { get; private set; }
        public EntityReference<RoadEntity>[] Roads { get; private set; }
        public EntityReference<EntityWithCost> Build_next { get; private set; }
        public string Resource { get; private set; }
        public int Road_range { get; private set; }
        public int Max_walkers { get; private set; }
        public bool Can_build_on_land { get; private set; }
        public bool Can_build_on_water { get; private set; }
        public Color Map_color_icon_back { get; private set; }
        public Color Map_color_icon_trim { get; private set; }
        public SpriteSingle[] Map_icons { get; private set; }

        public FactoryEntity() : base()
        {
        }
        /// <summary>
        /// This constructor allows both land and water, but Load overwrites both flags from the
        /// definition, where water defaults to false.
        /// </summary>
        public FactoryEntity(int width, int height) : base(width, height)
        {
            Can_build_on_land = true;
            Can_build_on_water = true;
        }

        public override void Load(DefValueArray definition, Data data)
        {
            base.Load(definition, data);
            // Negative radii are clamped to 0.
            Chunk_radius = definition.GetFloat("chunk_radius", 0);
            if (Chunk_radius < 0)
                Chunk_radius = 0;
            Chunk_block_radius = definition.GetFloat("chunk_block_radius", 0);
            if (Chunk_block_radius < 0)
                Chunk_block_radius = 0;
            Animation = SpriteEntity.Get(definition.GetChild("Animation"), data, SpriteLayer.Entity, SpriteLayer.Shape);
            Speed = definition.GetFloat("speed", 1);
            Rest_speed = definition.GetFloat("rest_speed", 1);
            Income = definition.GetInt("income", 0);
            // Stored as hundredths, so 0.25 in the definition becomes 25. The cast truncates, so
            // 0.255 also becomes 25.
            Attractiveness = (int)(definition.GetFloat("attractiveness", 0) * 100.0f);
            Power_production = DefValueUtility.GetPower(definition, "power_production", 0);
            Power_consumption = DefValueUtility.GetPower(definition, "power_consumption", 0);
            Power_priority = definition.GetInt("power_priority", 0);
            Input = FactoryGoodsEntity.GetFactoryArray(definition.GetChild("Input"));
            Output = FactoryGoodsEntity.GetFactoryArray(definition.GetChild("Output"));
            Workforce = PeopleContainerEntity.GetArray(definition.GetChild("Workforce"));
            // The tooltip speed defaults to the real speed. The tooltip arrays are built with the
            // real Input, Output and Workforce passed as the second argument.
            Speed_tooltip = definition.GetFloat("speed_tooltip", Speed);
            Input_tooltip = FactoryGoodsEntity.GetFactoryArray(definition.GetChild("InputTooltip"), Input);
            Output_tooltip = FactoryGoodsEntity.GetFactoryArray(definition.GetChild("OutputTooltip"), Output);
            Workforce_tooltip = PeopleContainerEntity.GetArray(definition.GetChild("WorkforceTooltip"), Workforce);
            // Kept as a name until OnLoadEnd; the same holds for every EntityReference read below.
            Deposit = new EntityReference<DepositEntity>(definition.GetString("deposit", null));
            Expansions = EntityReference<FactoryExpansionEntity>.GetReferenceArray(definition.GetChild("Expansions"), 0);
            Upgrades = EntityReference<FactoryUpgradeEntity>.GetReferenceArray(definition.GetChild("Upgrades"), 0);
            Bonuses = BonusEntity.GetArray(definition.GetChild("Bonuses"));
            Plantations = EntityReference<PlantationEntity>.GetReferenceArray(definition.GetChild("Plantations"), 0);
            Bridges = EntityReference<BridgeEntity>.GetReferenceArray(definition.GetChild("Bridges"), 0);
            Roads = EntityReference<RoadEntity>.GetReferenceArray(definition.GetChild("Roads"), 0);
            Build_next = new EntityReference<EntityWithCost>(definition.GetString("build_next", null));
            // Trimmed only when present; a missing resource stays null.
            Resource = definition.GetString("resource", null)?.Trim();
            Min_build_height = definition.GetFloat("min_build_height", -1);
            Max_build_height = definition.GetFloat("max_build_height", 1);
            // For example, min_fertility 0.5 gives 127, since 0.5 times 255 is 127.5 and the cast
            // truncates. If the minimum ends above the maximum, it is lowered to match.
            Min_fertility = GetFertility(definition.GetFloat("min_fertility", 0));
            Max_fertility = GetFertility(definition.GetFloat("max_fertility", 1));
            if (Min_fertility > Max_fertility)
                Min_fertility = Max_fertility;
            Road_range = definition.GetInt("road_range", 0);
            Max_walkers = definition.GetInt("max_walkers", 0);
            Can_build_on_land = definition.GetBool("can_build_on_land", true);
            Can_build_on_water = definition.GetBool("can_build_on_water", false);
            Map_color_icon_back = DefValueUtility.GetColor(definition, "map_color_icon_back",Color.White);
            Map_color_icon_trim = DefValueUtility.GetColor(definition, "map_color_icon_trim",Color.White);
            map_icons_goods = EntityReference<GoodsEntity>.GetReferenceArray(definition.GetChild("MapIcons"), 0);
        }
        public override void OnLoadEnd(Data data)
        {
            base.OnLoadEnd(data);
            // Each Get throws when a named goods entry is missing, so a bad MapIcons name stops
            // loading here.
            Map_icons = new SpriteSingle[map_icons_goods.Length];
            for (int i = 0; i < map_icons_goods.Length; i++)
            {
                map_icons_goods[i].Get(data);
                Map_icons[i] = map_icons_goods[i].Entity.Icon;
            }
            // Goods, workforce and tooltip entries each resolve their own references.
            for (int i = 0; i < Input.Length; i++)
                Input[i].OnLoadEnd(data);
            for (int i = 0; i < Output.Length; i++)
                Output[i].OnLoadEnd(data);
            for (int i = 0; i < Workforce.Length; i++)
                Workforce[i].OnLoadEnd(data);
            for (int i = 0; i < Input_tooltip.Length; i++)
                Input_tooltip[i].OnLoadEnd(data);
            for (int i = 0; i < Output_tooltip.Length; i++)
                Output_tooltip[i].OnLoadEnd(data);
            for (int i = 0; i < Workforce_tooltip.Length; i++)
                Workforce_tooltip[i].OnLoadEnd(data);
            // The deposit's Factories list is locked so that other loads adding to the same list
            // at the same time cannot interleave with this one.
            Deposit.Get(data);
            if (Deposit.Entity != null)
                lock (Deposit.Entity.Factories)
                    Deposit.Entity.Factories.Add(this);
            for (int i = 0; i < Expansions.Length; i++)
                Expansions[i].Get(data);
            for (int i = 0; i < Upgrades.Length; i++)
                Upgrades[i].Get(data);
            if (Bonuses != null)
                for (int i = 0; i < Bonuses.Length; i++)
                    Bonuses[i].OnLoadEnd(data);
            for (int i = 0; i < Plantations.Length; i++)
                Plantations[i].Get(data);
            for (int i = 0; i < Bridges.Length; i++)
                Bridges[i].Get(data);
            for (int i = 0; i < Roads.Length; i++)
                Roads[i].Get(data);
            // This must come after the Expansions, Plantations, Bridges and Roads resolution
            // above, since Valid compares against their resolved entities. A build_next that is
            // unresolved, or not among them, is replaced by an empty reference whose Entity is
            // null.
            Build_next.Get(data);
            if (Build_next.Entity == null || !Valid(Build_next.Entity))
                Build_next = new EntityReference<EntityWithCost>("");
            if (Animation != null)
            {
                // Animation_loop is copied from the sprite after the sprite computes its loop, and
                // CheckIntegrity later tests this value.
                Animation.GetAnimationLoop();
                Animation_loop = Animation.Animation_loop;
            }
                
        }
        /// <summary>
        /// True when the entity is one of this factory's resolved expansions, plantations, bridges
        /// or roads, compared by reference.
        /// </summary>
        public bool Valid(EntityWithIcon entity)
        {
            return Valid(entity, Expansions) || Valid(entity, Plantations) || Valid(entity, Bridges) || Valid(entity, Roads);
        }
        public static bool Valid<T>(EntityWithIcon entity, EntityReference<T>[] list) where T : EntityWithIcon
        {
            for (int i = 0; i < list.Length; i++)
                if (list[i].Entity == entity)
                    return true;
            return false;
        }
        /// <summary>
        /// Returns the build coins plus the coins of every expansion and plantation whose world
        /// threshold entry is unlocked. For example, a base of 100, an unlocked 50 expansion and a
        /// locked 30 plantation give 150. The lists must already be resolved, since Entity is read
        /// directly.
        /// </summary>
        public int GetExpansionCoinsCost()
        {
            int coins_cost = Build_coins_cost;
            //Check Expansions
            for (int i = 0; i < Expansions.Length; i++)
                if (Main.World.threshold.Factory_expansions[Expansions[i].Entity.Threshold_id].Unlocked)
                    coins_cost += Expansions[i].Entity.Build_coins_cost;
            //Check Plantations
            for (int i = 0; i < Plantations.Length; i++)
                if (Main.World.threshold.Plantations[Plantations[i].Entity.Threshold_id].Unlocked)
                    coins_cost += Plantations[i].Entity.Build_coins_cost;
            return coins_cost;
        }
        /// <summary>
        /// Free only while none of this kind has been built, and only when first_is_free is set.
        /// </summary>
        public override bool IsFree()
        {
            return First_is_free && Main.World.threshold.Factories[Threshold_id].Built == 0;
        }
        /// <summary>
        /// Removal is free only when exactly one is built, the mirror of IsFree.
        /// </summary>
        public override bool IsFreeRemove()
        {
            return First_is_free && Main.World.threshold.Factories[Threshold_id].Built == 1;
        }
        /// <summary>
        /// Clamps to 0..1 and scales to 0..255 with truncation: 1 gives 255, 0.5 gives 127, and
        /// anything negative gives 0.
        /// </summary>
        public static byte GetFertility(float value)
        {
            if (value > 1)
                return 255;
            if (value < 0)
                return 0;
            return (byte)(value * 255);
        }
        /// <summary>
        /// Needs OnLoadEnd first, since Map_icons and Animation_loop are set there. A deposit must
        /// have the same width and length as the factory, and at least one map icon is required.
        /// The loop must stay within 255 seconds and be a whole multiple of the sprite loop, and
        /// both speeds must be positive.
        /// </summary>
        public override void CheckIntegrity()
        {
            if (Deposit.Entity != null)
            {
                DepositEntity deposit = Deposit.Entity;
                if (deposit.Width != Width || deposit.Length != Length)
                    throw new LoadingException(this, "Deposit size does not match.");
            }
            if (Map_icons.Length == 0)
                throw new LoadingException(this, "Factory needs to have map icons.");
            if (Animation_loop > 255)
                throw new LoadingException(this, "Animation loop should not reach 255 seconds.");
            if (Animation != null && Animation_loop % Animation.Animation_loop != 0)
                throw new LoadingException(this, "Animation should match between sprites.");
            if (Speed <= 0)
                throw new LoadingException(this, "Factory speed must be > 0.");
            if (Rest_speed <= 0)
                throw new LoadingException(this, "Factory rest speed must be > 0.");
        }
    }
}
