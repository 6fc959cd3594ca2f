/*
 * Describes a slot that holds people, read from a definition node whose own name names the people
 * entity it holds. The node also gives a capacity and an optional cargo graphics entity. The
 * GetArray overloads build one container per child node. OnLoadEnd resolves the stored name
 * references against the loaded data.
 */
using Microsoft.Xna.Framework;
using STVisual.DefReader;
using STVisual.Utility;
using Sweet_Transit.CustomGraphics;
using Sweet_Transit.CustomGraphics.Drawing;
using Sweet_Transit.GameData;
using Sweet_Transit.World;
using Sweet_Transit.World.User;

namespace Sweet_Transit.Entity
{
	public class PeopleContainerEntity
	{
		public EntityReference<PeopleEntity> People { get; private set; }
		public EntityReference<CargoDrawEntity> Graphics { get; private set; }
		public int Capacity { get; private set; }

		public PeopleContainerEntity(DefValueArray definition)
		{
			// The people reference uses the definition node's name, not a value inside the node.
			People = new EntityReference<PeopleEntity>(definition.Name);
			Capacity = definition.GetInt("capacity");

			string graphics_name = definition.GetString("graphics", null);
			// Without a graphics key, Graphics stays null, which is why OnLoadEnd resolves it with
			// a null-conditional call.
			if(graphics_name != null) Graphics = new EntityReference<CargoDrawEntity>(graphics_name);
		}

		public static PeopleContainerEntity[] GetArray(DefValueArray definition)
		{
			if(definition == null) return new PeopleContainerEntity[0];

			PeopleContainerEntity[] entities = new PeopleContainerEntity[definition.Children.Count];
			for(int i = 0; i < entities.Length; i++)
				entities[i] = new PeopleContainerEntity(definition.Children[i]);

			return entities;
		}

		/// <summary>
		/// Unlike the overload above, a missing definition returns the caller's fallback array
		/// rather than a new empty one.
		/// </summary>
		public static PeopleContainerEntity[] GetArray(DefValueArray definition, PeopleContainerEntity[] fallback)
		{
			if(definition == null) return fallback;

			PeopleContainerEntity[] entities = new PeopleContainerEntity[definition.Children.Count];
			for(int i = 0; i < entities.Length; i++)
				entities[i] = new PeopleContainerEntity(definition.Children[i]);

			return entities;
		}

		public virtual void OnLoadEnd(Data data)
		{
			People.Get(data);
			Graphics?.Get(data);
		}
	}
}
