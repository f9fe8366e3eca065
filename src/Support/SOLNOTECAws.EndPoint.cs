namespace SOLNOTEC.Support
{
public partial class SOLNOTECAws
{
    /// <summary>pieces of an endpoint's URL; nested, so that System.Net.EndPoint stays visible elsewhere</summary>
    private static class EndPoint
    {
        /// <summary>
        /// Separates the host from the path, and the parts of the credential scope.
        /// </summary>
        public const string pathSeparator = "/";
    }
}
}
