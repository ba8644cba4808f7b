using System;

namespace WarpSentinel.Core
{
    /// <summary>One USN journal record kept for the deep scan: name, timestamp, folder reference chain.</summary>
    public sealed class UsnEntry
    {
        public long? Time;
        public string Drive = "", Name = "", Ext = "", Type = "", Full = "";
        public ulong Parent;
        public NameHit Sig;
        public bool NeedPath;
        public int Prio;
    }
}
