namespace PELDEBEX.ServerCluster.Sync.Alranor
{
    /// <summary>
    /// The code hides its strings from a reader behind this call. This build decodes none and holds
    /// no plain text for them: the number itself is returned as text, so messages and extension
    /// keys stay distinct.
    /// </summary>
    internal static class HiddenStrings
    {
        internal static string Get(int id) => id.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }
}
