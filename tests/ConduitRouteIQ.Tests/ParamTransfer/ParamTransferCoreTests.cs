/*
 * Exercises the parameter-transfer core. It matches a source parameter to conduit, fitting and run
 * candidates by identity, then name, then type compatibility. It saves and reloads the mapping
 * through JSON, validates each slot against the parameters that exist, and resolves two captured
 * values into one value, a conflict or a skip. Ambiguous or missing cases are asserted as reported
 * statuses rather than picked matches.
 */
using System;
using System.Linq;
using ConduitRouteIQ.Core.ParamTransfer;
using Xunit;

namespace ConduitRouteIQ.Tests.ParamTransfer
{
    public class ParamTransferCoreTests
    {
        /// <summary>
        /// A fixed GUID, so source and destination shared parameters can be built with the same
        /// identity.
        /// </summary>
        private static readonly Guid CircuitGuid = new Guid("11111111-2222-3333-4444-555555555555");

        /// <summary>
        /// Shared parameters are identified by GUID, project ones by id.
        /// </summary>
        private static ParamIdentity Shared(string name, Guid guid, MirrorStorageType st = MirrorStorageType.String) =>
            ParamIdentity.ForShared(name, guid, st, false, 0);

        private static ParamIdentity Project(string name, long id, MirrorStorageType st = MirrorStorageType.String) =>
            ParamIdentity.ForProject(name, id, st, false, 0);

        [Fact]
        public void MappedFieldIsMatchedSavedValidatedAndResolvedFromThePopulatedConduit()
        {
            ParamIdentity source = Shared("Circuit Number", CircuitGuid);
            var conduitParams = new[] { Project("Comments", 9), Shared("CKT (shared)", CircuitGuid) };   // same GUID, other name
            var fittingParams = new[] { Project("Circuit Number", 77) };                                  // same name, other identity
            var runParams = new[] { Project("Mark", 5) };

            ParamMappingConfig config = ParamMappingConfig.CreateDefault();
            ParamMappingRow row = config.Rows.Single(r => r.Field == SemanticField.Circuit);
            row.Source = source;
            // The conduit candidate matches on GUID despite its other name. The fitting candidate,
            // with no identity match, matches on the same name. The run list has neither.
            DestMatchResult toConduit = DestinationMatcher.MatchDestination(source, conduitParams);
            DestMatchResult toFitting = DestinationMatcher.MatchDestination(source, fittingParams);
            DestMatchResult toRun = DestinationMatcher.MatchDestination(source, runParams);
            Assert.Same(conduitParams[1], toConduit.Match);
            Assert.Same(fittingParams[0], toFitting.Match);
            Assert.Equal(DestMatchStatus.NoCandidate, toRun.Status);
            row.DestConduit = toConduit.Match;
            row.DestFitting = toFitting.Match;
            config.Enabled = true;

            // A JSON round trip; everything asserted after this reads the reloaded copy.
            ParamMappingConfig saved = ParamMappingConfig.FromJson(config.ToJson());

            Assert.True(saved.Enabled);
            // Only the Circuit row was given a source, so it is the one active row.
            ParamMappingRow active = Assert.Single(saved.ActiveRows());
            Assert.Equal("Circuit", active.Label());
            // The default config holds three rows in this order.
            Assert.Equal(new[] { "Circuit", "From", "To" }, saved.Rows.Select(r => r.Label()));
            // Validate returns one result per row; the one with a set source is the Circuit row.
            RowValidation v = MappingValidator.Validate(saved, new[] { source }, conduitParams, fittingParams, runParams)
                .First(x => x.Source.Status != SlotStatus.Empty);
            // The run slot was never mapped, so it is Empty rather than Missing, and HasMissing
            // stays false.
            Assert.Equal(new[] { SlotStatus.Ok, SlotStatus.Ok, SlotStatus.Ok, SlotStatus.Empty },
                new[] { v.Source.Status, v.DestConduit.Status, v.DestFitting.Status, v.DestRun.Status });
            Assert.False(v.HasMissing);

            // Of the two captured values, the empty one gives way and "A12" is used.
            SourceResolutionResult value = ValueResolver.Resolve(CapturedValue.FromString(""), CapturedValue.FromString("A12"));
            Assert.Equal(SourceResolution.UseValue, value.Kind);
            Assert.Equal("A12", value.Value.String);
        }

        [Fact]
        public void AmbiguousNamesConflictingValuesAndVanishedParametersAreReportedNotGuessed()
        {
            ParamIdentity source = Project("Circuit Number", 1);

            // Two same-named, type-compatible candidates: ambiguous. A same-named integer one is not compatible with a text source.
            Assert.Equal(DestMatchStatus.Ambiguous,
                DestinationMatcher.MatchDestination(source, new[] { Project("Circuit Number", 2), Shared("Circuit Number", CircuitGuid) }).Status);
            ParamIdentity text = Project("Circuit Number", 3);
            // With the integer candidate ruled out by type, one text candidate remains and is
            // matched.
            Assert.Same(text, DestinationMatcher.MatchDestination(source, new[] { Project("Circuit Number", 2, MirrorStorageType.Integer), text }).Match);
            // An integer source can still go to a text or number destination, a number never to an integer one.
            Assert.True(TypeCompatibility.IsCompatible(MirrorStorageType.Integer, MirrorStorageType.String));
            Assert.False(TypeCompatibility.IsCompatible(MirrorStorageType.Double, MirrorStorageType.Integer));

            // Two different texts conflict.
            Assert.Equal(SourceResolution.Conflict, ValueResolver.Resolve(CapturedValue.FromString("A12"), CapturedValue.FromString("A14")).Kind);
            // Integer 3 and double 3 conflict though they are numerically equal.
            Assert.Equal(SourceResolution.Conflict, ValueResolver.Resolve(CapturedValue.FromInteger(3), CapturedValue.FromDouble(3)).Kind);
            // Doubles 1e-12 apart count as the same value.
            Assert.Equal(SourceResolution.UseValue, ValueResolver.Resolve(CapturedValue.FromDouble(2.0), CapturedValue.FromDouble(2.0 + 1e-12)).Kind);
            // A blank and a null string leave nothing to write, so the result is Skip.
            Assert.Equal(SourceResolution.Skip, ValueResolver.Resolve(CapturedValue.Blank(MirrorStorageType.String), CapturedValue.FromString(null)).Kind);

            // The mapped conduit destination was deleted from the project since the mapping was saved.
            ParamMappingConfig config = ParamMappingConfig.CreateDefault();
            config.Rows[0].Source = source;
            // A destination whose GUID appears in no candidate list.
            config.Rows[0].DestConduit = Shared("Gone", Guid.NewGuid());
            // Null fitting and run lists are accepted.
            RowValidation v = MappingValidator.Validate(config, new[] { source }, new[] { Project("Comments", 9) }, null, null)[0];
            // A saved destination absent from the candidates is Missing, unlike an unset slot,
            // which is Empty.
            Assert.Equal(SlotStatus.Missing, v.DestConduit.Status);
            Assert.True(v.HasMissing);
        }
    }
}
