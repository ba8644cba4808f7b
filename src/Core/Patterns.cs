using System;
using System.Collections.Generic;
using System.Text;

namespace WarpSentinel.Core
{
    /// <summary>The byte patterns of the rule strings: each string as ASCII (UTF-8 for other characters) and as UTF-16LE.</summary>
    public sealed class PatternSet
    {
        public sealed class Pattern
        {
            public int Sig;              // index in Sigs
            public string Encoding = ""; // "ASCII" or "UTF-16"
            public byte[] Bytes;
        }

        public readonly List<SigEntry> Sigs = new List<SigEntry>();
        public readonly List<Pattern> Patterns = new List<Pattern>();

        public int Count { get { return Sigs.Count; } }

        public static PatternSet From(List<SigEntry> strings)
        {
            var set = new PatternSet();
            if (strings == null) return set;
            foreach (var e in strings)
            {
                int i = set.Sigs.Count;
                set.Sigs.Add(e);
                if (e == null || string.IsNullOrEmpty(e.Value)) continue;
                set.Patterns.Add(new Pattern { Sig = i, Encoding = "ASCII", Bytes = Encoding.UTF8.GetBytes(e.Value) });
                set.Patterns.Add(new Pattern { Sig = i, Encoding = "UTF-16", Bytes = Encoding.Unicode.GetBytes(e.Value) });
            }
            return set;
        }
    }

    /// <summary>
    /// Aho–Corasick over bytes: a goto table of 256 entries per state with the failure links folded in.
    /// Chunks fed one after another at adjacent addresses are one stream, so a match may span them.
    /// </summary>
    public sealed class StreamMatcher
    {
        private readonly int[] go;        // state * 256 + byte -> next state
        private readonly int[][] outs;    // patterns ending in a state (its failure chain merged), null if none
        private readonly int[] lengths;   // pattern byte lengths
        private int state;
        private ulong expect;             // address after the last chunk

        public StreamMatcher(PatternSet patterns)
        {
            var list = patterns.Patterns;
            lengths = new int[list.Count];
            go = new int[256 * 64];
            int states = 1;
            var ends = new List<KeyValuePair<int, int>>();   // (state, pattern)

            // Trie: 0 means "no edge" (no edge leads back to the root).
            for (int p = 0; p < list.Count; p++)
            {
                byte[] b = list[p].Bytes;
                lengths[p] = b == null ? 0 : b.Length;
                if (lengths[p] == 0) continue;
                int s = 0;
                foreach (byte c in b)
                {
                    int at = (s << 8) | c;
                    if (go[at] == 0)
                    {
                        if ((states + 1) * 256 > go.Length) Array.Resize(ref go, go.Length * 2);
                        go[at] = states++;
                    }
                    s = go[at];
                }
                ends.Add(new KeyValuePair<int, int>(s, p));
            }
            Array.Resize(ref go, states * 256);

            var own = new List<int>[states];
            foreach (var e in ends) (own[e.Key] ?? (own[e.Key] = new List<int>())).Add(e.Value);

            // Breadth first: a failure target is shallower, so it is complete when its state is reached.
            var fail = new int[states];
            outs = new int[states][];
            var queue = new Queue<int>();
            for (int c = 0; c < 256; c++) if (go[c] != 0) queue.Enqueue(go[c]);
            while (queue.Count > 0)
            {
                int r = queue.Dequeue();
                var o = outs[fail[r]];
                if (own[r] != null) { if (o != null) own[r].AddRange(o); outs[r] = own[r].ToArray(); }
                else outs[r] = o;
                for (int c = 0; c < 256; c++)
                {
                    int s = go[(r << 8) | c];
                    int f = go[(fail[r] << 8) | c];
                    if (s != 0) { fail[s] = f; queue.Enqueue(s); }
                    else go[(r << 8) | c] = f;
                }
            }
        }

        /// <summary>Calls record(pattern, address of the match start) for every match ending in chunk[0..count).</summary>
        public void Feed(ulong address, byte[] chunk, int count, Action<int, ulong> record)
        {
            if (address != expect) state = 0;
            count = Math.Max(0, Math.Min(count, chunk.Length));
            int[] g = go;
            int s = state;
            for (int i = 0; i < count; i++)
            {
                s = g[(s << 8) | chunk[i]];
                int[] o = outs[s];
                if (o == null) continue;
                ulong endAt = address + (ulong)i + 1;
                foreach (int p in o) record(p, endAt - (ulong)lengths[p]);
            }
            state = s;
            expect = address + (ulong)count;
        }
    }
}
