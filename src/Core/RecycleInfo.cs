using System;
using System.Text;

namespace WarpSentinel.Core
{
    // Odczyt metadanych kosza Windows: plik $I<id> ma 8 B wersji, 8 B rozmiaru i 8 B czasu usunięcia (FILETIME).
    // W wersji 2 dalej są 4 B długości ścieżki i sama ścieżka, w starszej ścieżka o stałej długości.
    public static class RecycleInfo
    {
        public static bool TryParse(byte[] b, out long deletedMs, out string original)
        {
            deletedMs = 0;
            original = "";
            try
            {
                if (b == null || b.Length < 24) return false;

                long version = BitConverter.ToInt64(b, 0);
                DateTime ft = DateTime.FromFileTimeUtc(BitConverter.ToInt64(b, 16));
                deletedMs = TimeText.ToMs(ft);

                string path;
                if (version >= 2 && b.Length >= 28)
                {
                    int len = BitConverter.ToInt32(b, 24);
                    int max = (b.Length - 28) / 2;
                    if (len > max) len = max;
                    path = len > 0 ? Encoding.Unicode.GetString(b, 28, len * 2) : "";
                }
                else path = Encoding.Unicode.GetString(b, 24, Math.Min(2 * 260, b.Length - 24));

                original = path.TrimEnd('\0');
                int cut = original.IndexOf('\0');
                if (cut >= 0) original = original.Substring(0, cut);
                return original.Length > 0;
            }
            catch (ArgumentException) { return false; }
        }
    }
}
