/*
 * Reads and locates Revit element parameters by exact name, by built-in id, or by a substring of
 * the name, searching the element's own parameters before those of its resolved ElementType. The
 * lookups share NormalizeNames for trimming and de-duplication, GetStringValue and
 * HasReadableValue to decide what counts as a value, IsWritable for editable matches, and
 * GetElementType for the type fallback. Every candidate is tried on the instance before any is
 * tried on the type, so an instance match on a later name beats a type match on an earlier one. A
 * null element or empty name list gives null rather than an exception.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace ConduitRouteIQ.Utilities
{
    /// <summary>
    /// Shared parameter read path: instance parameters first, then nested <see cref="ElementType"/>
    /// when <see cref="Element.GetTypeId"/> resolves — so type-level authoring (common for wires,
    /// raceway, devices) is not invisible to instance-only lookup.
    /// </summary>
    public static class ParameterReadUtil
    {
        /// <summary>
        /// First non-blank string among <paramref name="names"/>, looking at the instance
        /// then its <see cref="ElementType"/> (if any).
        /// </summary>
        public static string GetStringByNames(Element element, IEnumerable<string> names)
        {
            if (element == null) return null;
            // FindFirstReadableParameter returns only parameters with non-blank text, so the
            // result is trimmed text or null.
            return GetStringValue(FindFirstReadableParameter(element, names));
        }

        /// <summary>Same search order as <see cref="GetStringByNames"/> but returns the winning <see cref="Parameter"/>.</summary>
        public static Parameter FindFirstReadableParameter(Element element, IEnumerable<string> names)
        {
            if (element == null) return null;

            // Example: with names ["Panel", "Panel Name"], an instance with only "Panel Name"
            // filled wins over a type whose "Panel" is filled.
            foreach (string name in NormalizeNames(names))
            {
                Parameter p = element.LookupParameter(name);
                // A present but blank parameter is skipped, and the search moves on to the next
                // name.
                if (HasReadableValue(p)) return p;
            }

            ElementType type = GetElementType(element);
            if (type != null)
            {
                foreach (string name in NormalizeNames(names))
                {
                    Parameter p = type.LookupParameter(name);
                    if (HasReadableValue(p)) return p;
                }
            }

            return null;
        }

        /// <summary>
        /// First non read-only parameter among <paramref name="names"/>, looking at the instance
        /// then its <see cref="ElementType"/> (if any).
        /// </summary>
        public static Parameter FindFirstWritableParameter(Element element, IEnumerable<string> names)
        {
            if (element == null) return null;

            foreach (string name in NormalizeNames(names))
            {
                Parameter p = element.LookupParameter(name);
                // Unlike the readable search, the value is ignored here, so a blank but editable
                // parameter is returned.
                if (IsWritable(p)) return p;
            }

            ElementType type = GetElementType(element);
            if (type != null)
            {
                foreach (string name in NormalizeNames(names))
                {
                    Parameter p = type.LookupParameter(name);
                    if (IsWritable(p)) return p;
                }
            }

            return null;
        }

        /// <summary>
        /// First non-blank string among the built-in parameters, looking at the instance
        /// then its <see cref="ElementType"/> (if any).
        /// </summary>
        public static string GetStringByBuiltInParameters(Element element, IEnumerable<BuiltInParameter> builtIns)
        {
            if (element == null || builtIns == null) return null;

            // builtIns is enumerated twice, once for the instance and once for the type.
            foreach (BuiltInParameter bip in builtIns)
            {
                Parameter p = null;
                try
                {
                    // An id that makes get_Parameter throw is treated the same as a missing
                    // parameter.
                    p = element.get_Parameter(bip);
                }
                catch
                {
                    p = null;
                }

                string value = GetStringValue(p);
                if (!string.IsNullOrWhiteSpace(value)) return value;
            }

            ElementType type = GetElementType(element);
            if (type != null)
            {
                foreach (BuiltInParameter bip in builtIns)
                {
                    Parameter p = null;
                    try
                    {
                        p = type.get_Parameter(bip);
                    }
                    catch
                    {
                        p = null;
                    }

                    string value = GetStringValue(p);
                    if (!string.IsNullOrWhiteSpace(value)) return value;
                }
            }

            return null;
        }

        /// <summary>
        /// First non-blank string among parameters whose names contain keywords (case-insensitive).
        /// Keyword search reads Instance first, then Type.
        /// </summary>
        public static string GetStringByContains(Element element, IEnumerable<string> containsKeys)
        {
            if (element == null) return null;

            // Keys are tried in order, and each key searches both instance and type before the
            // next key is tried. With ["supply from", "supply"], a type parameter named "Supply
            // From" beats an instance parameter named "Supply Source".
            foreach (string key in NormalizeNames(containsKeys))
            {
                string value = GetStringByContainsKey(element, key);
                if (!string.IsNullOrWhiteSpace(value)) return value;
            }

            return null;
        }

        /// <summary>Contains-key search returning the first readable <see cref="Parameter"/> (instance then type).</summary>
        public static Parameter FindFirstReadableByContains(Element element, IEnumerable<string> containsKeys)
        {
            if (element == null) return null;

            foreach (string key in NormalizeNames(containsKeys))
            {
                Parameter p = FindReadableByContainsKey(element, key);
                if (p != null) return p;
            }

            return null;
        }

        /// <summary>Contains-key search returning the first writable <see cref="Parameter"/> (instance then type).</summary>
        public static Parameter FindFirstWritableByContains(Element element, IEnumerable<string> containsKeys)
        {
            if (element == null) return null;

            foreach (string key in NormalizeNames(containsKeys))
            {
                Parameter p = FindWritableByContainsKey(element, key);
                if (p != null) return p;
            }

            return null;
        }

        public static string GetStringValue(Parameter parameter)
        {
            if (parameter == null) return null;
            string value = null;

            try
            {
                // When AsString gives nothing, as with numeric or id storage, the formatted
                // display text from AsValueString is tried next.
                value = parameter.AsString();
            }
            catch
            {
                // try as value string
            }

            if (!string.IsNullOrWhiteSpace(value)) return value.Trim();

            try
            {
                value = parameter.AsValueString();
            }
            catch
            {
                // If both reads fail, the parameter counts as having no value.
                return null;
            }

            return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
        }

        private static IEnumerable<string> NormalizeNames(IEnumerable<string> names)
        {
            // Blank entries are dropped, and names differing only in case or surrounding spaces
            // collapse to their first occurrence: " panel " and "Panel" become one "panel".
            return (names ?? Enumerable.Empty<string>())
                .Where(x => !string.IsNullOrWhiteSpace(x))
                .Select(x => x.Trim())
                .Distinct(StringComparer.CurrentCultureIgnoreCase);
        }

        private static string GetStringByContainsKey(Element element, string key)
        {
            return GetStringValue(FindReadableByContainsKey(element, key));
        }

        private static Parameter FindReadableByContainsKey(Element element, string key)
        {
            if (element == null || string.IsNullOrWhiteSpace(key)) return null;

            // The first parameter in the set's enumeration order whose name contains the key and
            // which has a value wins; names are not ranked by how well they match.
            foreach (Parameter p in element.Parameters)
            {
                if (!MatchesContainsKey(p, key)) continue;
                if (HasReadableValue(p)) return p;
            }

            ElementType type = GetElementType(element);
            if (type != null)
            {
                foreach (Parameter p in type.Parameters)
                {
                    if (!MatchesContainsKey(p, key)) continue;
                    if (HasReadableValue(p)) return p;
                }
            }

            return null;
        }

        private static Parameter FindWritableByContainsKey(Element element, string key)
        {
            if (element == null || string.IsNullOrWhiteSpace(key)) return null;

            foreach (Parameter p in element.Parameters)
            {
                if (!MatchesContainsKey(p, key)) continue;
                if (IsWritable(p)) return p;
            }

            ElementType type = GetElementType(element);
            if (type != null)
            {
                foreach (Parameter p in type.Parameters)
                {
                    if (!MatchesContainsKey(p, key)) continue;
                    if (IsWritable(p)) return p;
                }
            }

            return null;
        }

        private static bool MatchesContainsKey(Parameter parameter, string key)
        {
            // A parameter without a Definition or name never matches.
            string name = parameter != null && parameter.Definition != null ? parameter.Definition.Name : null;
            // Case-insensitive substring test: the key "length" matches both "Component Length"
            // and "Length Offset".
            return !string.IsNullOrWhiteSpace(name) && name.IndexOf(key, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static bool HasReadableValue(Parameter parameter)
        {
            return parameter != null && !string.IsNullOrWhiteSpace(GetStringValue(parameter));
        }

        private static bool IsWritable(Parameter parameter)
        {
            return parameter != null && !parameter.IsReadOnly;
        }

        /// <summary>Returns the element's type when it is an <see cref="ElementType"/> that resolves from the document.</summary>
        private static ElementType GetElementType(Element element)
        {
            // Without a Document the type id cannot be turned into an element, so there is no type
            // fallback.
            if (element == null || element.Document == null) return null;

            ElementId typeId;
            try
            {
                typeId = element.GetTypeId();
            }
            catch
            {
                return null;
            }

            // InvalidElementId means the element has no type.
            if (typeId == null || typeId == ElementId.InvalidElementId) return null;
            // If the id resolves to something that is not an ElementType, the result is null.
            return element.Document.GetElement(typeId) as ElementType;
        }
    }
}
