using Microsoft.Xna.Framework;
using Sweet_Transit.World;
using Sweet_Transit.World.Goods;
using Sweet_Transit.World.User;
using Xunit;

namespace Sweet_Transit.Tests {
    [Collection("Game")]
    public class FactoryTests {
        static FactoryUser BuildFactory(string name) {
            Vector3 at = WorldDriver.FindLand(4, 4) + new Vector3(1, 0, 1);
            WorldDriver.Build(Main.data.Factories[name], 0, at);
            return (FactoryUser)WorldChunkHandler.GetUser(at).objects.Locked;
        }

        // The sawmill needs neither inputs nor workers. Its wood reaching the warehouse by train is
        // checked in TrainTests.
        [Fact]
        public void A_factory_produces_batch_by_batch_into_its_output_until_it_is_full() {
            WorldDriver.NewWorld(1234, 4);
            FactoryUser sawmill = BuildFactory("sawmill");
            Container wood = sawmill.Settings.Output[0];
            int batch = (int)sawmill.Settings.Output.GetRequirement(0);
            Assert.Equal(0, wood.Amount);

            int last = 0;
            for(int frame = 0; frame < 600; frame++) {
                WorldDriver.Advance(1);
                Assert.True(wood.Amount >= last && (wood.Amount - last) % batch == 0, $"frame {frame}: {last} -> {wood.Amount}");
                last = wood.Amount;
            }
            Assert.True(wood.Full, $"{wood.Amount} of {wood.Capacity}");
        }

        [Fact]
        public void A_factory_that_needs_workers_produces_nothing_without_a_city() {
            WorldDriver.NewWorld(1234, 4);
            Assert.Equal(0, Main.World.cities.count);
            FactoryUser farm = BuildFactory("wheat_farm");
            WorldDriver.Advance(600);
            Assert.False(farm.Settings.Workers.Full());
            Assert.Equal(0, farm.Settings.Output[0].Amount);
        }

        // A stock move between collections (as a factory upgrade moves its stock to the new
        // containers) takes the source's lock before the target's, as Container.TransferTo does, so
        // it holds no lock the other needs while it waits: here for the source, held as by a
        // transfer from it under way on another thread.
        [Fact]
        public void A_collection_transfer_waits_for_the_source_without_holding_the_target() {
            var from = new ContainerDynamic();
            var to = new ContainerDynamic();
            Container source = from.AddCapacity(Main.data.Goods["wood"], 10), target = to.AddCapacity(Main.data.Goods["wood"], 10);
            source.Fill(10);
            var mover = new Thread(() => from.TransferTo(to, 10));
            lock(source) {
                mover.Start();
                while((mover.ThreadState & ThreadState.WaitSleepJoin) == 0)
                    Thread.Sleep(10);
                bool target_free = Monitor.TryEnter(target);
                if(target_free)
                    Monitor.Exit(target);
                Assert.True(target_free);
            }
            mover.Join();
            Assert.Equal(10, target.Amount);
        }

        // A polluting building adds its entity's pollution to each of its tiles as a change
        // (StructureUser.MarkLocked); a frame adds the change to the tile once. A world one chunk
        // wide has a pollution grid of 8 by 8, smaller than one 16 by 16 update block.
        [Fact]
        public void A_pollution_source_adds_its_change_once_a_frame_also_on_a_world_one_chunk_wide() {
            WorldDriver.NewWorld(1234, 1);
            TileUser tile = WorldChunkHandler.GetUser(new Vector3(8, 0, 8));
            var at = new Vector2(tile.X, tile.Y);
            Main.World.pollution.AddChange(at, 1f);

            WorldDriver.Advance(1);
            Assert.Equal(1f, Main.World.pollution.GetAmount(at));
        }
    }
}
