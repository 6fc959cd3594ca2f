using System;
using Sweet_Transit.Helper;
using Sweet_Transit.GameData;

namespace Sweet_Transit.Entity;

public abstract class EntityBase
{
    private string name_override;
    public string name;

    protected SortId sort_id;

    /// <summary>
    /// Name of the entity for players
    /// </summary>
    public string Translated_name { get { return Main.data.Localization.GetEntity(name_override ?? name); } }

    /// <summary>
    /// Helper that sets this entity at the back or at the front in the game.
    /// </summary>
    public SortId Sort_id { get { return sort_id; } }

    /// <summary>
    /// Is the entity a dummy?
    /// </summary>
    public bool Dummy { get { return name == ""; } }

    /// <summary>
    /// Load the entity
    /// </summary>
    /// <param name="definition">Definition file of the entity</param>
    /// <param name="data">Game data</param>
    public virtual void Load(STVisual.DefReader.DefValueArray definition, Data data)
    {
        // An empty name is rejected below, because an empty name is what marks a dummy.
        name = definition.GetString("name", "");
        name_override = definition.GetString("translation", null);
        sort_id = new SortId(definition);

        if (name == "")
        {
            throw new Exception("Entity must have a name");
        }

        STVisual.DefReader.DefValueArray old_names = definition.GetChild("OldNames");
        if (old_names != null)
        {
            for (int i = 0; i < old_names.Children.Count; i++)
            {
                // Entities may load in parallel, so the shared replacement list is locked for each
                // add.
                lock (data.Replacements)
                {
                    data.Replacements.Add(new EntityReplacement(old_names.Children[i].Name.Trim(), this));
                }
            }
        }
    }

    /// <summary>
    /// Called after all entities are loaded.
    /// </summary>
    /// <param name="data">Game data</param>
    public virtual void OnLoadEnd(Data data) { }

    /// <summary>
    /// Called after loading to check if everything is valid
    /// </summary>
    public virtual void CheckIntegrity()
    {
        // Names must have no character above 127.
        if (!IsASCII(name))
        {
            throw new LoadingException(this, "Entity name must be in ASCII format");
        }
    }

    private bool IsASCII(string text)
    {
        for (int i = 0; i < text.Length; i++)
        {
            if (text[i] > 127)
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Give the entity a default name
    /// </summary>
    protected virtual void PrepareADummy()
    {
        name = "";
    }
}
