/*
 * Turns recorded run data into a template whose coordinates are relative to the first segment's
 * start, and keeps that start as a world anchor. It can also flip a recording end for end. Build
 * copies metadata and adds two local points and one template segment per recorded segment, summing
 * length and counting vertical rises and drops. It then converts fittings, deriving and snapping
 * bend angles where needed. Reverse returns a new recording with segments in opposite order,
 * endpoints and connector ids swapped, and fittings rebuilt between neighbours with angles marked
 * unknown, so passing it to Build recomputes them in the reversed direction.
 */
using System;
using System.Collections.Generic;
using ConduitRouteIQ.Core.ZoneRouting;

namespace ConduitRouteIQ.Core.RunTemplate
{
    /// <summary>
    /// Converts a recorder result (segments + fittings) into a <see cref="ConduitRunTemplate"/>
    /// whose geometry is origin-normalised so point 0 is at (0, 0, 0).
    /// </summary>
    public static class RunTemplateBuilder
    {
        /// <summary>
        /// Build a template from recorded segments.  Does NOT overwrite the input list.
        /// Geometry is translated so that point 0 of the path is at the origin.
        /// Rise / drop counts are vertical runs with rise &gt; 0.00025 ft / drop &gt; 0.00025 ft.
        /// </summary>
        public static ConduitRunTemplate Build(RunRecordingInput input)
        {
            // Metadata is copied field by field; a null ModifiedUtc falls back to CreatedUtc.
            var t = new ConduitRunTemplate
            {
                SchemaVersion = ConduitRunTemplate.CurrentSchemaVersion,
                TemplateId = input.TemplateId,
                Name = input.Name,
                Description = input.Description,
                SourceRevitVersion = input.SourceRevitVersion,
                CreatedUtc = input.CreatedUtc,
                ModifiedUtc = input.ModifiedUtc ?? input.CreatedUtc,
                ConduitTypeName = input.ConduitTypeName,
                DiameterFeet = input.DiameterFeet,
                TradeSizeText = input.TradeSizeText,
                LevelName = input.LevelName,
                LevelElevationFeet = input.LevelElevationFeet,
                ContainsUnsupported = input.ContainsUnsupported,
                HasSourceConfig = input.HasSourceConfig,
                SourceSystemFamily = input.SourceSystemFamily,
                SourceBendFamily = input.SourceBendFamily,
                SourceBendType = input.SourceBendType,
                SourceUnionFamily = input.SourceUnionFamily,
                SourceUnionType = input.SourceUnionType,
            };

            if (input.UnsupportedNotes != null)
                t.UnsupportedNotes.AddRange(input.UnsupportedNotes);

            // With no segments only the metadata above is set: no anchor, path points, segments,
            // totals or end-connector data, and input fittings are ignored.
            if (input.Segments == null || input.Segments.Count == 0)
                return t;

            // Every stored coordinate is relative to this point, and the point itself is kept as
            // the world anchor, so world = local + anchor. Example: first start (10, 5, 3) and a
            // later end (12, 5, 3) give local (2, 0, 0).
            var origin = input.Segments[0].StartWorld;
            t.VerticalFirstSegmentFallback = false;
            t.SourceKind = input.SourceKind;
            t.LinkSource = input.LinkSource;
            t.AnchorWorldX = origin.X;
            t.AnchorWorldY = origin.Y;
            t.AnchorWorldZ = origin.Z;
            t.HasAnchorWorld = true;

            double totalLength = 0.0;
            int risers = 0, droppers = 0;

            for (int i = 0; i < input.Segments.Count; i++)
            {
                var seg = input.Segments[i];
                // Local points subtract the origin; direction and length use world coordinates,
                // which give the same values because a translation changes neither.
                var localStart = seg.StartWorld - origin;
                var localEnd = seg.EndWorld - origin;
                var dir = seg.EndWorld - seg.StartWorld;
                var dirN = dir.Normalized(1e-9);
                double len = seg.StartWorld.DistanceTo(seg.EndWorld);
                totalLength += len;

                // Each segment appends its own start and end, so a shared joint appears twice.
                // Segment i owns points 2i and 2i+1, which is what FromPointIndex and ToPointIndex
                // record; three segments give six points, and segment 1 uses points 2 and 3.
                t.PathPoints.Add(ToPoint(localStart));
                t.PathPoints.Add(ToPoint(localEnd));

                var orientation = VecMath.Classify(dir);
                if (orientation == SegmentOrientation.Vertical)
                {
                    // Only segments classified as vertical count, and the Z change must exceed
                    // PointFeet either way. Example: start Z 10.0 and end Z 12.0 adds a riser,
                    // while a change of 0.0001 ft counts as neither.
                    if (seg.EndWorld.Z > seg.StartWorld.Z + RunTemplateTolerances.PointFeet) risers++;
                    else if (seg.EndWorld.Z < seg.StartWorld.Z - RunTemplateTolerances.PointFeet) droppers++;
                }

                // Per-segment values fall back to the run's: a diameter of zero or less uses
                // input.DiameterFeet, and a null type or level name uses the run's. Elevations are
                // world Z values, not origin-relative ones.
                var ts = new TemplateSegment
                {
                    Index = i,
                    FromPointIndex = i * 2,
                    ToPointIndex = i * 2 + 1,
                    StartX = localStart.X, StartY = localStart.Y, StartZ = localStart.Z,
                    EndX = localEnd.X, EndY = localEnd.Y, EndZ = localEnd.Z,
                    DirX = dirN.X, DirY = dirN.Y, DirZ = dirN.Z,
                    LengthFeet = len,
                    Orientation = orientation,
                    DiameterFeet = seg.DiameterFeet > 0.0 ? seg.DiameterFeet : input.DiameterFeet,
                    ConduitTypeName = seg.ConduitTypeName ?? input.ConduitTypeName,
                    LevelName = seg.LevelName ?? input.LevelName,
                    StartElevationFeet = seg.StartWorld.Z,
                    EndElevationFeet = seg.EndWorld.Z,
                    StartConnectorId = seg.StartConnectorId,
                    EndConnectorId = seg.EndConnectorId,
                    OriginalElementId = seg.ElementId,
                };
                if (seg.Parameters != null)
                    ts.Parameters.AddRange(seg.Parameters);
                t.Segments.Add(ts);

                // An element id of 0 is taken as no element and left out; ids are gathered
                // segments first, then fittings, with no de-duplication.
                if (seg.ElementId != 0L) t.OriginalElementIds.Add(seg.ElementId);
            }

            if (input.Fittings != null)
            {
                foreach (var f in input.Fittings)
                {
                    // A fitting counts as indexed only when both segment indices fall inside the
                    // input list. An unindexed fitting is still stored, but it gets no derived
                    // angle and zero connection points.
                    bool indexed = f.FromSegmentIndex >= 0 && f.FromSegmentIndex < input.Segments.Count &&
                        f.ToSegmentIndex >= 0 && f.ToSegmentIndex < input.Segments.Count;

                    double angle = f.BendAngleDeg;
                    // A negative angle marks an unknown bend, as Reverse produces with -1; it can
                    // only be derived when both segments can be looked up.
                    if (angle < 0 && indexed)
                    {
                        // Derive from segment direction dot product: angle between the two segments.
                        var dirA = input.Segments[f.FromSegmentIndex].EndWorld - input.Segments[f.FromSegmentIndex].StartWorld;
                        var dirB = input.Segments[f.ToSegmentIndex].EndWorld - input.Segments[f.ToSegmentIndex].StartWorld;
                        angle = VecMath.AngleDeg(dirA, dirB);
                    }

                    // Snap near-perfect standard elbows to exact 90.0 degrees.
                    if (angle >= 0.0)
                        angle = RunTemplateTolerances.NormalizeBendToStandard(angle);

                    // Connection points are the from-segment's end and the to-segment's start in
                    // local coordinates, matching FromSegmentEnd = 1 and ToSegmentEnd = 0 below.
                    var connA = indexed
                        ? input.Segments[f.FromSegmentIndex].EndWorld - origin
                        : Vec3.Zero;
                    var connB = indexed
                        ? input.Segments[f.ToSegmentIndex].StartWorld - origin
                        : Vec3.Zero;

                    // SequenceIndex is the count before adding, so fittings number 0, 1, 2 in
                    // input order, and an angle still negative is stored as 0. Example: a derived
                    // 89.95 deg becomes 90.0 because it lies within 0.1 deg of 90, while 89.8 is
                    // stored as is.
                    t.Fittings.Add(new TemplateFitting
                    {
                        SequenceIndex = t.Fittings.Count,
                        Kind = f.Kind,
                        BendAngleDeg = angle < 0.0 ? 0.0 : angle,
                        FromSegmentIndex = f.FromSegmentIndex,
                        ToSegmentIndex = f.ToSegmentIndex,
                        FromSegmentEnd = 1,
                        ToSegmentEnd = 0,
                        ConnAX = connA.X, ConnAY = connA.Y, ConnAZ = connA.Z,
                        ConnBX = connB.X, ConnBY = connB.Y, ConnBZ = connB.Z,
                        FamilyName = f.FamilyName,
                        TypeName = f.TypeName,
                        OriginalElementId = f.ElementId,
                        IsSourceUnion = f.IsSourceUnion,
                    });

                    if (f.ElementId != 0L) t.OriginalElementIds.Add(f.ElementId);
                }
            }

            // Run elevations come from the world Z of the first segment's start and the last
            // segment's end, not from the local path.
            var originalStart = input.Segments[0].StartWorld;
            var originalEnd = input.Segments[input.Segments.Count - 1].EndWorld;
            t.StartElevationFeet = originalStart.Z;
            t.EndElevationFeet = originalEnd.Z;

            // Total length is the sum of segment lengths along the path, not the straight distance
            // between the run ends.
            t.TotalLengthFeet = totalLength;
            t.RiseCount = risers;
            t.DropCount = droppers;

            // End-connector directions; a translation of the frame leaves them unchanged.
            var cstart = input.StartConnectorDirWorld;
            var cend = input.EndConnectorDirWorld;
            t.StartConnectorDirX = cstart.X;
            t.StartConnectorDirY = cstart.Y;
            t.StartConnectorDirZ = cstart.Z;
            t.EndConnectorDirX = cend.X;
            t.EndConnectorDirY = cend.Y;
            t.EndConnectorDirZ = cend.Z;
            t.StartEndKind = input.StartEndKind;
            t.EndEndKind = input.EndEndKind;

            return t;
        }

        /// <summary>
        /// Create a reversed copy of the recording input.  The reversed input may be
        /// passed to <see cref="Build"/> to produce an origin-normalised reversed template.
        /// Segment order is flipped and each segment's Start/End points are swapped.
        /// Fittings are rebuilt between consecutive reversed segments, taking kind,
        /// family, type and element id from the matching source fitting; bend angles
        /// are left for <see cref="Build"/> to re-derive.
        /// </summary>
        public static RunRecordingInput Reverse(RunRecordingInput input)
        {
            if (input == null)
                return null;

            // Null segments count as an empty list, so both loops below are skipped and the result
            // holds only metadata and the swapped end data.
            int count = input.Segments != null ? input.Segments.Count : 0;
            // Metadata is copied as is, including a null ModifiedUtc, which Build later replaces
            // with CreatedUtc. The new object's Segments, Fittings and UnsupportedNotes lists are
            // appended to directly below, so they must already exist after construction.
            var result = new RunRecordingInput
            {
                TemplateId = input.TemplateId,
                Name = input.Name,
                Description = input.Description,
                SourceRevitVersion = input.SourceRevitVersion,
                CreatedUtc = input.CreatedUtc,
                ModifiedUtc = input.ModifiedUtc,
                ConduitTypeName = input.ConduitTypeName,
                DiameterFeet = input.DiameterFeet,
                TradeSizeText = input.TradeSizeText,
                LevelName = input.LevelName,
                LevelElevationFeet = input.LevelElevationFeet,
                ContainsUnsupported = input.ContainsUnsupported,
                SourceKind = input.SourceKind,
                LinkSource = input.LinkSource,
                HasSourceConfig = input.HasSourceConfig,
                SourceSystemFamily = input.SourceSystemFamily,
                SourceBendFamily = input.SourceBendFamily,
                SourceBendType = input.SourceBendType,
                SourceUnionFamily = input.SourceUnionFamily,
                SourceUnionType = input.SourceUnionType,
                // End kinds and directions swap with the run ends.
                StartEndKind = input.EndEndKind,
                EndEndKind = input.StartEndKind,
                StartConnectorDirWorld = input.EndConnectorDirWorld,
                EndConnectorDirWorld = input.StartConnectorDirWorld,
            };

            if (input.UnsupportedNotes != null)
                result.UnsupportedNotes.AddRange(input.UnsupportedNotes);

            // Reverse segments and swap start/end.
            for (int i = count - 1; i >= 0; i--)
            {
                // Walking the source from its last segment puts source segment i at reversed
                // position count - 1 - i. Points and connector ids trade places so every segment
                // points along the new direction.
                var seg = input.Segments[i];
                result.Segments.Add(new RecordedSegmentInput
                {
                    StartWorld = seg.EndWorld,
                    EndWorld = seg.StartWorld,
                    DiameterFeet = seg.DiameterFeet,
                    ConduitTypeName = seg.ConduitTypeName,
                    LevelName = seg.LevelName,
                    ElementId = seg.ElementId,
                    StartConnectorId = seg.EndConnectorId,
                    EndConnectorId = seg.StartConnectorId,
                    Parameters = seg.Parameters,
                });
            }

            // Flip fittings.  Reconstruct neighboring fitting kind from the source.
            // The source fitting between segments (count-2-i) and (count-1-i) becomes
            // the fitting between segments i and (i+1) in the reversed order, but flipped.
            for (int i = 0; i < count - 1; i++)
            {
                // Example with four segments: i = 0 looks up the source fitting between 2 and 3, i
                // = 1 between 1 and 2, and i = 2 between 0 and 1. These are exactly the joints
                // between reversed positions 0-1, 1-2 and 2-3.
                int srcA = count - 2 - i;
                int srcB = count - 1 - i;
                // Exactly count - 1 fittings are produced whatever the source holds. A joint with
                // no source fitting gets a default kind, null names, element id 0 and no union
                // flag. Source fittings that don't join consecutive segments are dropped.
                var srcFit = FindFitting(input.Fittings, srcA, srcB);
                result.Fittings.Add(new RecordedFittingInput
                {
                    FromSegmentIndex = i,
                    ToSegmentIndex = i + 1,
                    BendAngleDeg = -1.0, // re-derived from dot product by Build
                    Kind = srcFit != null ? srcFit.Kind : default(FittingKind),
                    FamilyName = srcFit != null ? srcFit.FamilyName : null,
                    TypeName = srcFit != null ? srcFit.TypeName : null,
                    ElementId = srcFit != null ? srcFit.ElementId : 0L,
                    IsSourceUnion = srcFit != null && srcFit.IsSourceUnion,
                });
            }

            return result;
        }

        /// <summary>
        /// Returns the first fitting in list order that joins segments a and b in either direction,
        /// or null when the list is null or nothing matches; null entries are skipped.
        /// </summary>
        private static RecordedFittingInput FindFitting(List<RecordedFittingInput> fittings, int a, int b)
        {
            if (fittings == null) return null;
            foreach (var f in fittings)
            {
                if (f == null) continue;
                if ((f.FromSegmentIndex == a && f.ToSegmentIndex == b) ||
                    (f.FromSegmentIndex == b && f.ToSegmentIndex == a))
                    return f;
            }
            return null;
        }

        private static TemplatePoint ToPoint(Vec3 v) => new TemplatePoint(v.X, v.Y, v.Z);
    }
}
