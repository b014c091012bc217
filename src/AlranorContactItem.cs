using System;
using System.Data.SqlTypes;
using PELDEBEX.ServerCluster.Common;

namespace PELDEBEX.ServerCluster.Sync.Alranor
{
    /// <summary>
    /// Wraps an AlranorContact as a sync entity. Id and title are read straight from the contact,
    /// while LastSync and IsDeleted are held on the wrapper.
    /// </summary>
    public class AlranorContactItem : IAlranorSyncEntity
    {
        public AlranorContactItem(AlranorContact item)
        {
            Item = item;
        }

        public AlranorContact Item { get; private set; }

        #region Implementation of IAlranorSyncEntity

        public object AlranorItem => Item;

        public string Id => Item.Id;

        /// <summary>
        /// A contact with no LastUpdate is reported as SqlDateTime.MinValue (1753-01-01), so it
        /// compares older than any stored timestamp.
        /// </summary>
        public DateTime LastModified => Item.LastUpdate ?? SqlDateTime.MinValue.Value;

        /// <summary>
        /// LastSync and IsDeleted are not taken from Item; they are set independently by callers.
        /// </summary>
        public DateTime LastSync { get; set; }

        public bool IsDeleted { get; set; }

        public string DisplayTitle => Item.ToString();

        #endregion
    }
}
