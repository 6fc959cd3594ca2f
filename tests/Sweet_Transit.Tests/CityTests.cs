/*
 * Tests in the shared "Game" collection that a village hall, its dirt road and its laborer houses
 * grow as the world advances. Each test makes a new world from seed 1234, builds the hall and road
 * with BuildVillage on free land, then places houses with BuildHouse, passing the hall as their
 * owner. After 60 * 30 = 1800 advanced steps, houses beside the road fill up, a house off the road
 * keeps its count, and eight houses push the hall past the market's unlock.
 */
using Microsoft.Xna.Framework;
using Sweet_Transit.World;
using Sweet_Transit.World.User;
using Xunit;

namespace Sweet_Transit.Tests {
    [Collection("Game")]
    public class CityTests {
        // A village hall with a road along its south side; houses are built for the hall as its
        // build menu does.
        //   .CC.......
        //   .CC.......
        //   .########.
        static CityHallUser BuildVillage(Vector3 at) {
            WorldDriver.Build(Main.data.CityHalls["village_hall"], 0, at + new Vector3(2, 0, 2));
            // The cast reads back what now stands on the tile, so a refused build fails here
            // rather than later.
            var hall = (CityHallUser)WorldChunkHandler.GetUser(at + new Vector3(2, 0, 2)).objects.Locked;
            // Eight road tiles run from x + 1 to x + 8 on row z + 3, the row the houses must
            // border.
            WorldDriver.Build(Main.data.Roads["dirt_road"], hall, 0, TrainLine.Line(at + new Vector3(1, 0, 3), 8, Vector3.UnitX));
            return hall;
        }

        static ResidentialBuildingUser BuildHouse(CityHallUser hall, Vector3 at) {
            WorldDriver.Build(Main.data.ResidentialBuildings["laborer_residential"], hall, 0, at);
            return (ResidentialBuildingUser)WorldChunkHandler.GetUser(at).objects.Locked;
        }

        [Fact]
        public void Houses_on_the_road_of_a_village_fill_up_and_the_city_grows() {
            WorldDriver.NewWorld(1234, 4);
            Vector3 at = WorldDriver.FindLand(10, 8);
            CityHallUser hall = BuildVillage(at);
            // Both houses sit on row z + 4, directly beside the road row.
            var houses = new[] { BuildHouse(hall, at + new Vector3(5, 0, 4)), BuildHouse(hall, at + new Vector3(6, 0, 4)) };
            int start = hall.inhabitants.Count;
            Assert.True(start > 0, "new houses bring their first inhabitants");
            Assert.All(houses, house => Assert.True(house.Inhabitants < house.Max_inhabitants));

            WorldDriver.Advance(60 * 30);
            Assert.All(houses, house => Assert.Equal(house.Max_inhabitants, house.Inhabitants));
            Assert.True(hall.inhabitants.Count > start, $"{start} -> {hall.inhabitants.Count}");
        }

        [Fact]
        public void A_house_without_a_road_to_its_hall_does_not_grow() {
            WorldDriver.NewWorld(1234, 4);
            Vector3 at = WorldDriver.FindLand(10, 8);
            CityHallUser hall = BuildVillage(at);
            // Row z + 6 is two rows from the road on z + 3, so this house borders no road.
            ResidentialBuildingUser house = BuildHouse(hall, at + new Vector3(6, 0, 6));
            int start = house.Inhabitants;

            WorldDriver.Advance(60 * 30);
            Assert.False(house.Connects);
            Assert.Equal(start, house.Inhabitants);
        }

        // The village threshold unlocks the market at 50 laborers; it can then be built there.
        [Fact]
        public void The_market_unlocks_once_the_village_has_grown_to_its_threshold() {
            WorldDriver.NewWorld(1234, 4);
            Vector3 at = WorldDriver.FindLand(10, 8);
            CityHallUser hall = BuildVillage(at);
            // Eight houses line the whole road from x + 1 to x + 8.
            for(int x = 1; x <= 8; x++)
                BuildHouse(hall, at + new Vector3(x, 0, 4));
            Assert.False(hall.Threshold.GetUnlock("market").Unlocked);

            WorldDriver.Advance(60 * 30);
            Assert.True(hall.inhabitants.Count >= 50, $"{hall.inhabitants.Count} inhabitants");
            Assert.True(hall.Threshold.GetUnlock("market").Unlocked);
            // The hall's build list offers a city item only when the world has it unlocked too
            // (BuildListUI.GetCity), and a new world's start list holds the market.
            Assert.True(Main.World.threshold.Service_buildings[Main.data.ServiceBuildings["market"].Threshold_id].Unlocked);
        }
    }
}
