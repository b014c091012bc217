namespace PELDEBEX.ServerCluster.Sync.Alranor
{
    public static class Constant
    {
        /// <summary>
        /// The objects file written from Properties.Resources.AlranorObject, in the working folder.
        /// </summary>
        public const string AlranorObject = "alranor.xml";
    }
}
