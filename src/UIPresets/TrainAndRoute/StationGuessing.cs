/*
 * Adds a station to a train route with an action guessed from the stops already on it. The guess
 * scores earlier stops at this station, or at stations whose attached transfer point has the same
 * type: +2 for a stop that loaded and -2 for any other action. A score of zero or more means Load,
 * and a negative score means Unload. Any action other than Pass gets a CompleteCondition when the
 * tutorial is off or is the advisor tutorial.
 */
using Sweet_Transit.World;
using Sweet_Transit.World.Tutorial;
using Sweet_Transit.World.User;

using Sweet_Transit.World.TrainData;

namespace Sweet_Transit.UIPresets.TrainAndRoute
{
    public static class StationGuessing
    {

        public static void AddSmartRoutePoint(StationUser station, TrainRoute route)
        {

            TrainRouteNode.Action action = GuessNextAction(station, route);

            ITrainRouteCondition condition = null;

            // Pass stops get no condition. In tutorials other than the advisor one, stops are also
            // added without a condition.
            if (action != TrainRouteNode.Action.Pass) { if(!Main.World.Tutorial.Enabled || Main.World.Tutorial is AdvisorTutorialSystem) { condition = new CompleteCondition(); } }

            route.AddRoutePoint(station, condition, action);

        }

        static TrainRouteNode.Action GuessNextAction(StationUser station, TrainRoute route)
        {

            //tutorial
            if (Main.World.Tutorial is BasicsTutorialSystem basics && basics.step == BasicsTutorialSystem.Steps.RouteDestinations)
            {

                // In the route-destination tutorial step, the first stop always loads and every
                // later stop unloads.
                if(route.Count == 0) { return TrainRouteNode.Action.Load; }

                return TrainRouteNode.Action.Unload;

            }

            //empty route
            if(route.Count == 0) { 
                
                // A route that starts at a station attached to a city hall begins with Swap.
                if(station.GetAttached() is CityHallUser) { return TrainRouteNode.Action.Swap; }
                else { return TrainRouteNode.Action.Load; }

            }

            //get weight
            int weight = 0;

            //check end action, has to be before weights
            TrainRouteNode last_node = route[route.Count - 1];

            // A trailing Swap or SwapTravelers is repeated as is. A trailing Load starts the score
            // at -1, which tips a balanced route toward Unload.
            if (last_node.Destination_action == TrainRouteNode.Action.Swap || last_node.Destination_action == TrainRouteNode.Action.SwapTravelers) 
            { 
                
                return last_node.Destination_action; 
            
            }
            else if (last_node.Destination_action == TrainRouteNode.Action.Load) { weight--; }

            //iterate route
            for (int i = route.Count - 1; i >= 0; i--)
            {

                // Worked example for the route [A Unload, B Load] when A is added. The trailing
                // Load gives -1, B adds nothing if its attachment type differs, and A's Unload
                // gives -2. The total of -3 returns Unload.
                TrainRouteNode node = route[i];

                //if node has our station
                if (node.Station == station)
                {

                    //exact station
                    if (node.Destination_action == TrainRouteNode.Action.Load) { weight += 2; }
                    else { weight -= 2; }

                }
                else if (node.Station != null)
                {

                    // Stations are matched by the runtime type of their attached transfer point. A
                    // station with nothing attached never matches.
                    ITransferPoint otherAttatchment = node.Station.GetAttached();
                    ITransferPoint currentAttatchment = station.GetAttached();

                    //if other station has same attachments

                    if (otherAttatchment != null && currentAttatchment != null && otherAttatchment.GetType() == currentAttatchment.GetType())
                    {

                        if (node.Destination_action == TrainRouteNode.Action.Load) { weight += 2; }
                        else { weight -= 2; }

                    }

                }

            }

            //default

            if (weight >= 0) { return TrainRouteNode.Action.Load; }

            // Only reached with a negative score, since a score of exactly 0 returns Load above.
            return TrainRouteNode.Action.Unload;
        }

    }
}
