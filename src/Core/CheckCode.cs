/*
 * Cleans and checks six-character codes: Normalize uppercases and strips spaces and hyphens,
 * IsValid accepts only strings of exactly Length characters from Alphabet, and Extract uses both
 * to pull one code out of pasted text.
 */
using System.Text;

namespace WarpSentinel.Core
{
    // Kod sprawdzenia: 6 znaków z alfabetu bez łatwo mylonych znaków (0, O, 1, I).
    public static class CheckCode
    {
        public const string Alphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
        public const int Length = 6;

        public static string Normalize(string raw)
        {
            // Wielkie litery; myślniki i białe znaki znikają.
            var builder = new StringBuilder();
            string text = raw ?? "";
            foreach (char c in text)
            {
                if (char.IsWhiteSpace(c) || c == '-') continue;
                builder.Append(char.ToUpperInvariant(c));
            }
            return builder.ToString();
        }

        public static string Extract(string raw)
        {
            string whole = Normalize(raw);
            // A clean paste such as "ab3-def" normalizes to "AB3DEF" and is returned at once.
            if (IsValid(whole)) return whole;

            // Gdyby wklejone zlepiło się ze słowami, wyszukuje się poszczególne ciągi.
            var candidates = new System.Collections.Generic.List<string>();
            var current = new StringBuilder();
            // The added space ends the last token, so the loop also tests it.
            string text = raw + " ";
            foreach (char c in text)
            {
                if (char.IsLetterOrDigit(c) || c == '-') current.Append(c);
                else if (current.Length > 0)
                {
                    string cand = Normalize(current.ToString());
                    if (IsValid(cand)) candidates.Add(cand);
                    current.Clear();
                }
            }
            // An ordinary word can pass IsValid when all its letters are in Alphabet, so a
            // candidate with a digit wins: in "kod AB3-DEF proszę" the token "AB3DEF" is returned.
            foreach (var cand in candidates)
            {
                foreach (char c in cand) if (char.IsDigit(c)) return cand;
            }
            // When no candidate has a digit, a single one is accepted and several give null.
            return candidates.Count == 1 ? candidates[0] : null;
        }

        public static bool IsChar(char ch)
        {
            return Alphabet.IndexOf(char.ToUpperInvariant(ch)) >= 0;
        }

        public static bool IsValid(string code)
        {
            if (code == null || code.Length != Length) return false;
            foreach (char c in code)
                if (Alphabet.IndexOf(c) < 0) return false;
            return true;
        }
    }
}
