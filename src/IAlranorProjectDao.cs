/*
 * Declares project access: a list of ids with update times, one full record by id, Replicate, and
 * a yes/no query keyed by an Alranor client id.
 */
using System.Collections.Generic;

namespace PELDEBEX.ServerCluster.Sync.Alranor
{
    public interface IAlranorProjectDao
    {
        AlranorProject Load(string id);
        IList<AlranorProjectShort> LoadAll();
        AlranorProject Replicate(AlranorProject alranorProject);
        bool HasPropertyByAlranorContactId(string alranorClientId);
    }
}
