using System;
using System.Collections.Generic;

namespace TorvaNex
{
    // Classifies the lights on an IntelliCenter controller. Only CIRCUITs whose name begins
    // C or F are candidates; everything else is left out.
    internal static class IcLights
    {
        // Switchable lighting circuit types. A type that is not in this list
        // never becomes a controllable light.
        public static bool IsLight(IcObject o)
        {
            // OBJTYP is matched exactly and case-sensitively, while SUBTYP below is upper-cased
            // first.
            if (o.Type != "CIRCUIT") return false;
            if (!o.Name.StartsWith("C") && !o.Name.StartsWith("F")) return false;
            // Get never returns null, so a missing SUBTYP falls to default. Upper-casing lets
            // lower-case subtypes match.
            switch ((o.SubType ?? "").ToUpperInvariant())
            {
                case "LIGHT":
                case "GLOWT":     // GloBrite
                case "DIMMER":
                case "MAGIC2":    // MagicStream
                case "GLOW":
                case "INTELLI":   // IntelliBrite
                case "CLRCASC":   // color cascade
                    return true;
                default:
                    return false;
            }
        }

        // Color lights: IntelliBrite, MagicStream and color cascade. GloBrite, Dimmer and
        // plain light circuits are not.
        public static bool IsColor(IcObject o)
        {
            // Reads SUBTYP only. Type and name are not checked here, so a true result does not
            // imply IsLight.
            string t = (o.SubType ?? "").ToUpperInvariant();
            return t == "INTELLI" || t == "MAGIC2" || t == "CLRCASC";
        }

        // The fixed color set: controller code and display name.
        private static readonly string[][] Colors =
        {
            new[] { "WHITER",  "White" },
            new[] { "BLUER",   "Blue" },
            new[] { "GREENR",  "Green" },
            new[] { "REDR",    "Red" },
            new[] { "MAGNTAR", "Magenta" },
            new[] { "ROYAL",   "Royal" },
            new[] { "CARIB",   "Caribbean" },
            new[] { "AMERCA",  "American" },
            new[] { "SSET",    "Sunset" },
            new[] { "ROMAN",   "Romance" },
            new[] { "PARTY",   "Party" }
        };

        /// <summary>
        /// Builds a new list on each call, holding the display names in table order.
        /// </summary>
        public static List<string> Names()
        {
            List<string> n = new List<string>();
            foreach (string[] c in Colors) n.Add(c[1]);
            return n;
        }

        /// <summary>
        /// Looks up by display name, ignoring case, e.g. "sunset" gives "SSET". Unknown or null
        /// names give null.
        /// </summary>
        public static string CodeFor(string name)
        {
            foreach (string[] c in Colors)
                if (String.Equals(c[1], name, StringComparison.OrdinalIgnoreCase)) return c[0];
            return null;
        }

        /// <summary>
        /// Reverse of CodeFor. A code not in the table gives null.
        /// </summary>
        public static string NameFor(string code)
        {
            foreach (string[] c in Colors)
                if (String.Equals(c[0], code, StringComparison.OrdinalIgnoreCase)) return c[1];
            return null;
        }

        /// <summary>
        /// GLOW and GLOWT both report GloBrite. LIGHT and any unrecognised subtype report Light.
        /// </summary>
        public static string Model(IcObject o)
        {
            switch ((o.SubType ?? "").ToUpperInvariant())
            {
                case "INTELLI": return "IntelliBrite";
                case "MAGIC2":  return "MagicStream";
                case "CLRCASC": return "ColorCascade";
                case "GLOW":
                case "GLOWT":   return "GloBrite";
                case "DIMMER":  return "Dimmer";
                default:        return "Light";
            }
        }
    }
}
