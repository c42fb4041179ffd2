namespace JalvaRo.Network
{
    /// <summary>
    /// Only GET and POST are available to network requests.
    /// </summary>
    internal enum HTTPMethod
    {
        GET, POST
    }
}
