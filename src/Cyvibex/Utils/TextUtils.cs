/*
 * Holds the app's text helpers: named special characters and sets of them, cleanup of lesson text
 * for display, string transforms used when comparing answers, number, date and hash formatting,
 * and turning web links in a text into coloured, tappable spans. Most methods are independent and
 * turn null or empty input into an empty result. Settings.Language is read on each call by the
 * quote, preprocessing and keyboard helpers, so they follow a language change at once. The one
 * shared regex, httpLinkRx, is used both by TryFormatHttpLink, which only colours links, and by
 * TrySetHttpLinkForText, which also adds a collider and a ButtonS that opens the first link.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Cyvibex.Common;
using Cyvibex.Handlers;
using SimpleJSON;
using UnityEngine;

namespace Cyvibex.Utils
{
    /// <summary>String and text helpers: the special characters the texts use, cleaning and
    /// comparing of lesson texts, and fitting texts into their boxes.</summary>
    public static class TextUtils
    {
        public const char spaceChar = ' ';
        /// <summary>
        /// spaceNoBreake and noBreakSpace hold the same character, as do spaceHair and
        /// hairSpaceChar, so either name gives the same result.
        /// </summary>
        public const char spaceNoBreake = '\u00A0';
        public const char noBreakSpace = '\u00A0';
        public const char spaceHair = '\u200A';
        public const char hairSpaceChar = '\u200A';
        public const char spaceThin = '\u2009';
        public const char spaceZeroWidth = '\u200B';
        public const char spaceNewLine = '\n';
        public const char hyphen = '\u2010';
        public const char hyphenMinus = '-';
        public const char hyphenSoft = '\u00AD';
        public const char hyphenNonBreaking = '\u2011';
        public const char dashEn = '\u2013';
        public const char minusSign = '\u2212';
        public const char ellipsisHorizontal = '\u2026';
        public const char quotationRightSinglePaw = '\u2019';
        public const char apostropheModLetter = '\u02BC';
        public const char superscriptColon = '\u02F8';
        public const char superscriptMinus = '\u207B';
        /// <summary>
        /// A TextMeshPro-style rich-text tag; text after it is drawn at 70% size until size_close.
        /// </summary>
        public const string size_0_7 = "<size=70%>";
        public const string size_close = "</size>";

        /// <summary>
        /// The separators GetLongestWordFromString splits on; the zero-width space, newline and tab
        /// count as word breaks too.
        /// </summary>
        public static readonly char[] spaceChars = { spaceChar, spaceNoBreake, spaceHair, spaceThin, spaceZeroWidth, spaceNewLine, '\t' };
        /// <summary>
        /// Checked alongside char.IsPunctuation in IsPunctuationMark, so any of these counts as
        /// punctuation whatever its Unicode category.
        /// </summary>
        public static readonly char[] punctuationMarks = { '.', ',', '!', '?', ':', ';', ellipsisHorizontal, '"', '\'', '(', ')', '«', '»', '“', '”', '„', quotationRightSinglePaw, dashEn, '\u2014' };

        /// <summary>
        /// Indexed by digit value: ToSuperscriptDigit('3') takes index '3' - '0' = 3.
        /// </summary>
        const string superscriptDigits = "⁰¹²³⁴⁵⁶⁷⁸⁹";
        static readonly Regex httpLinkRx = new Regex(@"(https?://|www\.)[^\s<>""]+");

        /// <summary>Quotation marks of the current language: « » for most European ones, „ “ for German-like ones, “ ” otherwise.</summary>
        public static string quatationDefaultForLocaleLeft { get { return Quotes()[0].ToString(); } }
        /// <summary>
        /// Quotes returns a two-character string: index 0 is the left mark, index 1 the right.
        /// </summary>
        public static string quatationDefaultForLocaleRight { get { return Quotes()[1].ToString(); } }

        static string Quotes()
        {
            switch (Settings.Language)
            {
                case "ru": case "uk": case "be": case "fr": case "es": case "it": case "pt": case "kk": return "«»";
                case "de": case "cs": case "pl": case "bg": case "ro": case "hu": return "„“";
                default: return "“”";
            }
        }

        /// <summary>
        /// Lesson text as shown: real newlines for \r\n and escaped ones, tabs as spaces, stress
        /// marks and byte-order marks removed, and for French a no-break space before ; : ! ?. The
        /// language is the current one unless given ("" for none).
        /// </summary>
        public static string PreprocessText(string text, string lang = null)
        {
            // Null also comes back as an empty string, never null.
            if (string.IsNullOrEmpty(text)) return string.Empty;
            lang = lang ?? Settings.Language;
            // Order matters: the escaped "\\r\\n" goes before "\\n", or a stray literal
            // backslash-r would remain, and a real "\r\n" goes before a lone '\r', or it would
            // become two newlines. U+0301 is the combining acute stress mark.
            var s = text.Replace("\\r\\n", "\n").Replace("\\n", "\n").Replace("\r\n", "\n").Replace('\r', '\n')
                .Replace('\t', spaceChar).Replace("\u0301", "").Replace("\uFEFF", "");
            if (lang == "fr")
                s = Regex.Replace(s, @" ([;:!?])", spaceNoBreake + "$1");
            return s;
        }

        /// <summary>"choose_answers" or "choose-answers" to "ChooseAnswers".</summary>
        public static string ToCamelCase(this string s)
        {
            // Empty parts are dropped, so "a__b" gives "AB"; the rest of each part keeps its case,
            // so "choose_ANSWERS" gives "ChooseANSWERS".
            if (string.IsNullOrEmpty(s)) return string.Empty;
            var sb = new StringBuilder();
            foreach (var part in s.Split(new[] { '_', '-', ' ' }, StringSplitOptions.RemoveEmptyEntries))
                sb.Append(char.ToUpperInvariant(part[0])).Append(part.Substring(1));
            return sb.ToString();
        }

        /// <summary>At most maxLength characters of a long text for the log, with the full length noted.</summary>
        public static string Truncate4Log(this string s, int maxLength = 100)
        {
            if (s == null) return "null";
            // A 150-character string with maxLength 100 becomes its first 100 characters, an
            // ellipsis and "(150)".
            return s.Length <= maxLength ? s : s.Substring(0, maxLength) + ellipsisHorizontal + "(" + s.Length + ")";
        }

        /// <summary>Shortens the text with an ellipsis until it fits the width.</summary>
        public static void TruncateText(ISunText sunText, float width)
        {
            if (sunText == null || sunText.preferredWidth <= width) return;
            // Trailing ellipses are removed first so a second one is never added to text that was
            // already shortened.
            string s = sunText.text.TrimEnd(ellipsisHorizontal);
            // One character at a time comes off the end, trailing spaces too, and the width is
            // measured again after each try; if it never fits, the shortest try (one character and
            // an ellipsis) is left in place.
            while (s.Length > 1)
            {
                s = s.Substring(0, s.Length - 1).TrimEnd();
                sunText.text = s + ellipsisHorizontal;
                if (sunText.preferredWidth <= width) return;
            }
        }

        public static string Shuffle(string s)
        {
            return s == null ? null : TaskScripts.Common.TaskUtils.RandomString(s);
        }

        public static string Alphabetize(string s)
        {
            if (string.IsNullOrEmpty(s)) return s;
            char[] chars = s.ToCharArray();
            // Characters are compared as one-character strings under the current culture, so the
            // order follows that language's collation rather than character codes.
            Array.Sort(chars, (a, b) => string.Compare(a.ToString(), b.ToString(), StringComparison.CurrentCulture));
            return new string(chars);
        }

        /// <summary>Each character once, in order of first appearance.</summary>
        public static string GetNotDuplicateLetters(string s)
        {
            return string.IsNullOrEmpty(s) ? string.Empty : new string(s.Distinct().ToArray());
        }

        /// <summary>Upper case without diacritics (Ё as Е, é as E), for letters taken as equal.</summary>
        public static string MakeSimilar(string s)
        {
            if (string.IsNullOrEmpty(s)) return string.Empty;
            var sb = new StringBuilder();
            // Upper-casing first means only the capitals Ё and Й need swapping; FormD then splits
            // letters such as É into a base letter and a combining mark, and marks are dropped, so
            // "ёлка" and "елка" both give "ЕЛКА".
            foreach (char c in s.ToUpperInvariant().Replace('Ё', 'Е').Replace('Й', 'И').Normalize(NormalizationForm.FormD))
                if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark) sb.Append(c);
            return sb.ToString().Normalize(NormalizationForm.FormC);
        }

        public static string InverseString(string s)
        {
            if (string.IsNullOrEmpty(s)) return s;
            char[] chars = s.ToCharArray();
            Array.Reverse(chars);
            return new string(chars);
        }

        /// <summary>The text trimmed, without quotation marks and trailing dots.</summary>
        public static string CleanTextFromQuotesAndDot(string s)
        {
            if (string.IsNullOrEmpty(s)) return string.Empty;
            // Double quotes of every style are removed anywhere in the text, not only at its ends;
            // single quotes and apostrophes stay.
            foreach (char q in new[] { '"', '“', '”', '„', '«', '»' }) s = s.Replace(q.ToString(), "");
            // "Yes . " trims to "Yes .", loses the dot to "Yes ", and the last Trim gives "Yes".
            return s.Trim().TrimEnd('.', ellipsisHorizontal).Trim();
        }

        /// <summary>Breaks the text into two lines at the space nearest its middle.</summary>
        public static string ToTwoLines(string s)
        {
            if (string.IsNullOrEmpty(s)) return s;
            int mid = s.Length / 2, best = -1;
            // The strict less-than keeps the earlier space on a tie. For "ab cd ef" (length 8, mid
            // 4) the spaces at 2 and 5 are 2 and 1 away, so the break goes at 5: "ab cd\nef". Text
            // without a space comes back unchanged.
            for (int i = 0; i < s.Length; i++)
                if (s[i] == spaceChar && (best < 0 || Mathf.Abs(i - mid) < Mathf.Abs(best - mid))) best = i;
            return best < 0 ? s : s.Substring(0, best) + spaceNewLine + s.Substring(best + 1);
        }

        public static string GetLongestWordFromString(string s)
        {
            if (string.IsNullOrEmpty(s)) return string.Empty;
            // OrderByDescending is stable, so of several words of the greatest length the first
            // one is returned.
            return s.Split(spaceChars, StringSplitOptions.RemoveEmptyEntries).OrderByDescending(w => w.Length).FirstOrDefault() ?? string.Empty;
        }

        public static string RemovePunctuationMark(this string s)
        {
            return string.IsNullOrEmpty(s) ? string.Empty : new string(s.Where(c => !IsPunctuationMark(c)).ToArray());
        }

        public static string RemoveSpaceMark(string s)
        {
            return string.IsNullOrEmpty(s) ? string.Empty : new string(s.Where(c => !IsSpaceMark(c)).ToArray());
        }

        public static string RemoveSuffix(string s, string suffix)
        {
            return s != null && !string.IsNullOrEmpty(suffix) && s.EndsWith(suffix) ? s.Substring(0, s.Length - suffix.Length) : s;
        }

        public static bool IsPunctuationMark(char c) { return char.IsPunctuation(c) || punctuationMarks.Contains(c); }
        /// <summary>
        /// char.IsWhiteSpace does not count the zero-width space, so it is checked by itself.
        /// </summary>
        public static bool IsSpaceMark(char c) { return char.IsWhiteSpace(c) || c == spaceZeroWidth; }
        public static bool IsApostropheMark(char c) { return c == '\'' || c == quotationRightSinglePaw || c == apostropheModLetter || c == '`'; }
        public static bool IsAccent(char c) { return CharUnicodeInfo.GetUnicodeCategory(c) == UnicodeCategory.NonSpacingMark || c == '´'; }
        public static bool IsHyphenDashMark(char c) { return c == hyphenMinus || c == hyphen || c == hyphenNonBreaking || c == hyphenSoft || c == dashEn || c == '\u2014' || c == minusSign; }
        public static bool IsSuperscriptDigit(char c) { return superscriptDigits.IndexOf(c) >= 0; }
        /// <summary>
        /// Anything but '0'..'9' is returned unchanged.
        /// </summary>
        public static char ToSuperscriptDigit(char c) { return c >= '0' && c <= '9' ? superscriptDigits[c - '0'] : c; }
        /// <summary>CJK symbols and punctuation, and the full-width punctuation forms.</summary>
        public static bool IsChinesePunctuation(char c)
        {
            // The whole U+3000–U+303F block counts, the ideographic space included; in the
            // full-width range only punctuation counts, so full-width letters and digits do not.
            return (c >= '\u3000' && c <= '\u303F') || (c >= '\uFF00' && c <= '\uFFEF' && char.IsPunctuation(c));
        }

        /// <summary>The keyboard rows for the current language ('\b' marks the backspace, '\n' ends a row); empty where none is set.</summary>
        public static string GetKeboardLetters()
        {
            switch (Settings.Language)
            {
                // Backspace ends the first row, and every row but the last ends with a newline.
                case "en": return "QWERTYUIOP\b\nASDFGHJKL\nZXCVBNM";
                case "ru": return "ЙЦУКЕНГШЩЗХЪ\b\nФЫВАПРОЛДЖЭ\nЯЧСМИТЬБЮЁ";
                case "uk": return "ЙЦУКЕНГШЩЗХЇ\b\nФІВАПРОЛДЖЄ\nЯЧСМИТЬБЮҐ";
                case "de": return "QWERTZUIOPÜ\b\nASDFGHJKLÖÄ\nYXCVBNMß";
                default: return string.Empty;
            }
        }

        public static string CreateHashMD5(string s)
        {
            using (var md5 = MD5.Create())
            {
                var sb = new StringBuilder();
                // Two lower-case hex digits per byte give a 32-character string; null is hashed as
                // an empty string.
                foreach (byte b in md5.ComputeHash(Encoding.UTF8.GetBytes(s ?? ""))) sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }

        /// <summary>The hexadecimal number, or -1 if the string is not one.</summary>
        public static int IntFromHex(string hex)
        {
            int value;
            // A "0x" prefix is not accepted, so "0x1F" gives -1 while "1F" gives 31. Eight digits
            // above 7FFFFFFF come out negative, so "FFFFFFFF" also gives -1.
            return int.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out value) ? value : -1;
        }

        public static bool IsJsonStringValid(string s)
        {
            if (string.IsNullOrEmpty(s)) return false;
            s = s.Trim();
            // The bracket check spares a parse of plain text; anything the parser throws on gives
            // false.
            if (!(s.StartsWith("{") && s.EndsWith("}")) && !(s.StartsWith("[") && s.EndsWith("]"))) return false;
            try { return JSON.Parse(s) != null; }
            catch (Exception) { return false; }
        }

        /// <summary>1234 as "1.2K", 2500000 as "2.5M"; smaller numbers whole.</summary>
        public static string AbbreviateNumber(float n)
        {
            float a = Mathf.Abs(n);
            // 1234 / 1e3 = 1.234 gives "1.2K"; -1500 gives "-1.5K". Rounding can reach the next
            // unit's threshold: 999999 gives "1000K".
            if (a >= 1e9f) return (n / 1e9f).ToString("0.#", CultureInfo.InvariantCulture) + "B";
            if (a >= 1e6f) return (n / 1e6f).ToString("0.#", CultureInfo.InvariantCulture) + "M";
            if (a >= 1e3f) return (n / 1e3f).ToString("0.#", CultureInfo.InvariantCulture) + "K";
            return Mathf.RoundToInt(n).ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>Time only for today, day and month this year, the full date before.</summary>
        public static string GetPrettyDate(this DateTime date)
        {
            DateTime now = DateTime.Now;
            // Compared with local time; the invariant culture gives English month names, as in "5
            // Mar, 14:30".
            if (date.Date == now.Date) return date.ToString("HH:mm", CultureInfo.InvariantCulture);
            if (date.Year == now.Year) return date.ToString("d MMM, HH:mm", CultureInfo.InvariantCulture);
            return date.ToString("d MMM yyyy", CultureInfo.InvariantCulture);
        }

        /// <summary>Colours the web links of a text blue.</summary>
        public static string TryFormatHttpLink(string s)
        {
            if (string.IsNullOrEmpty(s)) return s;
            // Every link in the text is wrapped, not only the first.
            return httpLinkRx.Replace(s, m => UTextCreate.ColorOpenTag + ColorUtils.ColorToHex(Color.blue, true) + ">" + m.Value + UTextCreate.ColorCloseTag);
        }

        /// <summary>
        /// Makes the first web link of a text tappable: it takes the text's link colour, and a tap on
        /// the text (or only on the link, with NotBoxColliderForAllTextOnTextLink) opens it and
        /// calls onClick.
        /// </summary>
        public static void TrySetHttpLinkForText(ISunText sunText, Action onClick = null)
        {
            if (sunText == null || string.IsNullOrEmpty(sunText.text)) return;
            // Matching on the parsed text (tags removed) makes link.Index a position among visible
            // characters, which GetPhraseBounds expects; the tags are added back below by matching
            // the link's value.
            Match link = httpLinkRx.Match(sunText.GetParsedText());
            if (!link.Success) return;
            string url = link.Value.StartsWith("www.") ? "http://" + link.Value : link.Value;
            string color = sunText.TextLinkColor.StartsWith("#") ? sunText.TextLinkColor : "#" + sunText.TextLinkColor;
            // String.Replace colours every occurrence of the link text, while only the first match
            // gets a URL and bounds.
            sunText.text = sunText.text.Replace(link.Value, UTextCreate.ColorOpenTag + color + ">" + link.Value + UTextCreate.ColorCloseTag);
            sunText.AddBoxCollider();
            if (sunText.NotBoxColliderForAllTextOnTextLink)
            {
                // The end index is inclusive, hence the -1; the collider is fitted to the link's
                // bounds with depth 1.
                Bounds b = sunText.GetPhraseBounds(link.Index, link.Index + link.Length - 1);
                var box = sunText.gameObj.GetComponent<BoxCollider>();
                box.center = new Vector3(b.center.x, b.center.y, 0f);
                box.size = new Vector3(b.size.x, b.size.y, 1f);
            }
            var btn = sunText.gameObj.GetComponent<ButtonS>();
            // A ButtonS the object already has is reused, so a second call adds another subscriber
            // to the same button.
            if (btn == null) btn = sunText.gameObj.AddComponent<ButtonS>();
            btn.SetNotScaleOnClick = true;
            // The button id is ignored; each tap opens the URL and then calls onClick.
            btn.SubscribeOnButtonClick((int id) =>
            {
                Application.OpenURL(url);
                if (onClick != null) onClick();
            });
        }
    }
}
