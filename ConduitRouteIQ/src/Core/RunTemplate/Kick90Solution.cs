using ConduitRouteIQ.Core.ZoneRouting;

namespace ConduitRouteIQ.Core.RunTemplate
{
    public sealed class Kick90Input
    {
        /// <summary>Conduit 1's fixed end (far from the bend).</summary>
        public Vec3 Conduit1Far;
        /// <summary>Conduit 1's free end.</summary>
        public Vec3 Conduit1Free;
        /// <summary>Conduit 2's fixed end (far from the bend).</summary>
        public Vec3 Conduit2Far;
        /// <summary>Conduit 2's free end.</summary>
        public Vec3 Conduit2Free;
        /// <summary>Requested kick angle in degrees.</summary>
        public double KickAngleDeg = 45.0;
        public KickDirection Direction;

        /// <summary>
        /// Leaves the kick angle at 45 degrees and Direction at its default value; the four points
        /// stay at their defaults.
        /// </summary>
        public Kick90Input()
        {
        }

        /// <summary>
        /// Direction defaults to Auto when not given.
        /// </summary>
        public Kick90Input(Vec3 c1Far, Vec3 c1Free, Vec3 c2Far, Vec3 c2Free, double kickAngleDeg, KickDirection direction = KickDirection.Auto)
        {
            Conduit1Far = c1Far;
            Conduit1Free = c1Free;
            Conduit2Far = c2Far;
            Conduit2Free = c2Free;
            KickAngleDeg = kickAngleDeg;
            Direction = direction;
        }
    }

    public sealed class Kick90Solution
    {
        public Kick90Status Status;

        /// <summary>The first end of the connecting conduit.</summary>
        public Vec3 Elbow1;
        /// <summary>The second end of the connecting conduit.</summary>
        public Vec3 Elbow2;
        /// <summary>Length of the connecting conduit, Elbow1 to Elbow2.</summary>
        public double ConnectingLengthFeet;
        /// <summary>Echo of the requested kick angle.</summary>
        public double KickAngleDeg;
        /// <summary>Deflection angle of the kick.</summary>
        public double KickDeflectionDeg;
        /// <summary>Deflection angle at the 90.</summary>
        public double NinetyDeflectionDeg;
        /// <summary>Which direction the kick was built in.</summary>
        public KickDirection ChosenDirection;
        /// <summary>Total movement caused by the kick.</summary>
        public double TotalMovementFeet;
        /// <summary>Resulting length of conduit 1.</summary>
        public double Conduit1NewLengthFeet;
        /// <summary>Resulting length of conduit 2.</summary>
        public double Conduit2NewLengthFeet;
        /// <summary>Change of conduit 1's length (new minus current).</summary>
        public double Conduit1DeltaFeet;
        public double Conduit2DeltaFeet;

        /// <summary>Which conduit carries the kick.</summary>
        public int KickConduit = 1;

        /// <summary>
        /// Any status other than Ok means the geometry fields are not to be used.
        /// </summary>
        public bool Ok
        {
            get { return Status == Kick90Status.Ok; }
        }

        /// <summary>
        /// Only Status and Message are set; every geometry field keeps its default, and KickConduit
        /// stays 1.
        /// </summary>
        internal static Kick90Solution Fail(Kick90Status status, string message)
        {
            return new Kick90Solution { Status = status, Message = message };
        }

        public string Message;
    }
}
