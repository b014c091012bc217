/*
 * Wraps an AlranorProject so sync code can handle it as an IAlranorSyncEntity, passing through its
 * id, name and update time, while LastSync and IsDeleted live on the wrapper itself.
 */
namespace PELDEBEX.ServerCluster.Sync.Alranor
{
    using System;
    using System.Data.SqlTypes;
    using PELDEBEX.ServerCluster.Common;

    public class AlranorProjectItem : IAlranorSyncEntity
    {
        #region IMPL

        public AlranorProjectItem(AlranorProject item)
        {
            Item = item;
        }

        public AlranorProject Item { get; private set; }

        #endregion IMPL

        #region IAlranorSyncEntity implementation

        public object AlranorItem => Item;

        public string Id => Item.Id;

        /// <summary>
        /// A missing update time becomes the earliest SQL datetime.
        /// </summary>
        public DateTime LastModified => Item.LastUpdate ?? SqlDateTime.MinValue.Value;

        public DateTime LastSync { get; set; }

        public bool IsDeleted { get; set; }

        public string DisplayTitle => Item.Name;
        #endregion IAlranorSyncEntity implementation
    }
}
