/*
 * Builds the route condition named by a type tag, read either as one byte from a save stream or as
 * a definition's "type" integer, which defaults to 0 when absent. The matching condition then
 * reads the rest of its data from the same stream or definition. A tag that matches none of the
 * seven handled types returns null.
 */
using Sweet_Transit.GameData.DefReader;
using STMG.Utility;
using STVisual.DefReader;

namespace Sweet_Transit.World.TrainData {

    public static class TrainRouteHandler {
        /// <summary>
        /// Callers must handle null. For an unknown tag, the stream is left just after the type
        /// byte.
        /// </summary>
        public static ITrainRouteCondition GetCondition(SavingHeader header, ReadingStream stream) {
            RouteConditionTypes type = (RouteConditionTypes)(byte)stream;
            if(type == RouteConditionTypes.Wait) {
                return new WaitCondition(header, stream);
            } else if(type == RouteConditionTypes.Cargo) {
                return new CargoCondition(header, stream);
            } else if(type == RouteConditionTypes.Passengers) {
                return new PassengersCondition(header, stream);
            } else if(type == RouteConditionTypes.Complete) {
                return new CompleteCondition(header, stream);
            } else if(type == RouteConditionTypes.Fuel) {
                return new FuelCondition(header, stream);
            } else if(type == RouteConditionTypes.Rested) {
                return new RestedCondition(header, stream);
            } else if(type == RouteConditionTypes.WaitUntil) {
                return new WaitUntilCondition(header, stream);
            }
            return null;
        }
        /// <summary>
        /// The definition's "type" value is cast directly to RouteConditionTypes, so its integers
        /// must match that enum's values.
        /// </summary>
        public static ITrainRouteCondition GetCondition(DefValueArray definition) {
            RouteConditionTypes type = (RouteConditionTypes)definition.GetInt("type", 0);
            if(type == RouteConditionTypes.Wait) {
                return new WaitCondition(definition);
            } else if(type == RouteConditionTypes.Cargo) {
                return new CargoCondition(definition);
            } else if(type == RouteConditionTypes.Passengers) {
                return new PassengersCondition(definition);
            } else if(type == RouteConditionTypes.Complete) {
                return new CompleteCondition(definition);
            } else if(type == RouteConditionTypes.Fuel) {
                return new FuelCondition(definition);
            } else if(type == RouteConditionTypes.Rested) {
                return new RestedCondition(definition);
            } else if(type == RouteConditionTypes.WaitUntil) {
                return new WaitUntilCondition(definition);
            }
            return null;
        }
    }
}
