/*
 * Declares contact access: a list of ids with update times, one full record by id, and Replicate,
 * which takes a record and returns one.
 */
using System.Collections.Generic;

namespace PELDEBEX.ServerCluster.Sync.Alranor
{
    public interface IAlranorContactDao
    {
        AlranorContact Load(string id);
        IList<AlranorContactShort> LoadAll();
        AlranorContact Replicate(AlranorContact obj);
    }
}
