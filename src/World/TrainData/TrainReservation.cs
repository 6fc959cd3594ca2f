/*
 * Tracks which train holds one reservation slot and how many times it has reserved it; every
 * member locks on the instance. A train may pre-reserve to claim the slot without a count, then
 * Reserve and Unreserve raise and lower the count, and the slot frees itself when the count
 * reaches zero. A slot held by a destroyed train counts as free. The first reservation and every
 * clear tell the given SignalSegment to update its lights.
 */
using Sweet_Transit.World.User;

namespace Sweet_Transit.World.TrainData {

    public class TrainReservation {
        public Train Train {
            get;
            private set;
        }
        public short Amount {
            get;
            private set;
        }
        public bool Reserved {
            get {
                lock(this) {
                    return !(Train == null || Train.destroyed);
                }
            }
        }
        public bool CanReserve(Train train) {
            lock(this) {
                return (Train == null || train == Train || (Train != null && Train.destroyed));
            }
        }
        public void PreReserve(Train train) {
            lock(this) {
                // Switching to a different train resets Amount, so a new owner never inherits the
                // previous train's count.
                if(CanReserve(train)) {
                    if(Train != train) {
                        Amount = 0;
                    }
                    Train = train;
                }
            }
        }
        public void Reserve(Train train, SignalSegment segment) {
            lock(this) {
                if(!CanReserve(train)) {
                    return;
                }
                if(Train != train) {
                    Amount = 0;
                }
                Train = train;
                Amount += 1;
                // Only the step from 0 to 1 updates the lights; further reservations by the same
                // train only add to the count.
                if(Amount == 1) {
                    segment.UpdateSignalLights();
                }
            }
        }
        public void Unreserve(Train train, SignalSegment segment) {
            lock(this) {
                if(Train != train) {
                    return;
                }
                Amount -= 1;
                // The <= 0 test also covers unreserving after only a PreReserve: Amount goes from
                // 0 to -1, and Clear sets it back to 0.
                if(Amount <= 0) {
                    Clear(segment);
                }
            }
        }
        public void ClearPreReserve(Train train) {
            lock(this) {
                // A pre-reservation is dropped only while the train holds no counted reservation.
                if(Train != train || Amount > 0) {
                    return;
                }
                Train = null;
            }
        }
        public void Clear(SignalSegment segment) {
            lock(this) {
                Train = null;
                Amount = 0;
                segment.UpdateSignalLights();
            }
        }
        public void Clear(Train train, SignalSegment segment) {
            lock(this) {
                if(train != Train) {
                    return;
                }
                Clear(segment);
            }
        }
        public override string ToString() {
            if(Reserved) {
                return "Reserved x" + Amount + " by " + Train.name;
            } else {
                return "No reserved";
            }
        }
    }
}
