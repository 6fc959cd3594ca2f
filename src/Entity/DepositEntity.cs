using STVisual.DefReader;
using DefReader = Sweet_Transit.GameData.DefReader;

namespace Sweet_Transit.Entity;

/// <summary>
/// A resource deposit shown on the map with icons taken from goods, with factories collected per
/// deposit.
/// </summary>
public class DepositEntity : StructureEntity
{
    public float Count_per_chunk { get; private set; }
    public Microsoft.Xna.Framework.Color Map_color_icon_back { get; private set; }
    public Microsoft.Xna.Framework.Color Map_color_icon_trim { get; private set; }
    public CustomGraphics.SpriteSingle[] Map_icons { get; private set; }

    public STVisual.Utility.GrowArray<FactoryEntity> Factories { get; private set; }

    EntityReference<GoodsEntity>[] map_icons_goods;

    /// <summary>
    /// Default constructor
    /// </summary>
    public DepositEntity() { }

    /// <summary>
    /// For prepare variable
    /// </summary>
    public DepositEntity(int width, int height) : base(width, height) { }

    /// <summary>
    /// Load the entity
    /// </summary>
    /// <param name="definition">Definition file of the entity</param>
    /// <param name="data">Game data</param>
    public override void Load(DefValueArray definition, GameData.Data data)
    {
        base.Load(definition, data);

        Count_per_chunk = definition.GetFloat("count_per_chunk", 1f);
        // Negative counts are clamped to zero so the per-chunk amount cannot go below none.
        if (Count_per_chunk < 0)
        {
            Count_per_chunk = 0;
        }
        Map_color_icon_back = DefReader.DefValueUtility.GetColor(definition, "map_color_icon_back", Microsoft.Xna.Framework.Color.White);
        Map_color_icon_trim = DefReader.DefValueUtility.GetColor(definition, "map_color_icon_trim", Microsoft.Xna.Framework.Color.White);
        map_icons_goods = EntityReference<GoodsEntity>.GetReferenceArray(definition.GetChild("MapIcons"), 0);

        // Starts empty; the deposit is not filled here, so other code must add the factories that
        // use it.
        Factories = new STVisual.Utility.GrowArray<FactoryEntity>(1);
    }

    /// <summary>
    /// Called after all entities are loaded.
    /// </summary>
    /// <param name="data">Game data</param>
    public override void OnLoadEnd(GameData.Data data)
    {
        base.OnLoadEnd(data);

        // Icons can only be taken once the goods entities are resolved, which is why this is done
        // in OnLoadEnd.
        Map_icons = new CustomGraphics.SpriteSingle[map_icons_goods.Length];
        for (int i = 0; i < map_icons_goods.Length; i++)
        {
            map_icons_goods[i].Get(data);
            Map_icons[i] = map_icons_goods[i].Entity.Icon;
        }
    }

    /// <summary>
    /// Called after loading to check if everything is valid
    /// </summary>
    public override void CheckIntegrity()
    {
        base.CheckIntegrity();

        // A deposit with no MapIcons entries fails loading, since it would have nothing to show on
        // the map.
        if (Map_icons.Length == 0)
        {
            throw new GameData.LoadingException(this, "Deposit needs to have map icons.");
        }
    }

    /// <summary>
    /// Is the entity free of construction cost?
    /// </summary>
    /// <returns>True/False</returns>
    public override bool IsFree()
    {
        return First_is_free && Main.World.threshold.Deposits[Threshold_id].Built == 0;
    }

    /// <summary>
    /// Is the removal of the entity free of construction cost?
    /// </summary>
    /// <returns>True/False</returns>
    public override bool IsFreeRemove()
    {
        return First_is_free && Main.World.threshold.Deposits[Threshold_id].Built == 1;
    }
}
