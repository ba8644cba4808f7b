namespace WarpSentinel.Core
{
    /// <summary>Signature verification result for one executable.</summary>
    public sealed class FileSig
    {
        public string Status = "Unknown", Signer = "", Text = "podpisu nie sprawdzono";
    }
}
