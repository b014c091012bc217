namespace l2vD8Fitdl8qSVEp19
{
    /// <summary>
    /// The code hides its strings from a reader behind this call. This build decodes none and holds
    /// no plain text for them: the number itself is returned as text, so messages and extension
    /// keys stay distinct.
    /// </summary>
    internal static class mEqmoE9UxRmX9ogcto
    {
        internal static string qZdWvqGMnV(int id) => id.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }
}
