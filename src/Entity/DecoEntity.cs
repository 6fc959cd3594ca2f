/*
 * Describes a placeable decoration. Load reads its background and top sprites, a ground patch,
 * leaf and map colours, day and night ambience sounds and a collision circle from its definition.
 * The class serves as its own IDecoEntity, exposing itself and the same collision circle, and
 * AddUser puts a DecoUser built from the build settings onto a tile. Building and removing it are
 * never free of cost.
 */
using STVisual.DefReader;
using Microsoft.Xna.Framework;
using DefReader = Sweet_Transit.GameData.DefReader;

namespace Sweet_Transit.Entity;

public class DecoEntity : EntityWithCost, IDecoEntity, Entity.Collision.ICollisionCheck
{
    public CustomGraphics.SpriteEntity Sprite { get; private set; }
    public CustomGraphics.SpriteEntity Sprite_top { get; private set; }
    public CustomGraphics.DynamicSprite Ground_patch { get; private set; }
    public Color[] Leaf_colors { get; private set; }
    public Color Map_color { get; private set; }

    public EntityReference<AmbienceSoundEntity> Ambience_day { get; private set; }
    public EntityReference<AmbienceSoundEntity> Ambience_night { get; private set; }

    public Entity.Collision.CollisionCircle collision;

    public Entity.Collision.ICollision Collision
    {
        get { return collision; }
    }

    EntityWithCost IDecoEntity.Entity { get { return this; } }
    Entity.Collision.CollisionCircle IDecoEntity.Collision { get { return collision; } }

    /// <summary>
    /// Default constructor
    /// </summary>
    public DecoEntity() { }

    /// <summary>
    /// For prepare variable
    /// </summary>
    public DecoEntity(bool dummy)
    {
        // Only the dummy variant gets a collision circle and a dummy name; DecoEntity(false)
        // leaves every field at its default, so collision stays null. PrepareADummy's base version
        // in EntityBase blanks the name, which makes Dummy report true.
        if (!dummy)
        {
            return;
        }

        collision = new Entity.Collision.CollisionCircle(0);
        PrepareADummy();
    }

    /// <summary>
    /// Load the entity
    /// </summary>
    /// <param name="definition">Definition file of the entity</param>
    /// <param name="data">Game data</param>
    public override void Load(DefValueArray definition, GameData.Data data)
    {
        base.Load(definition, data);
        
        // Ground_patch is assigned inside a delegate handed to ThreadWorker.Tasks rather than
        // inline, and that delegate captures definition and data for later use.
        Threading.ThreadWorker.Tasks.Add(() =>
        {
            Ground_patch = CustomGraphics.DynamicSprite.Get(CustomGraphics.SpriteLayer.Background, definition.GetChild("GroundPatch"), data);
        }, true);
        Sprite = CustomGraphics.SpriteEntity.Get(definition.GetChild("Graphics"), data, CustomGraphics.SpriteLayer.Background, CustomGraphics.SpriteLayer.ShapeBackground);
        Sprite_top = CustomGraphics.SpriteEntity.Get(definition.GetChild("GraphicsTop"), data, CustomGraphics.SpriteLayer.Entity, CustomGraphics.SpriteLayer.Shape);

        Leaf_colors = DefReader.DefValueUtility.GetColorArray(definition, "leaf_colors", new Color[] { Color.White });
        Map_color = DefReader.DefValueUtility.GetColor(definition, "map_color", Color.White);

        Ambience_day = new EntityReference<AmbienceSoundEntity>(definition.GetString("ambience_day"));
        Ambience_night = new EntityReference<AmbienceSoundEntity>(definition.GetString("ambience_night"));

        // The collision circle is read from the decoration's own definition block, not from a
        // child block.
        collision = new Entity.Collision.CollisionCircle(definition);
    }

    /// <summary>
    /// Called after all entities are loaded.
    /// </summary>
    /// <param name="data">Game data</param>
    public override void OnLoadEnd(GameData.Data data)
    {
        base.OnLoadEnd(data);

        Ambience_day.Get(data);
        Ambience_night.Get(data);
    }

    /// <summary>
    /// Is the entity free of construction cost?
    /// </summary>
    /// <returns>True/False</returns>
    public override bool IsFree()
    {
        return false;
    }

    /// <summary>
    /// Is the removal of the entity free of construction cost?
    /// </summary>
    /// <returns>True/False</returns>
    public override bool IsFreeRemove()
    {
        return false;
    }

    /// <summary>
    /// Attaches a new DecoUser, built from the tile and the chosen build settings, to the given
    /// tile.
    /// </summary>
    public void AddUser(World.User.TileUser tile, World.Build.BuildItemSettings settings)
    {
        tile.AddUser(new World.User.DecoUser(tile, settings));
    }
}
