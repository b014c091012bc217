// Stand-in for the server cluster's sync engine and its sync headers, exclusions and their Ops,
// written from AlranorSync's overrides and the comments beside them. Headers and exclusions live
// in the in-memory store (MemoryStore).
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Extensions.Logging;
using PELDEBEX.ServerCluster.Client;
using PELDEBEX.ServerCluster.Common;
using PELDEBEX.ServerCluster.Database;
using PELDEBEX.ServerCluster.Entity;
using PELDEBEX.ServerCluster.Module;
using PELDEBEX.ServerCluster.Sync.Alranor.Item;
using PELDEBEX.Utils.Common;

namespace PELDEBEX.ServerCluster.Common
{
    /// <summary>
    /// The Alranor side of a pair: its id, which is also the id it is paired by.
    /// </summary>
    public class AlranorSyncHeader
    {
        public string Id { get; set; }
        public string AlranorId => Id;
        public DateTime LastModified { get; set; }
        public DateTime LastSync { get; set; }
        public bool IsDeleted { get; set; }
    }

    /// <summary>
    /// The InfoFlo side of a pair, stored per user: the InfoFlo id, the Alranor id it is paired with
    /// and when each side was last synced.
    /// </summary>
    public class InfoFloAlranorSyncHeader
    {
        public Guid Id { get; set; }
        public Guid UserId { get; set; }
        public string AlranorId { get; set; }
        public DateTime LastModified { get; set; }
        public DateTime LastSync { get; set; }
        public DateTime LastSyncExternal { get; set; }
        public bool IsDeleted { get; set; }
    }

    public class AlranorProjectHeaderLong : InfoFloAlranorSyncHeader
    {
    }

    public class AlranorSyncHeaderPair<THeaderAlranor, THeaderInfoFlo>
    {
        public THeaderAlranor HeaderSrc { get; set; }
        public THeaderInfoFlo HeaderDest { get; set; }
    }

    public interface IAlranorSyncEntity
    {
        string DisplayTitle { get; }
    }

    public abstract class AlranorSyncEntity : IAlranorSyncEntity
    {
        public abstract string DisplayTitle { get; }
    }

    public abstract class SyncExclusion
    {
        public Guid UserId { get; set; }
    }

    /// <summary>
    /// An Alranor item that a user keeps out of the sync.
    /// </summary>
    public class AlranorSyncExclusion : SyncExclusion
    {
        public string AlranorId { get; set; }
    }

    /// <summary>
    /// An InfoFlo item that a user keeps out of the sync.
    /// </summary>
    public class ObjectSyncExclusion : SyncExclusion
    {
        public Guid ObjectId { get; set; }
    }

    public class SyncHeaderOps<THeader> where THeader : InfoFloAlranorSyncHeader
    {
        protected static List<THeader> Headers => MemoryStore.Table<THeader>();

        /// <summary>
        /// The user's headers, each with the LastModified of its InfoFlo item, or IsDeleted when the
        /// item is gone.
        /// </summary>
        public static IList<THeader> LoadAll(Access access, Guid userId)
        {
            var headers = Headers.Where(h => h.UserId == userId).Select(MemoryStore.Copy).ToList();
            foreach (var header in headers)
            {
                StoredObject item = MemoryStore.Rows<ContactLong>().TryGetValue(header.Id, out var contact) ? contact.Contact
                    : MemoryStore.Rows<ProjectLong>().TryGetValue(header.Id, out var project) ? project.Project : null;
                header.IsDeleted = item == null;
                header.LastModified = item?.ModifiedOn ?? header.LastModified;
            }
            return headers;
        }

        /// <summary>
        /// The stored header of header's user and id, or null.
        /// </summary>
        public static THeader Load(Access access, THeader header) =>
            MemoryStore.Copy(Headers.FirstOrDefault(h => h.UserId == header.UserId && h.Id == header.Id));

        public static void SaveOrUpdate(Access access, THeader header)
        {
            Headers.RemoveAll(h => h.UserId == header.UserId && h.Id == header.Id);
            Headers.Add(MemoryStore.Copy(header));
        }

        /// <summary>
        /// Deletes the headers paired with header's AlranorId.
        /// </summary>
        public static void Delete(Access access, THeader header) => Headers.RemoveAll(h => h.AlranorId == header.AlranorId);
    }

    public class AlranorContactHeaderOps : SyncHeaderOps<AlranorContactHeaderLong>
    {
        /// <summary>
        /// The InfoFlo contact paired with an Alranor id for the user; Guid.Empty when none is.
        /// </summary>
        public static Guid LoadContactId(Access access, Guid userId, string alranorId) =>
            Headers.FirstOrDefault(h => h.UserId == userId && h.AlranorId == alranorId)?.Id ?? Guid.Empty;

        public static string LoadAlranorContactId(Access access, Guid userId, Guid contactId) =>
            Headers.FirstOrDefault(h => h.UserId == userId && h.Id == contactId)?.AlranorId;
    }

    public class AlranorProjectHeaderOps : SyncHeaderOps<AlranorProjectHeaderLong>
    {
    }

    /// <summary>
    /// A user's exclusions, in a table of their own for each TOps.
    /// </summary>
    public class SyncExclusionOps<TOps, TExclusion> where TExclusion : SyncExclusion
    {
        public static IList<TExclusion> LoadAll(Access access, Guid userId) =>
            MemoryStore.Table<TExclusion>(typeof(TOps)).Where(e => e.UserId == userId).Select(MemoryStore.Copy).ToList();
    }

    public class AlranorContactSyncExclusionOps : SyncExclusionOps<AlranorContactSyncExclusionOps, ObjectSyncExclusion>
    {
    }

    public class AlranorContactSyncAlranorExclusionOps : SyncExclusionOps<AlranorContactSyncAlranorExclusionOps, AlranorSyncExclusion>
    {
    }

    public class AlranorProjectSyncExclusionOps : SyncExclusionOps<AlranorProjectSyncExclusionOps, ObjectSyncExclusion>
    {
    }

    public class AlranorProjectSyncAlranorExclusionOps : SyncExclusionOps<AlranorProjectSyncAlranorExclusionOps, AlranorSyncExclusion>
    {
    }
}

namespace PELDEBEX.ServerCluster.Sync.Alranor.Item
{
    public class AlranorContactHeaderLong : InfoFloAlranorSyncHeader
    {
    }
}

namespace PELDEBEX.ServerCluster.Sync
{
    public class SyncConfig
    {
        public bool IsEnabled { get; set; }
        public SyncMode SyncMode { get; set; }
        public bool IsSyncAddFromInfoFlo { get; set; }
        public bool IsSyncUpdateFromInfoFlo { get; set; }
        public bool IsSyncDeleteFromInfoFlo { get; set; }
        public bool IsSyncAddFromExternal { get; set; }
        public bool IsSyncUpdateFromExternal { get; set; }
        public bool IsSyncDeleteFromExternal { get; set; }
    }

    /// <summary>
    /// Pairs the source (external) headers with the destination (InfoFlo) headers and moves each
    /// changed item the way SyncConfig allows. Each item runs in its own try: a failure is logged
    /// and leaves that item's headers as they were, so it is tried again next run.
    /// </summary>
    /// <typeparam name="TKeySrc">The source id type.</typeparam>
    /// <typeparam name="TKeyDest">The destination id type.</typeparam>
    /// <typeparam name="TKeyPair">The type of the id the two sides are paired by.</typeparam>
    public abstract class SyncEngine<THeaderSrc, THeaderDest, TPair, TExclusionSrc, TExclusionDest, TEntitySrc, TEntityDest, TKeySrc, TKeyDest, TKeyPair>
        where THeaderSrc : AlranorSyncHeader
        where THeaderDest : InfoFloAlranorSyncHeader
        where TPair : AlranorSyncHeaderPair<THeaderSrc, THeaderDest>, new()
        where TExclusionSrc : AlranorSyncExclusion
        where TExclusionDest : ObjectSyncExclusion
    {
        private readonly ILogger _log;

        protected SyncEngine()
        {
            _log = AppLogger.CreateLogger(GetType());
        }

        public SyncConfig SyncConfig { get; set; }

        protected abstract void GetAllHeaders(out IList<THeaderSrc> headerSrcList, out IList<THeaderDest> headerDestList);
        protected abstract void GetExclusionLists(out IList<TExclusionSrc> exclusionSrcList, out IList<TExclusionDest> exclusionDestList);
        protected abstract TEntitySrc LoadEntityFromSrc(THeaderSrc headerSrc);
        protected abstract TEntityDest LoadEntityFromDest(THeaderDest headerDest);
        protected abstract void AddSrcEntityToDest(TEntitySrc entitySrc, THeaderSrc headerSrc);
        protected abstract void AddDestEntityToSrc(TEntityDest entityDest, THeaderDest headerDest);
        protected abstract void UpdateSrcEntityToDest(TEntitySrc entitySrc, TPair pair);
        protected abstract void UpdateDestEntityToSrc(TEntityDest entityDest, TPair pair);
        protected abstract void DeleteEntityFromSrc(TPair pair);
        protected abstract void DeleteEntityFromDest(TPair pair);
        protected abstract string GetHeaderSrcLog(THeaderSrc header);
        protected abstract string GetHeaderDestLog(THeaderDest header);
        protected abstract string GetSrcDisplayTitle(TEntitySrc entitySrc);
        protected abstract string GetDestDisplayTitle(TEntityDest entityDest);

        protected virtual string GetSrcName() => "Source";
        protected virtual string GetDestName() => "Destination";
        protected virtual string GetEntityName() => "Item";
        protected virtual string GetEntityNamePlural() => GetEntityName() + "s";

        /// <summary>
        /// How many keys a header has on average; sizes the pairing table.
        /// </summary>
        protected virtual int GetAverageHeaderKeys() => 1;

        protected string GetIdLog<TId>(TId id) => $"[{id}]";

        public void Sync()
        {
            if (SyncConfig == null || !SyncConfig.IsEnabled)
            {
                return;
            }
            GetAllHeaders(out var srcHeaders, out var destHeaders);
            GetExclusionLists(out var srcExclusions, out var destExclusions);
            var excludedSrc = new HashSet<string>(srcExclusions.Select(e => e.AlranorId));
            var excludedDest = new HashSet<Guid>(destExclusions.Select(e => e.ObjectId));

            var pairs = new Dictionary<string, TPair>((srcHeaders.Count + destHeaders.Count) * GetAverageHeaderKeys());
            foreach (var src in srcHeaders)
            {
                pairs[src.AlranorId] = new TPair { HeaderSrc = src };
            }
            var unpaired = new List<TPair>();
            foreach (var dest in destHeaders)
            {
                if (!string.IsNullOrEmpty(dest.AlranorId) && pairs.TryGetValue(dest.AlranorId, out var pair) && pair.HeaderDest == null)
                {
                    pair.HeaderDest = dest;
                }
                else
                {
                    unpaired.Add(new TPair { HeaderDest = dest });
                }
            }

            int synced = 0, failed = 0;
            foreach (var pair in pairs.Values.Concat(unpaired))
            {
                if (pair.HeaderSrc != null && excludedSrc.Contains(pair.HeaderSrc.Id) || pair.HeaderDest != null && excludedDest.Contains(pair.HeaderDest.Id))
                {
                    continue;
                }
                try
                {
                    if (SyncPair(pair))
                    {
                        synced++;
                    }
                }
                catch (Exception e)
                {
                    failed++;
                    _log.LogError(e, "{Entity} sync failed: {Src} / {Dest}", GetEntityName(), GetHeaderSrcLog(pair.HeaderSrc), GetHeaderDestLog(pair.HeaderDest));
                }
            }
            _log.LogInformation("{Src} to {Dest}: {Synced} {Entities} synced, {Failed} failed", GetSrcName(), GetDestName(), synced, GetEntityNamePlural(), failed);
        }

        /// <summary>
        /// A side has changed when its LastModified is later than its LastSync. Returns whether
        /// anything was moved.
        /// </summary>
        private bool SyncPair(TPair pair)
        {
            THeaderSrc src = pair.HeaderSrc;
            THeaderDest dest = pair.HeaderDest;
            if (dest == null)
            {
                if (!SyncConfig.IsSyncAddFromExternal || src.IsDeleted)
                {
                    return false;
                }
                AddSrcEntityToDest(LoadEntityFromSrc(src), src);
            }
            else if (string.IsNullOrEmpty(dest.AlranorId))
            {
                if (!SyncConfig.IsSyncAddFromInfoFlo || dest.IsDeleted)
                {
                    return false;
                }
                AddDestEntityToSrc(LoadEntityFromDest(dest), dest);
            }
            else if (src == null || src.IsDeleted)
            {
                if (!SyncConfig.IsSyncDeleteFromExternal)
                {
                    return false;
                }
                DeleteEntityFromDest(pair);
            }
            else if (dest.IsDeleted)
            {
                if (!SyncConfig.IsSyncDeleteFromInfoFlo)
                {
                    return false;
                }
                DeleteEntityFromSrc(pair);
            }
            else if (src.LastModified > src.LastSync && SyncConfig.IsSyncUpdateFromExternal)
            {
                UpdateSrcEntityToDest(LoadEntityFromSrc(src), pair);
            }
            else if (dest.LastModified > dest.LastSync && SyncConfig.IsSyncUpdateFromInfoFlo)
            {
                UpdateDestEntityToSrc(LoadEntityFromDest(dest), pair);
            }
            else
            {
                return false;
            }
            return true;
        }
    }
}
