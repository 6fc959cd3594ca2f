using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Sweet_Transit.CustomGraphics;
using Sweet_Transit.CustomGraphics.Drawing;
using Sweet_Transit.World.Build;
using STMG.Drawing;
using STMG.Utility;
using System;

namespace Sweet_Transit.World.User
{
	/// <summary>
	/// These values are written to save files. Only append new members, and add each matching type
	/// to type_list at the same position.
	/// </summary>
	public enum UserID : byte
	{
		Rails,
		Wagon,
		StationPlatform,
		Structure,
		Station,
		Factory,
		RailSignal,
		TrainDepot,
		Road,
		CityHall,
		CityBuilding,
		Tree,
		Deposit,
		FactoryExpansion,
		Plantation,
		ResidentialBuilding,
		CommercialBuilding,
		ServiceBuilding,
		CityDecoration,
		Mountain,
		RailBridgeRamp,
		RailBridge,
		Warehouse,
		WarehouseExpansion,
		Bridge,
		BridgeRamp,
		Deco,
		CityStorage,
		DistributionCenter,
		TrainSpawner,
		ManMadeDecoration
	}

	public abstract class UserBase
	{
		#region Implement for all world users

		/// <summary>
		/// Draws this user.
		/// </summary>
		/// <param name="camera">The camera to use.</param>
		protected abstract void DoDraw(Camera camera, DrawSpriteCollectionLayers layers);

		/// <summary>
		/// Draws this user at build mode.
		/// </summary>
		/// <param name="camera">The camera to use.</param>
		protected abstract void DoDrawBuildMode(Camera camera, DrawSpriteCollectionLayers layers, BuildID build_id);

		/// <summary>
		/// Draws UI parts of this user.
		/// </summary>
		protected abstract void DoDrawUI(Camera camera, DrawSpriteCollection<VertexPositionColorTexture, DrawTexture> layer);

		/// <summary>
		/// Draws this user to map.
		/// </summary>
		/// <param name="buffer">The color buffer.</param>
		/// <param name="offset">The buffer offset.</param>
		/// <param name="length">The buffer width length.</param>
		/// <param name="tile">The tile to draw from.</param>
		public abstract void DrawMap(Color[] buffer, int offset, int length, TileUser tile);

		/// <summary>
		/// Gets data.
		/// </summary>
		public abstract void GetData(SavingHeader header, SavingStream stream);

		/// <summary>
		/// Sets Data.
		/// </summary>
		public abstract void SetData(SavingHeader header, ReadingStream stream);
		#endregion
		#region Default methods

		/// <summary>
		/// Draws this user.
		/// </summary>
		/// <param name="camera">The camera to use.</param>
		public void Draw(Camera camera, DrawSpriteCollectionLayers layers)
		{
			DoDraw(camera, layers);
		}

		/// <summary>
		/// Draws this user at build mode.
		/// </summary>
		/// <param name="camera">The camera to use.</param>
		public void DrawBuildMode(Camera camera, DrawSpriteCollectionLayers layers, BuildID build_id)
		{
			DoDrawBuildMode(camera, layers, build_id);
		}

		/// <summary>
		/// Draws UI parts of this user.
		/// </summary>
		public void DrawUI(Camera camera, DrawSpriteCollection<VertexPositionColorTexture, DrawTexture> layer)
		{
			DoDrawUI(camera, layer);
		}

		/// <summary>
		/// Draws a plane map of given color.
		/// </summary>
		protected void DrawMapFlat(Color[] buffer, int offset, int length, Color color)
		{
			buffer[offset] = ColorUtility.Blend(color, buffer[offset]);
			buffer[offset + 1] = ColorUtility.Blend(color, buffer[offset + 1]);
			buffer[offset + length] = ColorUtility.Blend(color, buffer[offset + length]);
			buffer[offset + length + 1] = ColorUtility.Blend(color, buffer[offset + length + 1]);
		}

		public static float GetVerticalAngle(Vector3 vector)
		{
			vector.Normalize();
			// Returns the angle in degrees, shifted down by 90.
			return ((float)Math.Atan2(Math.Sqrt(vector.X * vector.X + vector.Z * vector.Z), -vector.Y) * (180f / (float)Math.PI)) % 360f - 90f;
		}

		public static float GetPlaneAngle(Vector3 vector)
		{
			vector.Normalize();
			return ((float)Math.Atan2(vector.X, -vector.Z) * (180f / (float)Math.PI)) % 360f - 90f;
		}
		#endregion
		public static float GetAngle(Vector2 start_point, Vector2 end_point)
		{
			Vector2 difference = start_point - end_point;
			// Returns the angle as a fraction of a full turn. The + 0.5 in degrees rounds to the
			// nearest degree when the fraction is later scaled back up.
			return ((360f - (float)Math.Atan2(difference.X, -difference.Y) * (180f / (float)Math.PI) + 450f) % 360f + 0.5f) / 360f;
		}

		public static float GetAngle(Vector3 start_point, Vector3 end_point)
		{
			// Only X and Z are used; height is ignored.
			return GetAngle(new Vector2(start_point.X, start_point.Z), new Vector2(end_point.X, end_point.Z));
		}
	}

	public static class UserGet
	{
		#region Different Users
		/// <summary>
		/// Gets a user by the type id.
		/// </summary>
		public static UserBase ByID(byte id)
		{
			// Every listed type needs a public parameterless constructor. SetData fills in the
			// fields afterwards.
			return (UserBase)UserType((UserID)id).GetConstructor(new Type[]{ }).Invoke(null);
		}

		public static Type UserType(UserID id)
		{
			return type_list[(int)id];
		}
		#endregion
		#region Type list
		/// <summary>
		/// The index of each type must equal its UserID value.
		/// </summary>
		private static Type[] type_list =
		{
			typeof(RailsUser),
			typeof(WagonUser),
			typeof(StationPlatformUser),
			typeof(StructureUser),
			typeof(StationUser),
			typeof(FactoryUser),
			typeof(RailSignalUser),
			typeof(TrainDepotUser),
			typeof(RoadUser),
			typeof(CityHallUser),
			typeof(CityBuildingUser),
			typeof(TreeUser),
			typeof(DepositUser),
			typeof(FactoryExpansionUser),
			typeof(PlantationUser),
			typeof(ResidentialBuildingUser),
			typeof(CommercialBuildingUser),
			typeof(ServiceBuildingUser),
			typeof(CityDecorationUser),
			typeof(MountainUser),
			typeof(RailBridgeRampUser),
			typeof(RailBridgeUser),
			typeof(WarehouseUser),
			typeof(WarehouseExpansionUser),
			typeof(BridgeUser),
			typeof(BridgeRampUser),
			typeof(DecoUser),
			typeof(CityStorageUser),
			typeof(DistributionCenterUser),
			typeof(TrainSpawnerUser),
			typeof(ManMadeDecorUser),
		};
		#endregion
	}
}
