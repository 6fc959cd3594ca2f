/*
 * Path node with total, start and end costs and a comparison against another node.
 */
namespace Sweet_Transit.World.TrainData
{
    public interface INode
    {
        float Total_cost { get; }
        float Start_cost { get; }
        float End_cost { get; }

        bool Compare(INode node);
    }
}
