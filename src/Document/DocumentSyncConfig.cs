namespace PELDEBEX.ServerCluster.Sync.Alranor.Document
{
    /// <summary>
    /// Config entry for each sync service
    /// </summary>
    public class DocumentSyncConfig
    {
        private string _entityType;

        private string _physicalPath;

        private string _relativePath;

        /// <summary>
        /// Selects the IDocumentSync whose HandledEntityType matches this value, such as "Contact"
        /// or "Project".
        /// </summary>
        public string EntityType
        {
            get => _entityType;
            set => _entityType = value;
        }

        /// <summary>
        /// Physical path to watch for new documents
        /// </summary>
        public string PhysicalPath
        {
            get => _physicalPath;
            set => _physicalPath = value;
        }

        /// <summary>
        /// Relative folder path the documents are stored under
        /// </summary>
        public string RelativePath
        {
            get => _relativePath;
            set => _relativePath = value;
        }
    }
}
