/*
 * Holds the sprites and water mask for one bridge shape: support, middle, top and visualization,
 * loaded from a shape node and a separate support node. The Get factory gives null instead of an
 * object when the shape node is missing. The owning bridge entity therefore has to expect null for
 * shapes it does not define.
 */
using STVisual.DefReader;
using Sweet_Transit.CustomGraphics;
using Sweet_Transit.GameData;

namespace Sweet_Transit.Entity
{
	public class RailBridgeGraphicsEntity
	{
		public SpriteEntity Support { get; private set; }

		public SpriteEntity Middle { get; private set; }
		public SpriteEntity Top { get; private set; }

		public SpriteEntity Visualization { get; private set; }
		public SpriteDirectional Visualization_map { get; private set; }

		public WaterMaskEntity Water_mask { get; private set; }

		/// <summary>
		/// The support sprite comes from a node passed in beside the shape node; every other part
		/// is a named child of the shape node.
		/// </summary>
		private RailBridgeGraphicsEntity(DefValueArray definition, DefValueArray support, Data data)
		{
			Support = SpriteEntity.Get(support, data, SpriteLayer.Entity, SpriteLayer.Shape);

			Middle = SpriteEntity.Get(definition.GetChild("Middle"), data, SpriteLayer.Entity, SpriteLayer.Shape);
			Top = SpriteEntity.Get(definition.GetChild("Top"), data, SpriteLayer.Entity, SpriteLayer.Shape);

			Visualization = SpriteEntity.Get(definition.GetChild("Visualization"), data, SpriteLayer.Entity, SpriteLayer.Shape);
			Visualization_map = SpriteDirectional.Get(SpriteLayer.Background, definition.GetChild("VisualizationMap"), data);

			Water_mask = WaterMaskEntity.Get(definition.GetChild("WaterMask"), data);
		}

		internal static RailBridgeGraphicsEntity Get(DefValueArray definition, DefValueArray support, Data data)
		{
			// A missing shape node yields null even if a support node exists, so the support
			// sprite alone is never kept.
			if(definition != null) return new RailBridgeGraphicsEntity(definition, support, data);
			return null;
		}
	}
}
