/*
 * Groups one ProblemsCycle per problem category, such as unconnected users, missing goods,
 * pollution or trains without a path, so each category can be cycled and counted on its own. All
 * sixteen cycles are created in the constructor and their setters are private, so callers can use
 * any of them without a null check and none can be replaced afterwards.
 */
using Sweet_Transit.GameData;
using Sweet_Transit.World.User;

namespace Sweet_Transit.World;

public class ProblemsRegister
{
    public ProblemsCycle Connection { get; private set; }
    public ProblemsCycle Station_connection { get; private set; }
    public ProblemsCycle People { get; private set; }
    public ProblemsCycle No_goods { get; private set; }
    public ProblemsCycle Road { get; private set; }
    public ProblemsCycle No_station { get; private set; }
    public ProblemsCycle Storage { get; private set; }
    public ProblemsCycle Work { get; private set; }
    public ProblemsCycle Happiness { get; private set; }
    public ProblemsCycle Efficiency { get; private set; }
    public ProblemsCycle Pollution { get; private set; }
    public ProblemsCycle Fuel { get; private set; }
    public ProblemsCycle Disabled_trains { get; private set; }
    public ProblemsCycle Trains_no_path { get; private set; }
    public ProblemsCycle Trains_no_route { get; private set; }
    public ProblemsCycle Depot_route_blocked { get; private set; }

    /// <summary>
    /// Every cycle starts empty; parents are added later through Register on the matching cycle.
    /// </summary>
    public ProblemsRegister()
    {
        Connection = new ProblemsCycle();
        Station_connection = new ProblemsCycle();
        People = new ProblemsCycle();
        No_goods = new ProblemsCycle();
        Road = new ProblemsCycle();
        No_station = new ProblemsCycle();
        Storage = new ProblemsCycle();
        Work = new ProblemsCycle();
        Happiness = new ProblemsCycle();
        Efficiency = new ProblemsCycle();
        Pollution = new ProblemsCycle();
        Fuel = new ProblemsCycle();
        Disabled_trains = new ProblemsCycle();
        Trains_no_path = new ProblemsCycle();
        Trains_no_route = new ProblemsCycle();
        Depot_route_blocked = new ProblemsCycle();
    }
}
