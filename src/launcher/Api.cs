namespace WarpSentinel.App
{
    /// <summary>Outcome of one request to the backend.</summary>
    internal sealed class ApiResult
    {
        public int Status;          // HTTP status
        public object Data;         // response payload
        public string Error = "";
    }
}
