/*
 * Describes one animated worker placement: candidate worker references, a position offset, a
 * direction shift, a sort offset and a random-direction flag. The offset is turned up front into
 * one copy per quarter turn, so drawing code can pick a copy by direction without rotating each
 * frame. OnLoadEnd resolves the worker references.
 */
using Microsoft.Xna.Framework;
using STVisual.DefReader;
using Sweet_Transit.CustomGraphics;
using Sweet_Transit.CustomGraphics.Drawing;
using Sweet_Transit.GameData;
using Sweet_Transit.GameData.DefReader;
using Sweet_Transit.World;
using Sweet_Transit.World.User;

namespace Sweet_Transit.Entity
{
	public class PopAnimation
	{
		public EntityReference<PopWorkerEntity>[] Workers { get; private set; }
		public Vector3[] Offset { get; private set; }
		public int Direction { get; private set; }
		public bool Random_worker_direction { get; private set; }
		public float Sort_offset { get; private set; }

		public PopAnimation(DefValueArray definition)
		{
			Workers = EntityReference<PopWorkerEntity>.GetReferenceArray(definition.GetArray("worker", null));
			Offset = GetOffset(DefValueUtility.GetVector3(definition, "offset", Vector3.Zero));
			Direction = definition.GetInt("direction");
			Random_worker_direction = definition.GetBool("random_worker_direction");
			Sort_offset = definition.GetFloat("sort_offset");
		}

		/// <summary>
		/// Entry k is the offset turned by k times 90 degrees, so Offset[d % 4] matches facing
		/// direction d; for example, direction 6 uses entry 2, the 180-degree copy.
		/// </summary>
		private static Vector3[] GetOffset(Vector3 offset)
		{
			return new Vector3[]
			{
					offset,
					StaticParticleEntity.Rotate(offset, MathHelper.ToRadians(90)),
					StaticParticleEntity.Rotate(offset, MathHelper.ToRadians(180)),
					StaticParticleEntity.Rotate(offset, MathHelper.ToRadians(270))
			};
		}

		public void OnLoadEnd(Data data)
		{
			for(int i = 0; i < Workers.Length; i++)
				Workers[i].Get(data);
		}
	}
}
