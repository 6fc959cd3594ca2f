/*
 * Groups the row of TrainDepotUser tiles that make up one depot, along with its train queue and
 * name. Size, centre and maximum train length come from the first tile's direction and the tile
 * count. Destroy tears down every tile and refunds queued trains, and SetData rebuilds the tile
 * list by finding users at saved positions.
 */
using Microsoft.Xna.Framework;
using STVisual.Utility;
using Sweet_Transit.CustomGraphics;
using Sweet_Transit.World.Build;
using Sweet_Transit.World.User;

namespace Sweet_Transit.World
{
    public class TrainDepot
    {
        public TrainDepotUser Front => users[0];
        public TrainDepotUser End => users[users.Length - 1];

        private TrainDepotUser[] users;
        public GrowArray<TrainData.TrainQueueItem> queue;

        public string name;

        public bool Destroyed => users == null || users[0].destroyed;

        /// <summary>
        /// Width and Length swap with the parity of Front's direction: four tiles facing direction
        /// 0 give Width 4 and Length 3, and an odd direction gives Width 3 and Length 4.
        /// </summary>
        public int Width {
            get {
                if (Front.Direction % 2 != 0)
                    return 3;

                return users.Length;
            }
        }

        public int Length {
            get {
                if (Front.Direction % 2 == 0)
                    return 3;

                return users.Length;
            }
        }

        public int Items => users.Length;

        public TrainDepotUser this[int i] => users[i];

        /// <summary>
        /// Scales with tile count, the entity's length factor and the world limit plus one: 4
        /// tiles, factor 2 and ST_depot 1 give 16.
        /// </summary>
        public float Max_train_length => Items * Front.Entity.Length_factor * (Main.World.Limitations.ST_depot + 1);

        public bool enabled = true;

        public TrainDepot() => name = "";

        public TrainDepot(TrainDepotUser[] users) 
        {
            name = "";
            this.users = users;
            queue = new GrowArray<TrainData.TrainQueueItem>(2);
        }

        public void DrawGhost(Camera camera, CustomGraphics.Drawing.DrawSpriteCollectionLayers layers, Color color) {
            // Starts at index 1, so Front is not drawn here.
            for (int i = 1; i < users.Length; i++)
                users[i].DrawGhost(camera, layers, color);
        }

        public void Destroy() 
        {
            if (users == null)
                return;

            // The depot type's Built counter is shared, so it is changed under a lock on the
            // Train_depots array, matching the increment in SetData.
            lock(Main.World.threshold.Train_depots)
                Main.World.threshold.Train_depots[Front.Entity.Threshold_id].Built--;
            
            TrainDepotUser[] old_users = users;
            // users is cleared before the tiles are destroyed, so Destroyed reports true from here
            // on and a repeated Destroy returns at the null check.
            users = null;

            for (int i = 0; i < old_users.Length; i++)
                old_users[i].Destroy();
            
            for (int i = 0; i < queue.Count; i++)
                queue[i].Refund(-1);
        }

        public Vector3 Center() => (users[users.Length - 1].position - users[0].position) / 2 + users[0].position;

        public void GenerateRemoveParticles() 
        {
            if (users == null)
                return;
            
            for (int i = 0; i < users.Length; i++) 
            {
                BuildStructure.GenerateRemoveParticles(users[i].tile);

                // Particles also cover the two neighbouring tiles across the row, which chooses
                // left/right or top/bottom by direction parity.
                if (users[i].Direction % 2 == 0) 
                {
                    BuildStructure.GenerateRemoveParticles(users[i].tile.ConnectionLeft);
                    BuildStructure.GenerateRemoveParticles(users[i].tile.ConnectionRight);
                }
                else 
                {
                    BuildStructure.GenerateRemoveParticles(users[i].tile.ConnectionTop);
                    BuildStructure.GenerateRemoveParticles(users[i].tile.ConnectionBottom);
                }
            }
        }

        public void GetData(SavingHeader header, STMG.Utility.SavingStream stream) 
        {
            stream += queue.Count;
            
            for (int i = 0; i < queue.Count; i++)
                queue[i].GetData(header, stream);
            
            // Only X and Z are stored per tile; SetData finds users with Y set to 0.
            stream += users.Length;
            
            for (int i = 0; i < users.Length; i++) 
            {
                stream += users[i].position.X;
                stream += users[i].position.Z;
            }

            stream += name;
        }
        public void SetData(SavingHeader header, STMG.Utility.ReadingStream stream)
        {
            int count = (int)stream;

            queue = new GrowArray<TrainData.TrainQueueItem>(count);
            
            for (int i = 0; i < count; i++)
                queue.Add(new(header, stream));

            // Saves before version 0.2.0 hold an extra float here, which is read and discarded.
            if (header.version < new STVisual.Utility.Version(0, 2, 0))
                _ = (float)stream;
            
            users = new TrainDepotUser[(int)stream];
            
            for (int i = 0; i < users.Length; i++) 
            {
                // A user must already exist in the chunk at the saved position; SetDataOnCreate
                // links it back to this depot.
                TrainDepotUser user = (TrainDepotUser)WorldChunkHandler.GetUser(new Vector3((float)stream, 0, (float)stream)).objects.Locked;
                users[i] = user;
                user.SetDataOnCreate(this);
            }

            lock(Main.World.threshold.Train_depots)
                Main.World.threshold.Train_depots[Front.Entity.Threshold_id].Built++;
            
            // Names are stored only from version 0.3.5 on; older saves keep the empty name set by
            // the constructor.
            if (header.version >= new STVisual.Utility.Version(0, 3, 5))
                name = (string)stream;
        }
    }
}
