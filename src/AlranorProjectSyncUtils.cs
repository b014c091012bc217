using System;
using System.Collections.Generic;
using System.Linq;
using PELDEBEX.ServerCluster.Client;
using PELDEBEX.ServerCluster.Entity;
using PELDEBEX.ServerCluster.Extension;
using PELDEBEX.ServerCluster.Module;
using PELDEBEX.ServerCluster.Object;
using PELDEBEX.Utils.Common;

namespace PELDEBEX.ServerCluster.Sync.Alranor
{
public class AlranorProjectSyncUtils
{
  /// <summary>
  /// Builds a new project owned by userId; userId must not be Guid.Empty.
  /// </summary>
  public static ProjectLong AlranorProjectToProject(
    AlranorProject alranorProject,
    Guid userId,
    IList<ProjectType> projectTypes,
    IList<ProjectProperty> projectProperties)
  {
    if (alranorProject == null)
      throw new ArgumentNullException(l2vD8Fitdl8qSVEp19.mEqmoE9UxRmX9ogcto.qZdWvqGMnV(1208));
    if (userId == Guid.Empty)
      throw new ArgumentOutOfRangeException(l2vD8Fitdl8qSVEp19.mEqmoE9UxRmX9ogcto.qZdWvqGMnV(190), l2vD8Fitdl8qSVEp19.mEqmoE9UxRmX9ogcto.qZdWvqGMnV(206));
    string fileNo = alranorProject.FileNo ?? "";
    // FileNo is trimmed before matching a type name, here and on update, so " NB " matches type
    // "NB". No match gives TypeId Guid.Empty.
    Guid guid = ((IEnumerable<ProjectType>) projectTypes).Where<ProjectType>((Func<ProjectType, bool>) (e => StringUtils.EqualsInvariant(e.Name, fileNo.Trim()))).Select<ProjectType, Guid>((Func<ProjectType, Guid>) (e => e.Id)).FirstOrDefault<Guid>();
    // SingleOrDefault throws if two State properties share the same name; no match leaves Status
    // as Guid.Empty.
    Guid id = ((IEnumerable<ProjectProperty>) projectProperties).Where<ProjectProperty>((Func<ProjectProperty, bool>) (e => e.PropertyType == ProjectPropertyType.State && e.Name == alranorProject.Active)).Select<ProjectProperty, Guid>((Func<ProjectProperty, Guid>) (e => e.Id)).SingleOrDefault<Guid>();
    ProjectLong projectLong = new ProjectLong()
    {
      Project = new PELDEBEX.ServerCluster.Entity.Project()
      {
        Name = alranorProject.Name,
        OwnerId = userId,
        TicketId = alranorProject.TicketId,
        AllowEditAll = true,
        AllowEditStatus = false,
        AllowEditPercentComplete = false,
        AllowItemPanels = (ItemPanel) byte.MaxValue,
        TypeId = guid,
        Status = id
      },
      Extension = new ProjectExtension(),
      OwnerEntity = new PELDEBEX.ServerCluster.Object.Entity(EntityType.User, userId)
    };
    AlranorProjectSyncUtils.SetExtensionValues(projectLong, alranorProject);
    return projectLong;
  }

  /// <summary>
  /// Mutates and returns the same instance; owner and edit permissions set at creation are left
  /// unchanged.
  /// </summary>
  public static ProjectLong UpdateInfoFloProject(
    AlranorProject alranorProject,
    ProjectLong projectLong,
    IList<ProjectType> projectTypes,
    IList<ProjectProperty> projectProperties)
  {
    if (alranorProject == null)
      throw new ArgumentNullException(l2vD8Fitdl8qSVEp19.mEqmoE9UxRmX9ogcto.qZdWvqGMnV(1208));
    if (projectLong == null)
      throw new ArgumentNullException(l2vD8Fitdl8qSVEp19.mEqmoE9UxRmX9ogcto.qZdWvqGMnV(1418));
    // As on creation, a null FileNo becomes "" and FileNo is trimmed before the comparison.
    Guid guid = ((IEnumerable<ProjectType>) projectTypes).Where<ProjectType>((Func<ProjectType, bool>) (e => StringUtils.EqualsInvariant(e.Name, (alranorProject.FileNo ?? "").Trim()))).Select<ProjectType, Guid>((Func<ProjectType, Guid>) (e => e.Id)).FirstOrDefault<Guid>();
    // Same lookup as on creation: duplicates throw, a missing state yields Guid.Empty.
    Guid id = ((IEnumerable<ProjectProperty>) projectProperties).Where<ProjectProperty>((Func<ProjectProperty, bool>) (e => e.PropertyType == ProjectPropertyType.State && e.Name == alranorProject.Active)).Select<ProjectProperty, Guid>((Func<ProjectProperty, Guid>) (e => e.Id)).SingleOrDefault<Guid>();
    projectLong.Project.Name = alranorProject.Name;
    projectLong.Project.TicketId = alranorProject.TicketId;
    projectLong.Project.TypeId = guid;
    projectLong.Project.Status = id;
    // Treats a project within 0.01 of 100 percent as completed and resets it to 0 so a re-synced
    // project reopens; the tolerance absorbs float rounding, e.g. 99.995 counts as complete.
    if (Math.Abs(projectLong.Project.PercentComplete - 100f) < 0.01)
      projectLong.Project.PercentComplete = 0.0f;
    AlranorProjectSyncUtils.SetExtensionValues(projectLong, alranorProject);
    return projectLong;
  }

  /// <summary>
  /// Overwrites every key on each call, so updates replace all property details, null values
  /// included.
  /// </summary>
  private static void SetExtensionValues(ProjectLong projectLong, AlranorProject alranorProject)
  {
    IDictionary<string, object> extensions = (IDictionary<string, object>) ((ObjectExtension) projectLong.Extension).Extensions;
    // Borough is stored as a one-element list, unlike the scalar values below; readers must expect
    // a list.
    extensions[l2vD8Fitdl8qSVEp19.mEqmoE9UxRmX9ogcto.qZdWvqGMnV(1238)] = (object) new List<string>() { alranorProject.Boro };
    extensions[l2vD8Fitdl8qSVEp19.mEqmoE9UxRmX9ogcto.qZdWvqGMnV(1250)] = (object) alranorProject.Block;
    extensions[l2vD8Fitdl8qSVEp19.mEqmoE9UxRmX9ogcto.qZdWvqGMnV(1264)] = (object) alranorProject.Lot;
    extensions[l2vD8Fitdl8qSVEp19.mEqmoE9UxRmX9ogcto.qZdWvqGMnV(1274)] = (object) alranorProject.HighLot;
    extensions[l2vD8Fitdl8qSVEp19.mEqmoE9UxRmX9ogcto.qZdWvqGMnV(1292)] = (object) alranorProject.Applicant;
    extensions[l2vD8Fitdl8qSVEp19.mEqmoE9UxRmX9ogcto.qZdWvqGMnV(1314)] = (object) alranorProject.StreetNumber;
    extensions[l2vD8Fitdl8qSVEp19.mEqmoE9UxRmX9ogcto.qZdWvqGMnV(1342)] = (object) alranorProject.Street;
    extensions[l2vD8Fitdl8qSVEp19.mEqmoE9UxRmX9ogcto.qZdWvqGMnV(1358)] = (object) alranorProject.ZipCode;
    extensions[l2vD8Fitdl8qSVEp19.mEqmoE9UxRmX9ogcto.qZdWvqGMnV(1368)] = (object) alranorProject.TaxClass;
    extensions[l2vD8Fitdl8qSVEp19.mEqmoE9UxRmX9ogcto.qZdWvqGMnV(1388)] = (object) alranorProject.BldgClass;
    extensions[l2vD8Fitdl8qSVEp19.mEqmoE9UxRmX9ogcto.qZdWvqGMnV(318)] = (object) alranorProject.ClientId;
  }
}
}
