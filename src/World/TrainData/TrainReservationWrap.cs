/*
 * Value-type handle to one TrainReservation, stored as a SignalSegment plus an index into that
 * segment's Reservation collection. Every method forwards to that reservation and passes the
 * segment along where the reservation needs it to update signal lights.
 */
using Microsoft.Xna.Framework;
using Sweet_Transit.World.User;

namespace Sweet_Transit.World.TrainData {

    public struct TrainReservationWrap {
        /// <summary>
        /// A default-constructed wrap has no segment. Only Reserved, Amount and Train check Valid
        /// before they dereference it.
        /// </summary>
        public bool Valid => segment != null;
        public bool Reserved => Valid && Segment.Reservation[reservation_id].Reserved;
        public int Amount => Valid ? Segment.Reservation[reservation_id].Amount : 0;
        public Train Train => Valid ? Segment.Reservation[reservation_id].Train : null;
        public TrainReservation Reservation => Segment.Reservation[reservation_id];
        public SignalSegment Segment => segment;
        public ushort ID => reservation_id;
        /// <summary>
        /// Cycles through SignalSegment.Colors by ID; with 4 colors, ID 5 picks index 1.
        /// </summary>
        public Color Color => SignalSegment.Colors[ID % SignalSegment.Colors.Length];
        private SignalSegment segment;

        private ushort reservation_id;
        public TrainReservationWrap(SignalSegment segment) {
            this.segment = segment;
            reservation_id = 0;
        }
        /// <summary>
        /// Because this is a struct, the call only changes the copy it is made on.
        /// </summary>
        public void SetID(ushort id) {
            reservation_id = id;
        }
        public bool CanReserve(Train train) {
            return Segment.Reservation[reservation_id].CanReserve(train);
        }
        public void PreReserve(Train train) {
            Segment.Reservation[reservation_id].PreReserve(train);
        }
        public void Reserve(Train train) {
            Segment.Reservation[reservation_id].Reserve(train, Segment);
        }
        public void Unreserve(Train train) {
            Segment.Reservation[reservation_id].Unreserve(train, Segment);
        }
        public void ClearPreReserve(Train train) {
            Segment.Reservation[reservation_id].ClearPreReserve(train);
        }
        public void Clear() {
            Segment.Reservation[reservation_id].Clear(Segment);
        }
        public void Clear(Train train) {
            Segment.Reservation[reservation_id].Clear(train, Segment);
        }
        public override string ToString() {
            return Segment.Reservation[reservation_id].ToString();
        }

        /// <summary>
        /// Equality compares only the segment, so two wraps with different IDs on the same segment
        /// are equal.
        /// </summary>
        public static bool operator ==(TrainReservationWrap a, TrainReservationWrap b) {
            return a.segment == b.segment;
        }
        public static bool operator !=(TrainReservationWrap a, TrainReservationWrap b) {
            return a.segment != b.segment;
        }

    }
}
