/*
 * Scores how well a parameter name matches each built-in semantic field by splitting the name into
 * lowercase tokens and looking for that field's primary word. A name with a primary token and
 * otherwise only that field's qualifiers or primaries scores Exact. A primary token among other
 * words scores Contains, and no primary token scores None. Classify picks the field one name fits
 * best, SuggestForField picks the best name for one field, and both report ties as ambiguous.
 * ScoreTokens is the shared core, so editing the word lists changes all three entry points.
 */
using System.Collections.Generic;

namespace ConduitRouteIQ.Core.ParamTransfer
{
    public static class ParamSemanticMatcher
    {
        /// <summary>
        /// Primary words must be whole tokens: "CircuitNumber" splits into circuit and number and
        /// matches, while "circuitnumber" stays one token and matches nothing.
        /// </summary>
        private static readonly string[] CircuitPrimary = { "circuit", "ckt" };
        private static readonly string[] FromPrimary = { "from" };
        private static readonly string[] ToPrimary = { "to" };

        /// <summary>
        /// Qualifiers only decide between Exact and Contains; on their own they never produce a
        /// match.
        /// </summary>
        private static readonly HashSet<string> CircuitQualifiers =
            New("number", "num", "no", "nbr", "id");
        private static readonly HashSet<string> FromQualifiers =
            New("panel", "source", "src", "equip", "equipment", "location", "loc", "device");
        private static readonly HashSet<string> ToQualifiers =
            New("equipment", "equip", "panel", "dest", "destination", "device", "location", "loc", "load");

        public static MatchStrength Score(string paramName, SemanticField field)
        {
            if (field == SemanticField.None) return MatchStrength.None;
            return ScoreTokens(ParamTokenizer.Tokenize(paramName), field);
        }

        public static MatchStrength ScoreTokens(List<string> tokens, SemanticField field)
        {
            if (tokens == null || tokens.Count == 0) return MatchStrength.None;

            string[] primary = PrimaryFor(field);
            HashSet<string> qualifiers = QualifiersFor(field);
            // Any field other than the three built-ins gets no primary list and never matches.
            if (primary == null) return MatchStrength.None;

            int found = -1;
            // Only the first primary token is recorded; further primary tokens are accepted below
            // like qualifiers, so "Circuit Ckt" scores Exact.
            for (int i = 0; i < tokens.Count && found < 0; i++)
                if (Contains(primary, tokens[i])) found = i;
            if (found < 0) return MatchStrength.None;

            // Example for From: "From Panel" gives from and panel, which scores Exact; "From Room"
            // scores Contains because room is not a From qualifier; "Panel" alone scores None.
            bool onlyQualifiers = true;
            for (int i = 0; i < tokens.Count; i++)
            {
                if (i == found) continue;
                if (!qualifiers.Contains(tokens[i]) && !Contains(primary, tokens[i]))
                {
                    onlyQualifiers = false;
                    break;
                }
            }

            return onlyQualifiers ? MatchStrength.Exact : MatchStrength.Contains;
        }

        public static SemanticClassification Classify(string paramName)
        {
            List<string> tokens = ParamTokenizer.Tokenize(paramName);
            // Comparisons use MatchStrength's numeric order, so a stronger level must have a
            // larger value.
            MatchStrength best = MatchStrength.None;
            SemanticField bestField = SemanticField.None;
            int bestCount = 0;

            foreach (SemanticField f in SemanticFields.BuiltIn)
            {
                MatchStrength s = ScoreTokens(tokens, f);
                if (s == MatchStrength.None) continue;
                // bestCount counts the fields that share the best strength; a strictly stronger
                // score resets it to one.
                if (s > best) { best = s; bestField = f; bestCount = 1; }
                else if (s == best) { bestCount++; }
            }

            // A tie at the top returns field None but keeps the strength, so IsMatch can be true
            // while Field is None. For example, "From To" scores Contains for both From and To.
            bool ambiguous = bestCount > 1;
            return new SemanticClassification(ambiguous ? SemanticField.None : bestField, best, ambiguous);
        }

        public static FieldSuggestion SuggestForField(SemanticField field, IList<string> candidateNames)
        {
            if (candidateNames == null || candidateNames.Count == 0 || field == SemanticField.None)
                return FieldSuggestion.None();

            int bestIndex = -1;
            MatchStrength bestStrength = MatchStrength.None;
            int ties = 0;

            for (int i = 0; i < candidateNames.Count; i++)
            {
                MatchStrength s = Score(candidateNames[i], field);
                if (s == MatchStrength.None) continue;
                // The first candidate with the best strength wins, and later equal candidates only
                // raise the tie count. For To, ["ToPanel", "Load To"] gives Exact for both names,
                // so this returns index 0 flagged ambiguous.
                if (s > bestStrength) { bestStrength = s; bestIndex = i; ties = 1; }
                else if (s == bestStrength) { ties++; }
            }

            if (bestIndex < 0) return FieldSuggestion.None();
            // Unlike Classify, a tie still names the first best candidate.
            return new FieldSuggestion(bestIndex, candidateNames[bestIndex], bestStrength, ties > 1);
        }

        private static string[] PrimaryFor(SemanticField field)
        {
            switch (field)
            {
                case SemanticField.Circuit: return CircuitPrimary;
                case SemanticField.From: return FromPrimary;
                case SemanticField.To: return ToPrimary;
                default: return null;
            }
        }

        private static HashSet<string> QualifiersFor(SemanticField field)
        {
            switch (field)
            {
                case SemanticField.Circuit: return CircuitQualifiers;
                case SemanticField.From: return FromQualifiers;
                case SemanticField.To: return ToQualifiers;
                // An empty set that is never consulted, because ScoreTokens returns first when the
                // primary list is null.
                default: return new HashSet<string>();
            }
        }

        /// <summary>
        /// A case-sensitive comparison, so ScoreTokens callers must pass lowercase tokens, as
        /// ParamTokenizer produces.
        /// </summary>
        private static bool Contains(string[] set, string token)
        {
            for (int i = 0; i < set.Length; i++)
                if (set[i] == token) return true;
            return false;
        }

        private static HashSet<string> New(params string[] items) { return new HashSet<string>(items); }
    }

    public sealed class SemanticClassification
    {
        public SemanticField Field { get; private set; }
        public MatchStrength Strength { get; private set; }
        public bool Ambiguous { get; private set; }

        public SemanticClassification(SemanticField field, MatchStrength strength, bool ambiguous)
        {
            Field = field; Strength = strength; Ambiguous = ambiguous;
        }

        /// <summary>
        /// When a classification was ambiguous, IsMatch can be true while Field is None.
        /// </summary>
        public bool IsMatch { get { return Strength != MatchStrength.None; } }
    }

    public sealed class FieldSuggestion
    {
        public int Index { get; private set; }
        public string Name { get; private set; }
        public MatchStrength Strength { get; private set; }
        public bool Ambiguous { get; private set; }

        public FieldSuggestion(int index, string name, MatchStrength strength, bool ambiguous)
        {
            Index = index; Name = name; Strength = strength; Ambiguous = ambiguous;
        }

        /// <summary>
        /// None() uses index -1, so it never has a suggestion.
        /// </summary>
        public bool HasSuggestion { get { return Index >= 0 && Strength != MatchStrength.None; } }

        public static FieldSuggestion None() { return new FieldSuggestion(-1, null, MatchStrength.None, false); }
    }
}
