// Stand-in for Rebex.Text.Unicode: the app calls Transliterate(string) on learning-node titles to
// get a plain-Latin form of them.
using System.Globalization;
using System.Text;

namespace Rebex.Text
{
    public static class Unicode
    {
        /// <summary>
        /// Replaces accented Latin letters by their base letters (é -> e), a few Latin letters
        /// that do not decompose by their usual spellings (ß -> ss, æ -> ae, ø -> o, ł -> l ...),
        /// and typographic punctuation by plain ASCII (curly quotes, dashes, ellipsis, no-break
        /// space). Characters with no Latin form (Greek, CJK ...) are kept as they are.
        /// </summary>
        public static string Transliterate(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return text;
            }

            var result = new StringBuilder(text.Length);
            foreach (char c in text.Normalize(NormalizationForm.FormD))
            {
                UnicodeCategory category = CharUnicodeInfo.GetUnicodeCategory(c);
                if (category == UnicodeCategory.NonSpacingMark || category == UnicodeCategory.EnclosingMark)
                {
                    continue;
                }

                result.Append(Replacement(c) ?? c.ToString());
            }

            return result.ToString().Normalize(NormalizationForm.FormC);
        }

        private static string Replacement(char c)
        {
            switch (c)
            {
                case 'ß': return "ss";
                case 'ẞ': return "SS";
                case 'æ': return "ae";
                case 'Æ': return "AE";
                case 'œ': return "oe";
                case 'Œ': return "OE";
                case 'ø': return "o";
                case 'Ø': return "O";
                case 'ł': return "l";
                case 'Ł': return "L";
                case 'đ': return "d";
                case 'Đ': return "D";
                case 'ð': return "d";
                case 'Ð': return "D";
                case 'þ': return "th";
                case 'Þ': return "Th";
                case 'ı': return "i";
                case 'ħ': return "h";
                case 'Ħ': return "H";
                case '\u2018': case '\u2019': case '\u201A': case '\u2032': return "'";
                case '\u201C': case '\u201D': case '\u201E': case '\u2033': case '«': case '»': return "\"";
                case '\u2010': case '\u2011': case '\u2012': case '\u2013': case '\u2014': case '\u2015': case '\u2212': return "-";
                case '\u2026': return "...";
                case '\u00A0': case '\u2007': case '\u202F': case '\u2009': case '\u200A': return " ";
                case '\u200B': case '\uFEFF': return "";
                case '×': return "x";
                case '•': return "*";
                case '©': return "(c)";
                case '®': return "(R)";
                case '™': return "(TM)";
                default: return null;
            }
        }
    }
}
