/*
 * Checks each row of a mapping config against the parameters now available for the source and for
 * the three destination slots. Each slot is reported as unset, still present or gone. Validate
 * calls ValidateSlot once for each of a row's four slots and adds one result per row in row order,
 * so result i describes config.Rows[i].
 */
using System.Collections.Generic;

namespace ConduitRouteIQ.Core.ParamTransfer
{
    /// <summary>
    /// Empty means the slot holds null or a None identity, Ok means it was found among the
    /// available parameters, and Missing means it is set but not found.
    /// </summary>
    public enum SlotStatus { Empty, Ok, Missing }

    public sealed class SlotValidation
    {
        public SlotStatus Status { get; private set; }
        /// <summary>
        /// This is the matching entry from the available list, not the stored identity, so it
        /// carries the current name, storage type and read-only flag.
        /// </summary>
        public ParamIdentity Live { get; private set; }

        public SlotValidation(SlotStatus status, ParamIdentity live)
        {
            Status = status;
            Live = live;
        }

        public static SlotValidation Empty()
        {
            return new SlotValidation(SlotStatus.Empty, null);
        }

        public static SlotValidation Ok(ParamIdentity live)
        {
            return new SlotValidation(SlotStatus.Ok, live);
        }

        public static SlotValidation Missing()
        {
            return new SlotValidation(SlotStatus.Missing, null);
        }
    }

    // Row validation
    public sealed class RowValidation
    {
        public SlotValidation Source { get; set; }
        public SlotValidation DestConduit { get; set; }
        public SlotValidation DestFitting { get; set; }
        public SlotValidation DestRun { get; set; }

        /// <summary>
        /// Only a Missing status counts; Empty slots and null slot results do not.
        /// </summary>
        public bool HasMissing
        {
            get
            {
                return (Source != null && Source.Status == SlotStatus.Missing)
                    || (DestConduit != null && DestConduit.Status == SlotStatus.Missing)
                    || (DestFitting != null && DestFitting.Status == SlotStatus.Missing)
                    || (DestRun != null && DestRun.Status == SlotStatus.Missing);
            }
        }
    }

    public static class MappingValidator
    {
        public static List<RowValidation> Validate(
            ParamMappingConfig config,
            IList<ParamIdentity> sourceAvailable,
            IList<ParamIdentity> conduitAvailable,
            IList<ParamIdentity> fittingAvailable,
            IList<ParamIdentity> runAvailable)
        {
            var results = new List<RowValidation>();
            // A null config or null row list gives an empty result rather than an exception.
            if (config == null || config.Rows == null) return results;

            foreach (ParamMappingRow row in config.Rows)
            {
                if (row == null)
                {
                    // A null row still gets a placeholder so that indexes stay aligned with
                    // config.Rows; all its slots are null, so HasMissing is false.
                    results.Add(new RowValidation());
                    continue;
                }

                SlotValidation src = ValidateSlot(row.Source, sourceAvailable);
                SlotValidation conduit = ValidateSlot(row.DestConduit, conduitAvailable);
                SlotValidation fitting = ValidateSlot(row.DestFitting, fittingAvailable);
                SlotValidation run = ValidateSlot(row.DestRun, runAvailable);

                results.Add(new RowValidation
                {
                    Source = src,
                    DestConduit = conduit,
                    DestFitting = fitting,
                    DestRun = run
                });
            }

            return results;
        }

        public static SlotValidation ValidateSlot(ParamIdentity slot, IList<ParamIdentity> available)
        {
            if (slot == null || slot.IsNone)
                return SlotValidation.Empty();

            // A null list leaves every set slot Missing.
            if (available != null)
            {
                for (int i = 0; i < available.Count; i++)
                {
                    ParamIdentity cand = available[i];
                    if (cand == null) continue;
                    // Only identity is compared, so a shared parameter with the same GUID is Ok
                    // even if its display name has changed.
                    if (cand.SameParameterAs(slot))
                        return SlotValidation.Ok(cand);
                }
            }

            return SlotValidation.Missing();
        }
    }
}
