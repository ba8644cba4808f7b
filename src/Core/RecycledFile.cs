namespace WarpSentinel.Core
{
    /// <summary>A $I metadata record from the Recycle Bin: the original path and the deletion time.</summary>
    public sealed class RecycledFile { public long Time; public string Path = ""; }
}
