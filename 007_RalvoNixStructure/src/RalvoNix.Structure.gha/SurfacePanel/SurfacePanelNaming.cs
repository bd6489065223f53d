/*
 * Builds and parses object names for panels, stringers, stiffeners, transverse members, pieces,
 * flanges and bonds. Each builder falls back to "Panel" for a blank base name and replaces spaces
 * with underscores through Sanitize. Numeric suffixes come from FormatIndex, and
 * ParseTrailingIndex reads such suffixes back.
 */
using System;
using System.Globalization;

namespace RalvoNix.Structure
{
    public static class SurfacePanelNaming
    {
        public const string DefaultBaseName = "Panel";
        public const string StringerSuffix = "_Str";
        public const string StiffenerSuffix = "_Stf";
        public const string SoleName = "Sole";

        /// <summary>
        /// Keeps only the text after the last dot, unless that dot is the final character. For
        /// example, " Hull.Deck 1 " becomes "Deck_1", while "Hull." stays "Hull.".
        /// </summary>
        public static string ShortName(string objectName)
        {
            if (string.IsNullOrWhiteSpace(objectName))
                return DefaultBaseName;

            string s = objectName.Trim();
            int dot = s.LastIndexOf('.');
            if (dot >= 0 && dot < s.Length - 1)
                s = s.Substring(dot + 1);

            return Sanitize(s);
        }

        /// <summary>
        /// For example, PanelName("Deck", 3) gives "Deck03", and StringerName("Deck", 3) gives
        /// "Deck_Str03".
        /// </summary>
        public static string PanelName(string baseName, int index)
        {
            return (string.IsNullOrWhiteSpace(baseName) ? DefaultBaseName : Sanitize(baseName)) + FormatIndex(index);
        }

        public static string StringerName(string baseName, int index)
        {
            return (string.IsNullOrWhiteSpace(baseName) ? DefaultBaseName : Sanitize(baseName)) + StringerSuffix + FormatIndex(index);
        }

        /// <summary>
        /// When "_Str" (any case) has text after it, everything after it must parse as digits:
        /// "Deck_Str07" gives 7, but "Deck_Str7a" gives -1. Otherwise the trailing run of digits is
        /// used, so "Deck12" gives 12, and "Deck" or "Deck_Str" give -1.
        /// </summary>
        public static int ParseTrailingIndex(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
                return -1;

            string t = name.Trim();
            int suffixStart = t.LastIndexOf(StringerSuffix, StringComparison.OrdinalIgnoreCase);
            string digits;
            if (suffixStart >= 0 && suffixStart + StringerSuffix.Length < t.Length)
                digits = t.Substring(suffixStart + StringerSuffix.Length);
            else
            {
                int end = t.Length - 1;
                while (end >= 0 && char.IsDigit(t[end])) end--;
                if (end == t.Length - 1)
                    return -1;
                digits = t.Substring(end + 1);
            }

            int value;
            if (!int.TryParse(digits, NumberStyles.None, CultureInfo.InvariantCulture, out value))
                return -1;
            return value;
        }

        public static string TransversePrefix(TransverseType type)
        {
            switch (type)
            {
                case TransverseType.WT: return "BHDw";
                case TransverseType.BH: return "BHD";
                case TransverseType.FR: return "FR";
                case TransverseType.FL: return "FL";
                default: return "FR";
            }
        }

        /// <summary>
        /// The station is rounded half away from zero. For example, FR at 1234.5 gives "FR1235",
        /// and FR at -250.4 gives "FR-250".
        /// </summary>
        public static string TransverseName(TransverseType type, double stationMm)
        {
            long s = (long)Math.Round(stationMm, MidpointRounding.AwayFromZero);
            return TransversePrefix(type) + s.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// A count of 1 or less returns the bare base name. Otherwise the suffix is 1-based, so
        /// index 0 of 3 with base "Web" gives "Web_1".
        /// </summary>
        public static string PieceName(string baseName, int index, int count)
        {
            string b = string.IsNullOrWhiteSpace(baseName) ? DefaultBaseName : Sanitize(baseName);
            if (count <= 1)
                return b;
            return b + "_" + (index + 1).ToString(CultureInfo.InvariantCulture);
        }

        public static string FlangeName(string memberName)
        {
            string b = string.IsNullOrWhiteSpace(memberName) ? DefaultBaseName : Sanitize(memberName);
            return "Flg" + b;
        }

        public static string BondName(string memberName)
        {
            string b = string.IsNullOrWhiteSpace(memberName) ? DefaultBaseName : Sanitize(memberName);
            return "Bnd" + b;
        }

        public static string StiffenerName(string memberName, int index)
        {
            return (string.IsNullOrWhiteSpace(memberName) ? DefaultBaseName : Sanitize(memberName)) + StiffenerSuffix + FormatIndex(index);
        }

        private static string Sanitize(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
                return DefaultBaseName;
            return name.Trim().Replace(' ', '_');
        }

        /// <summary>
        /// Negative indexes clamp to 0. Values below 100 are padded to two digits and others to at
        /// least three: 5 gives "05", 123 gives "123", and 1234 gives "1234".
        /// </summary>
        public static string FormatIndex(int index)
        {
            if (index < 0)
                index = 0;
            return index < 100
                ? index.ToString("D2", CultureInfo.InvariantCulture)
                : index.ToString("D3", CultureInfo.InvariantCulture);
        }
    }
}
