/*
 * Keeps graphs for the goods of a container collection and records all of them in one call.
 * FindReference links each graph to its container, then creates graphs for containers that have
 * none, and reorders the list by Reference. Save and load write the graph count followed by each
 * graph.
 */
using Sweet_Transit.Entity;
using STMG.Utility;
using STVisual.Utility;

namespace Sweet_Transit.World.Goods {
    public class GoodsGraphCollection {

        private GrowArray<GoodsGraph> graphs;

        public GoodsGraphCollection(int initial_count) {
            graphs = new GrowArray<GoodsGraph>(initial_count);
        }

        public void Record(ContainerCollection collection) {
            for(int i = 0; i < graphs.Count; i++)
                graphs[i].Record(collection);
        }

        public void FindReference(ContainerCollection collection) {
            int count = 0;
            for(int i = 0; i < graphs.Count; i++) {
                graphs[i].FindReference(collection);
                if(graphs[i].Reference != -1)
                    count++;
            }
            // Example: 4 containers with graphs linked to indices 0 and 2 gives count 2, so 2
            // graphs are missing.
            if(count != collection.Containers.Length)
                // associate unconnected goods with the collection
                FillReferences(collection, collection.Containers.Length - count);
        }
        private void FillReferences(ContainerCollection collection, int missing) {
            // fill from last upwards, since it is likely that there are multiple loaded graphs, after goods were added to the game,
            // and is the first method to check after updating the save file.
            for(int i = collection.Containers.Length - 1; i >= 0; i--) {
                // insert becomes true when some graph already points at index i, meaning that
                // container is covered.
                bool insert = false;
                for(int j = 0; j < graphs.Count; j++)
                    if(graphs[j].Reference == i) {
                        insert = true;
                        break;
                    }
                if(!insert) {
                    // this goods has no reference
                    graphs.Add(new GoodsGraph(collection.Containers[i].Goods, i));
                    // Stops once the missing graphs are made; in the example above indices 3 and 1
                    // get new graphs.
                    if(--missing == 0)
                        break;
                }
            }
            graphs.Sort(GraphSort);
        }

        /// <summary>
        /// Returns true only when a has the lower Reference and b is linked to a container.
        /// </summary>
        private bool GraphSort(GoodsGraph a, GoodsGraph b) => a.Reference < b.Reference && b.Reference != -1;

        #region Save & Load

        public void GetData(SavingHeader header, SavingStream stream) {
            stream += graphs.Count;
            for(int i = 0; i < graphs.Count; i++)
                graphs[i].GetData(header, stream);
        }
        public GoodsGraphCollection(SavingHeader header, ReadingStream stream) {
            // Reads the count GetData wrote before the graphs.
            int count = stream;
            graphs = new GrowArray<GoodsGraph>(count);
            for(int i = 0; i < count; i++)
                graphs.Add(new GoodsGraph(header, stream));
        }

        #endregion
    }
}
