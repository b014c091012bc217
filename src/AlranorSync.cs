/*
 * Runs a one-way background sync from Alranor into InfoFlo and supplies the generic adapter the
 * sync engine drives for it. AlranorSync maps the engine's source side to Alranor and its
 * destination side to InfoFlo, and each operation pairs an entity step with a header step that
 * only subclasses fill in. AlranorSyncService owns one background thread whose loop does several
 * things in turn: it reads the configuration, gates on license, enabled flag and category ids, and
 * builds a Spring context from an XML file once. It then runs contact and project syncs and sleeps
 * for the configured interval. Stop aborts that thread, and the loop catches the abort and exits.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using PELDEBEX.ServerCluster.Common;
using PELDEBEX.ServerCluster.Sync;

namespace PELDEBEX.ServerCluster.Sync.Alranor
{
    /// <summary>
    /// Đồng bộ 2 chiều giữa Alranor (THeaderAlranor) và InfoFlo (THeaderInfoFlo)
    /// </summary>
    /// <typeparam name="THeaderAlranor">Kiểu dữ liệu header Alranor</typeparam>
    /// <typeparam name="THeaderInfoFlo">Kiểu dữ liệu header InfoFlo</typeparam>
    /// <typeparam name="TEntityAlranor">Kiểu dữ liệu entity Alranor</typeparam>
    /// <typeparam name="TEntityInfoFlo">Kiểu dữ liệu entity InfoFlo</typeparam>
    public class AlranorSync<THeaderAlranor, THeaderInfoFlo, TEntityAlranor, TEntityInfoFlo> : SyncEngine<THeaderAlranor, THeaderInfoFlo, AlranorSyncHeaderPair<THeaderAlranor, THeaderInfoFlo>, AlranorSyncExclusion, ObjectSyncExclusion, TEntityAlranor, TEntityInfoFlo, string, Guid, string>
        where THeaderAlranor : AlranorSyncHeader
        where THeaderInfoFlo : InfoFloAlranorSyncHeader
        where TEntityAlranor : IAlranorSyncEntity
        where TEntityInfoFlo : IAlranorSyncEntity
    {
        /// <summary>
        /// Instance logger set in the constructor; every sealed override below writes its
        /// step-by-step debug lines through it.
        /// </summary>
        private readonly ILogger _logger;

        public AlranorSync()
        {
            // The logger category comes from the declaring type of the running constructor; if
            // GetCurrentMethod yields null, the null-conditional passes null instead of throwing.
            _logger = Utils.Common.AppLogger.CreateLogger(System.Reflection.MethodBase.GetCurrentMethod()?.DeclaringType);
        }

        /// <summary>
        /// The base returns two empty lists, so unless a subclass overrides this the engine has no
        /// headers on either side and the other hooks are never reached through it.
        /// </summary>
        protected virtual void GetAlranorAndInfoFloHeaders(out IList<THeaderAlranor> headerSrcList, out IList<THeaderInfoFlo> headerDestList)
        {
            headerSrcList = new List<THeaderAlranor>();
            headerDestList = new List<THeaderInfoFlo>();
        }


        /// <summary>
        /// Empty exclusion lists by default, meaning nothing is excluded on either side.
        /// </summary>
        protected virtual void GetAlranorAndInfoFloExclusionLists(out IList<AlranorSyncExclusion> exclusionSrcList, out IList<ObjectSyncExclusion> exclusionDestList)
        {
            exclusionSrcList = new List<AlranorSyncExclusion>();
            exclusionDestList = new List<ObjectSyncExclusion>();
        }

        /// <summary>
        /// The return value is discarded by AddDestEntityToSrc, so a subclass must persist the
        /// header itself rather than rely on the caller to store it.
        /// </summary>
        protected virtual THeaderAlranor AddAlranorHeader(TEntityAlranor entityAlranor, THeaderInfoFlo headerInfoFlo)
        {
            return default(THeaderAlranor);
        }

        /// <summary>
        /// Called only after AddAlranorEntityToInfoFlo returned a non-default entity; the returned
        /// header is likewise ignored by the caller.
        /// </summary>
        protected virtual THeaderInfoFlo AddInfoFloHeader(TEntityInfoFlo entityInfoFlo, THeaderAlranor headerAlranor)
        {
            return default(THeaderInfoFlo);
        }

        /// <summary>
        /// lastModified is exactly the value UpdateInfoFloEntityToAlranor returned for the same
        /// pair, so the two hooks must agree on what that timestamp means.
        /// </summary>
        protected virtual void UpdateAlranorHeader(THeaderAlranor headerAlranor, THeaderInfoFlo headerInfoFlo, DateTime lastModified)
        {
        }

        protected virtual void UpdateInfoFloHeader(THeaderInfoFlo headerInfoFlo, THeaderAlranor headerAlranor, DateTime lastModified)
        {
        }

        /// <summary>
        /// Runs after DeleteEntityFromAlranor for the same pair; the base does nothing.
        /// </summary>
        protected virtual void DeleteAlranorHeader(THeaderAlranor headerAlranor)
        {
        }

        protected virtual void DeleteInfoFloHeader(THeaderInfoFlo headerInfoFlo)
        {
        }

        /// <summary>
        /// For reference entity types the base returns null, which is what the engine receives
        /// through LoadEntityFromSrc.
        /// </summary>
        protected virtual TEntityAlranor LoadEntityFromAlranor(THeaderAlranor headerAlranor)
        {
            return default(TEntityAlranor);
        }

        protected virtual TEntityInfoFlo LoadEntityFromInfoFlo(THeaderInfoFlo headerInfoFlo)
        {
            return default(TEntityInfoFlo);
        }

        /// <summary>
        /// Returning default here is the signal AddDestEntityToSrc checks to treat the entity as
        /// unsupported and skip writing any Alranor header.
        /// </summary>
        protected virtual TEntityAlranor AddInfoFloEntityToAlranor(TEntityInfoFlo entityInfoFlo)
        {
            return default(TEntityAlranor);
        }

        /// <summary>
        /// Same contract toward InfoFlo: a default result makes AddSrcEntityToDest stop before
        /// AddInfoFloHeader.
        /// </summary>
        protected virtual TEntityInfoFlo AddAlranorEntityToInfoFlo(TEntityAlranor entityAlranor)
        {
            return default(TEntityInfoFlo);
        }

        /// <summary>
        /// The returned timestamp is not stored here; UpdateDestEntityToSrc forwards it unchanged
        /// into UpdateAlranorHeader.
        /// </summary>
        protected virtual DateTime UpdateInfoFloEntityToAlranor(TEntityInfoFlo entityInfoFlo, THeaderAlranor headerAlranor)
        {
            return default(DateTime);
        }

        /// <summary>
        /// Its result becomes the lastModified argument of UpdateInfoFloHeader in
        /// UpdateSrcEntityToDest.
        /// </summary>
        protected virtual DateTime UpdateAlranorEntityToInfoFlo(TEntityAlranor entitySrc, THeaderInfoFlo headerDest)
        {
            return default(DateTime);
        }

        /// <summary>
        /// Receives both headers so an override can locate the Alranor entity using either side's
        /// data; the header itself is removed afterwards by DeleteAlranorHeader.
        /// </summary>
        protected virtual void DeleteEntityFromAlranor(THeaderAlranor headerSrc, THeaderInfoFlo headerDest)
        {
        }

        protected virtual void DeleteEntityFromInfoFlo(THeaderInfoFlo headerDest, THeaderAlranor headerSrc)
        {
        }



        /// <summary>
        /// These sealed overrides map the engine's source side to Alranor and its destination side
        /// to InfoFlo. Subclasses customise behaviour only through the virtual Alranor/InfoFlo hooks
        /// above.
        /// </summary>
        protected sealed override void GetAllHeaders(out IList<THeaderAlranor> headerSrcList, out IList<THeaderInfoFlo> headerDestList)
        {
            GetAlranorAndInfoFloHeaders(out headerSrcList, out headerDestList);
        }

        protected sealed override void GetExclusionLists(out IList<AlranorSyncExclusion> exclusionSrcList, out IList<ObjectSyncExclusion> exclusionDestList)
        {
            GetAlranorAndInfoFloExclusionLists(out exclusionSrcList, out exclusionDestList);
        }

        protected sealed override TEntityAlranor LoadEntityFromSrc(THeaderAlranor headerSrc)
        {
            return LoadEntityFromAlranor(headerSrc);
        }

        protected sealed override TEntityInfoFlo LoadEntityFromDest(THeaderInfoFlo headerDest)
        {
            return LoadEntityFromInfoFlo(headerDest);
        }

        protected sealed override void AddSrcEntityToDest(TEntityAlranor entityAlranor, THeaderAlranor headerAlranor)
        {
            // For reference types default is null, so a null result counts as not supported; for a
            // struct entity, an all-default value would be treated the same way.
            var entityInfoFlo = AddAlranorEntityToInfoFlo(entityAlranor);

            // A default return from AddAlranorEntityToInfoFlo means the entity type cannot be
            // added. In that case no InfoFlo header is created, so the pair stays unlinked and
            // nothing is recorded for this entity.
            if (EqualityComparer<TEntityInfoFlo>.Default.Equals(default(TEntityInfoFlo), entityInfoFlo))
            {
                _logger.LogDebug("InfoFlo AddAlranorEntityToInfoFlo: Không hỗ trợ thêm Entity: {0}", GetSrcDisplayTitle(entityAlranor));
                return;
            }

            _logger.LogDebug("InfoFlo AddAlranorEntityToInfoFlo(Thành công): {0}", GetSrcDisplayTitle(entityAlranor));

            _logger.LogDebug("InfoFlo AddInfoFloHeader: ");
            // The header is created only after the entity add succeeded, and it receives the
            // original Alranor header so an override can link the two sides.
            this.AddInfoFloHeader(entityInfoFlo, headerAlranor);
            _logger.LogDebug("InfoFlo AddInfoFloHeader(Thành công): ");
        }

        protected sealed override void AddDestEntityToSrc(TEntityInfoFlo entityInfoFlo, THeaderInfoFlo headerInfoFlo)
        {
            var entityAlranor = AddInfoFloEntityToAlranor(entityInfoFlo);

            // Same rule as the Alranor-to-InfoFlo add: a default entity means "not supported", and
            // no Alranor header is written.
            if (EqualityComparer<TEntityAlranor>.Default.Equals(default(TEntityAlranor), entityAlranor))
            {
                _logger.LogDebug("Alranor AddInfoFloEntityToAlranor: Không hỗ trợ thêm Entity: {0}", GetDestDisplayTitle(entityInfoFlo));
                return;
            }

            _logger.LogDebug("Alranor AddInfoFloEntityToAlranor(Thành công): {0}", GetDestDisplayTitle(entityInfoFlo));

            _logger.LogDebug("Alranor AddAlranorHeader: ");
            AddAlranorHeader(entityAlranor, headerInfoFlo);
            _logger.LogDebug("Alranor AddAlranorHeader(Thành công): ");
        }

        protected sealed override void UpdateSrcEntityToDest(TEntityAlranor entityAlranor, AlranorSyncHeaderPair<THeaderAlranor, THeaderInfoFlo> pair)
        {
            // The update runs first so its returned timestamp is available for the header; if it
            // throws, the header update is never reached.
            var lastModified = UpdateAlranorEntityToInfoFlo(entityAlranor, pair.HeaderDest);

            _logger.LogDebug("InfoFlo UpdateAlranorEntityToInfoFlo(Thành công): {lastModified}", lastModified);

            _logger.LogDebug("InfoFlo UpdateInfoFloHeader ");
            this.UpdateInfoFloHeader(pair.HeaderDest, pair.HeaderSrc, lastModified);
            _logger.LogDebug("InfoFlo UpdateInfoFloHeader(Thành công) ");
        }

        protected sealed override void UpdateDestEntityToSrc(TEntityInfoFlo entityInfoFlo, AlranorSyncHeaderPair<THeaderAlranor, THeaderInfoFlo> pair)
        {
            // The timestamp returned by the update is passed into the Alranor header. The base hook
            // yields DateTime.MinValue.
            var lastModified = UpdateInfoFloEntityToAlranor(entityInfoFlo, pair.HeaderSrc);

            _logger.LogDebug("Alranor UpdateInfoFloEntityToAlranor(Thành công): {lastModified}", lastModified);

            _logger.LogDebug("Alranor UpdateAlranorHeader ");
            this.UpdateAlranorHeader(pair.HeaderSrc, pair.HeaderDest, lastModified);
            _logger.LogDebug("Alranor UpdateAlranorHeader(Thành công) ");
        }

        protected sealed override void DeleteEntityFromSrc(AlranorSyncHeaderPair<THeaderAlranor, THeaderInfoFlo> pair)
        {
            // Entity first, header second: if DeleteEntityFromAlranor throws, DeleteAlranorHeader
            // does not run and the Alranor header remains.
            DeleteEntityFromAlranor(pair.HeaderSrc, pair.HeaderDest);
            _logger.LogDebug("Alranor DeleteInfoFloHeader ({id})", GetIdLog(pair.HeaderSrc.Id));

            _logger.LogDebug("Alranor DeleteAlranorHeader ");
            DeleteAlranorHeader(pair.HeaderSrc);
            _logger.LogDebug("Alranor DeleteAlranorHeader(Thành công) ");
        }

        protected sealed override void DeleteEntityFromDest(AlranorSyncHeaderPair<THeaderAlranor, THeaderInfoFlo> pair)
        {
            // Same order on the InfoFlo side, so a failed entity delete leaves the InfoFlo header
            // in place.
            DeleteEntityFromInfoFlo(pair.HeaderDest, pair.HeaderSrc);
            _logger.LogDebug("InfoFlo DeleteInfoFloHeader ({id})", GetIdLog(pair.HeaderDest.Id));

            _logger.LogDebug("InfoFlo DeleteInfoFloHeader ");
            DeleteInfoFloHeader(pair.HeaderDest);
            _logger.LogDebug("InfoFlo DeleteInfoFloHeader(Thành công) ");
        }

        /// <summary>
        /// Formats a header for log output; a null header yields a fixed text instead of throwing,
        /// and IsDeleted is printed as the literal true or false.
        /// </summary>
        protected override string GetHeaderSrcLog(THeaderAlranor header)
        {
            if (header == null)
            {
                return "headerAlranor = null";
            }

            return $"id: {GetIdLog(header.Id)}; LastModified: {header.LastModified}; LastSync: {header.LastSync}; IsDeleted: {(header.IsDeleted ? "true" : "false")}; ";
        }

        protected override string GetHeaderDestLog(THeaderInfoFlo header)
        {
            if (header == null)
            {
                return "headerInfoFlo = null";
            }

            return $"id: {GetIdLog(header.Id)}; LastModified: {header.LastModified}; LastSync: {header.LastSync}; IsDeleted: {(header.IsDeleted ? "true" : "false")}; ";
        }

        /// <summary>
        /// Used only in the add log lines, so the title shown is whatever the entity's DisplayTitle
        /// returns at that moment.
        /// </summary>
        protected override string GetSrcDisplayTitle(TEntityAlranor entitySrc)
        {
            return entitySrc.DisplayTitle;
        }

        protected override string GetDestDisplayTitle(TEntityInfoFlo entityDest)
        {
            return entityDest.DisplayTitle;
        }
    }


    /// <summary>
    /// Hosts the periodic sync loop on a dedicated thread; Start and Stop manage that thread and
    /// Run is the loop body.
    /// </summary>
    public class AlranorSyncService : IAlranorSyncService
    {
        private static readonly ILogger _logger = Utils.Common.AppLogger.CreateLogger(System.Reflection.MethodBase.GetCurrentMethod()?.DeclaringType);

        private readonly IAlranorConfigurationDao _alranorConfigurationDao;

        /// <summary>
        /// Written by Start and read by Stop; it is the only reference the service keeps to the
        /// running loop.
        /// </summary>
        private System.Threading.Thread _thread;


        public AlranorSyncService(IAlranorConfigurationDao alranorConfigurationDao)
        {
            _alranorConfigurationDao = alranorConfigurationDao;
        }

        public void Start()
        {
            // IsBackground lets the process exit even while the loop is sleeping or syncing.
            _thread = new System.Threading.Thread(Run)
            { Name = "AlranorSyncService", IsBackground = true };
            _thread.Start();


            _logger.LogDebug("AlranorSyncService Start");
        }

        public void Stop()
        {
            // With no thread started, or one that already ended, Stop does nothing.
            if (_thread != null && _thread.IsAlive)
            {
                // Abort raises ThreadAbortException inside Run, where the handler resets it and
                // breaks out of the loop; Join then waits until Run has actually returned.
                _thread.Abort();
                _thread.Join();
            }
        }


        public void Run()
        {
            // Kept across iterations and null until the first cycle gets past all three gates, so
            // the XML file is written and parsed at most once per successful build.
            Spring.Context.IApplicationContext context = null;
            // The loop has no exit condition of its own; it ends only through the
            // ThreadAbortException handler.
            while (true)
            {
                try
                {


                    // setting 
                    var setting = _alranorConfigurationDao.Get();
                    // The three gates run in this order: license, enabled flag, then category ids.
                    // Any failing gate waits one minute and re-reads the settings, so a change to
                    // the configuration is picked up within about a minute.
                    if (!this.CheckLicense(setting.UserId))
                    {
                        System.Threading.Thread.Sleep(TimeSpan.FromMinutes(1));
                        continue;
                    }

                    if (!setting.IsEnabled)
                    {
                        System.Threading.Thread.Sleep(TimeSpan.FromMinutes(1));
                        continue;
                    }

                    // Both ids are passed to both ContactSync and ProjectSync, so a cycle runs
                    // only when both are set.
                    if (setting.MainCategoryId == Guid.Empty || setting.SecondaryCategoryId == Guid.Empty)
                    {
                        System.Threading.Thread.Sleep(TimeSpan.FromMinutes(1));
                        continue;
                    }

                    // The Spring context for the Alranor database is built only once per thread run
                    // and reused for every later cycle.
                    if (context == null)
                    {
                        // With no file present, the embedded resource is written as-is and its
                        // connection string is used.
                        if (!System.IO.File.Exists(Constant.AlranorObject))
                        {
                            System.IO.File.WriteAllText(Constant.AlranorObject, Properties.Resources.AlranorObject);
                        }
                        else
                        {
                            //Preserve connection string if think object file exist
                            var newValue = AlranorUtils.ReadConnectionString(Constant.AlranorObject);

                            System.IO.File.WriteAllText(Constant.AlranorObject, Properties.Resources.AlranorObject);
                            if (!string.IsNullOrWhiteSpace(newValue))
                            {
                                AlranorUtils.WriteConnectionString(Constant.AlranorObject, newValue);
                            }
                        }
                        // If building the context throws, context stays null, the outer handler
                        // waits a minute, and the next cycle rewrites the file and tries again.
                        context = new Spring.Context.Support.XmlApplicationContext(Constant.AlranorObject);
                    }

                    var userId = setting.UserId;

                    // The DAO and ContactSync are created again on every cycle, so no sync state
                    // carries over between cycles except the shared context.
                    var syncContactDao = context.GetObject<IAlranorContactDao>();
                    var contactSync = new ContactSync(syncContactDao, setting.MainCategoryId, setting.SecondaryCategoryId);

                    // Contacts flow one way from Alranor into InfoFlo. Adds and updates are
                    // applied, but deletions in Alranor are not propagated.
                    var syncContactConfig = new Sync.SyncConfig
                    {
                        IsEnabled = true,

                        SyncMode = Module.SyncMode.OneWayFromExternal,

                        IsSyncAddFromInfoFlo = false,
                        IsSyncUpdateFromInfoFlo = false,
                        IsSyncDeleteFromInfoFlo = false,

                        IsSyncAddFromExternal = true,
                        IsSyncUpdateFromExternal = true,
                        IsSyncDeleteFromExternal = false,

                    };

                    contactSync.LoadConfig(syncContactConfig, userId);
                    // The inner try keeps a contact failure from skipping the project sync and the
                    // interval sleep; the error is logged and the cycle continues.
                    try
                    {
                        contactSync.Sync();

                        _logger.LogInformation("ContactSync: OK!");

                    }
                    catch (Exception ex1)
                    {
                        _logger.LogError(ex1, "ContactSync: Error!");
                    }


                    var syncProjectDao = context.GetObject<IAlranorProjectDao>();
                    // This is the main application context, separate from the Alranor context
                    // above. Project services are resolved from it.
                    var mainContext = Spring.Context.Support.ContextRegistry.GetContext();
                    var entityRelationService = mainContext.GetObject<Client.IEntityRelationService>();
                    var projectTypeService = mainContext.GetObject<Module.IProjectTypeService>("ProjectTypeService");
                    var projectService = mainContext.GetObject<Client.IProjectService>();
                    // ProjectSync receives services from the main context together with the
                    // Alranor DAO, so a project cycle needs both contexts to resolve.
                    var projectSync = new ProjectSync(syncProjectDao, setting.MainCategoryId, setting.SecondaryCategoryId, entityRelationService, projectService, projectTypeService);

                    // Projects flow one way from Alranor as well, but unlike contacts, deletions in
                    // Alranor are applied too.
                    var syncProjectConfig = new Sync.SyncConfig
                    {
                        IsEnabled = true,

                        SyncMode = Module.SyncMode.OneWayFromExternal,
                        IsSyncAddFromInfoFlo = false,
                        IsSyncUpdateFromInfoFlo = false,
                        IsSyncDeleteFromInfoFlo = false,

                        IsSyncAddFromExternal = true,
                        IsSyncUpdateFromExternal = true,
                        IsSyncDeleteFromExternal = true,

                    };
                    projectSync.LoadConfig(syncProjectConfig, userId);
                    // Isolated like the contact sync, so a project error still leads to the normal
                    // interval sleep rather than the one-minute retry.
                    try
                    {
                        projectSync.Sync();

                        _logger.LogInformation("ProjectSync: OK!");
                    }
                    catch (Exception ex1)
                    {
                        _logger.LogError(ex1, "ProjectSync: Error!");
                    }


                    // Interval is read as minutes, for example Interval = 15 pauses 15 minutes
                    // after both syncs finish, whether each of them succeeded or failed.
                    System.Threading.Thread.Sleep(TimeSpan.FromMinutes(setting.Interval));

                }
                catch (System.Threading.ThreadAbortException ex)
                {
                    // Without ResetAbort the runtime would raise the abort again at the end of the
                    // catch block; resetting it lets break leave the loop normally.
                    System.Threading.Thread.ResetAbort();
                    _logger.LogError(ex, "AlranorSync Stop");
                    break;
                }
                catch (Exception ex)
                {
                    // Catches everything else thrown in the cycle, such as failures while reading
                    // settings, checking the license, building the context or resolving objects;
                    // it logs and retries after one minute.
                    _logger.LogError(ex, "AlranorSync error");
                    System.Threading.Thread.Sleep(TimeSpan.FromMinutes(1));
                }
            }
        }

        private bool CheckLicense(Guid userId)
        {
            // The license service is resolved from the main application context on every call, not
            // from the Alranor context.
            var service = Spring.Context.Support.ContextRegistry.GetContext().GetObject<License.IUserLicenseService>();
            var userLicense = service.LoadByUserId(userId);
            // A user without any license record is treated the same as one lacking the feature:
            // the loop waits and checks again.
            if (userLicense == null)
            {
                return false;
            }

            // Sync is allowed only when the client license's feature types include
            // EnableAlranorSync.
            return userLicense.ClientLicense.ClientFeatureTypes.Contains(License.ClientFeatureType.EnableAlranorSync);
        }


    }
}
