/*
 * Stores bend-angle choices for each bend operation and round-trips them through JSON.
 * BendOperationSettings holds a mode index and one value per mode, and resolves the angle through
 * RollingOffsetAngle.TryResolve. BendToolSettings holds one such object for rolling offsets and
 * one for kicks. Both classes reset to defaults before deserializing, because the data-contract
 * serializer does not run constructors. As a result, members missing from the JSON keep their
 * default values instead of reading as zero.
 */
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;

namespace ConduitRouteIQ.Core.RunTemplate
{
    [DataContract]
    public sealed class BendOperationSettings
    {
        public const double DefaultAngleDeg = 30.0;
        public const double DefaultIncrementDeg = 15.0;
        public const double Kick90IncrementDeg = 5.0;

        /// <summary>
        /// Stored as a plain int and mapped through Mode: 1 is Increment, 2 is Specific, and any
        /// other value, including unknown ones read from JSON, falls back to Any.
        /// </summary>
        [DataMember(Order = 0)] public int ModeIndex { get; set; }
        [DataMember(Order = 1)] public double AnyAngleDeg { get; set; }
        [DataMember(Order = 2)] public double IncrementDeg { get; set; }
        [DataMember(Order = 3)] public double MultipleDeg { get; set; }
        [DataMember(Order = 4)] public double SpecificAngleDeg { get; set; }

        public BendOperationSettings()
        {
            SetDefaults();
        }

        /// <summary>
        /// Without this, a JSON object missing an angle member would leave that angle at 0 instead
        /// of 30°.
        /// </summary>
        [OnDeserializing]
        private void OnDeserializing(StreamingContext context)
        {
            SetDefaults();
        }

        private void SetDefaults()
        {
            ModeIndex = 0;
            AnyAngleDeg = DefaultAngleDeg;
            IncrementDeg = DefaultIncrementDeg;
            MultipleDeg = DefaultAngleDeg;
            SpecificAngleDeg = DefaultAngleDeg;
        }

        public AngleMode Mode
        {
            get
            {
                if (ModeIndex == 1) return AngleMode.Increment;
                if (ModeIndex == 2) return AngleMode.Specific;
                return AngleMode.Any;
            }
        }

        public bool HasValidStoredAngle()
        {
            double resolved;
            string error;
            return RollingOffsetAngle.TryResolve(Mode, AnyAngleDeg, IncrementDeg, MultipleDeg,
                SpecificAngleDeg, out resolved, out error);
        }

        /// <summary>
        /// Returns 30° whenever TryResolve rejects the stored values; the error text is discarded,
        /// so this method never reports why.
        /// </summary>
        public double ResolveAngleOrDefault()
        {
            double resolved;
            string error;
            if (RollingOffsetAngle.TryResolve(Mode, AnyAngleDeg, IncrementDeg, MultipleDeg,
                SpecificAngleDeg, out resolved, out error))
                return resolved;
            return DefaultAngleDeg;
        }

        /// <summary>
        /// The initializer runs after the constructor's defaults, so every stored member is
        /// overwritten, and all of them are value types.
        /// </summary>
        public BendOperationSettings Clone()
        {
            return new BendOperationSettings
            {
                ModeIndex = ModeIndex,
                AnyAngleDeg = AnyAngleDeg,
                IncrementDeg = IncrementDeg,
                MultipleDeg = MultipleDeg,
                SpecificAngleDeg = SpecificAngleDeg,
            };
        }

        /// <summary>
        /// Kick90 starts in Increment mode with a 5° step and a 30° multiple; every other operation
        /// keeps the plain constructor defaults.
        /// </summary>
        public static BendOperationSettings DefaultFor(BendOperation op)
        {
            var settings = new BendOperationSettings();
            if (op == BendOperation.Kick90)
            {
                settings.ModeIndex = 1;
                settings.IncrementDeg = Kick90IncrementDeg;
                settings.MultipleDeg = DefaultAngleDeg;
            }
            return settings;
        }
    }

    [DataContract]
    public sealed class BendToolSettings
    {
        [DataMember(Order = 0)] public int SchemaVersion { get; set; }
        [DataMember(Order = 1)] public BendOperationSettings RollingOffset { get; set; }
        [DataMember(Order = 2)] public BendOperationSettings Kick90 { get; set; }

        public BendToolSettings()
        {
            SetDefaults();
        }

        [OnDeserializing]
        private void OnDeserializing(StreamingContext context)
        {
            SetDefaults();
        }

        /// <summary>
        /// Normalize runs after reading because an explicit null in the JSON would overwrite the
        /// defaults set before reading.
        /// </summary>
        [OnDeserialized]
        private void OnDeserialized(StreamingContext context)
        {
            Normalize();
        }

        private void SetDefaults()
        {
            SchemaVersion = 1;
            RollingOffset = BendOperationSettings.DefaultFor(BendOperation.RollingOffset);
            Kick90 = BendOperationSettings.DefaultFor(BendOperation.Kick90);
        }

        private void Normalize()
        {
            if (RollingOffset == null)
                RollingOffset = BendOperationSettings.DefaultFor(BendOperation.RollingOffset);
            if (Kick90 == null)
                Kick90 = BendOperationSettings.DefaultFor(BendOperation.Kick90);
        }

        /// <summary>
        /// Any operation other than Kick90 maps to RollingOffset, both here and in Set.
        /// </summary>
        public BendOperationSettings For(BendOperation op)
        {
            return op == BendOperation.Kick90 ? Kick90 : RollingOffset;
        }

        /// <summary>
        /// A null value is ignored, so Set never puts a null entry in place.
        /// </summary>
        public void Set(BendOperation op, BendOperationSettings value)
        {
            if (value == null)
                return;
            if (op == BendOperation.Kick90)
                Kick90 = value;
            else
                RollingOffset = value;
        }

        public string ToJson()
        {
            var ser = new DataContractJsonSerializer(typeof(BendToolSettings));
            using (var ms = new System.IO.MemoryStream())
            {
                ser.WriteObject(ms, this);
                return Encoding.UTF8.GetString(ms.ToArray());
            }
        }

        /// <summary>
        /// Blank, unreadable or malformed JSON all give fresh defaults instead of an exception, so
        /// a damaged settings text silently resets both operations.
        /// </summary>
        public static BendToolSettings FromJson(string json)
        {
            if (string.IsNullOrWhiteSpace(json))
                return new BendToolSettings();
            try
            {
                var ser = new DataContractJsonSerializer(typeof(BendToolSettings));
                using (var ms = new System.IO.MemoryStream(Encoding.UTF8.GetBytes(json)))
                    return ser.ReadObject(ms) as BendToolSettings ?? new BendToolSettings();
            }
            catch
            {
                return new BendToolSettings();
            }
        }
    }
}
