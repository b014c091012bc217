/*
 * Maps an AlranorProject record onto the cluster's ProjectLong, either building a new one or
 * refreshing an existing one. Both paths resolve the type id from FileNo and the status id from
 * Active against caller-supplied lists, then share SetExtensionValues to copy the address and lot
 * fields into the extension dictionary. Callers must load the project types and properties first.
 */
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
  /// Builds a fresh project owned by userId. A null record or an empty user id throws before any
  /// lookup runs.
  /// </summary>
  public static ProjectLong AlranorProjectToProject(
    AlranorProject alranorProject,
    Guid userId,
    IList<ProjectType> projectTypes,
    IList<ProjectProperty> projectProperties)
  {
    if (alranorProject == null)
      throw new ArgumentNullException(HiddenStrings.Get(1208));
    if (userId == Guid.Empty)
      throw new ArgumentOutOfRangeException(HiddenStrings.Get(190), HiddenStrings.Get(206));
    string fileNo = alranorProject.FileNo ?? "";
    // FileNo is trimmed before matching a type name, here and on update, so " NB " matches type
    // "NB". No match gives TypeId Guid.Empty.
    Guid typeId = projectTypes.Where(e => StringUtils.EqualsInvariant(e.Name, fileNo.Trim())).Select(e => e.Id).FirstOrDefault();
    // Status matches Active by exact, case-sensitive equality, unlike the type match.
    // SingleOrDefault throws if two State properties share that name, and no match gives
    // Guid.Empty.
    Guid statusId = projectProperties.Where(e => e.PropertyType == ProjectPropertyType.State && e.Name == alranorProject.Active).Select(e => e.Id).SingleOrDefault();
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
        TypeId = typeId,
        Status = statusId
      },
      Extension = new ProjectExtension(),
      OwnerEntity = new PELDEBEX.ServerCluster.Object.Entity(EntityType.User, userId)
    };
    // Runs after the new ProjectExtension exists, so the extension values land in its empty
    // dictionary.
    SetExtensionValues(projectLong, alranorProject);
    return projectLong;
  }

  /// <summary>
  /// Mutates the given instance and returns that same object. OwnerId, the edit flags and the
  /// panels stay as they were.
  /// </summary>
  public static ProjectLong UpdateInfoFloProject(
    AlranorProject alranorProject,
    ProjectLong projectLong,
    IList<ProjectType> projectTypes,
    IList<ProjectProperty> projectProperties)
  {
    if (alranorProject == null)
      throw new ArgumentNullException(HiddenStrings.Get(1208));
    if (projectLong == null)
      throw new ArgumentNullException(HiddenStrings.Get(1418));
    // As on creation, a null FileNo becomes "" and FileNo is trimmed before the comparison.
    Guid typeId = projectTypes.Where(e => StringUtils.EqualsInvariant(e.Name, (alranorProject.FileNo ?? "").Trim())).Select(e => e.Id).FirstOrDefault();
    // Same status rule as on creation: a duplicated State name throws.
    Guid statusId = projectProperties.Where(e => e.PropertyType == ProjectPropertyType.State && e.Name == alranorProject.Active).Select(e => e.Id).SingleOrDefault();
    projectLong.Project.Name = alranorProject.Name;
    projectLong.Project.TicketId = alranorProject.TicketId;
    projectLong.Project.TypeId = typeId;
    projectLong.Project.Status = statusId;
    // A project counted as complete is reopened. For example, 99.995 is within 0.01 of 100 and
    // becomes 0, while 99.98 is left unchanged.
    if (Math.Abs(projectLong.Project.PercentComplete - 100f) < 0.01)
      projectLong.Project.PercentComplete = 0.0f;
    SetExtensionValues(projectLong, alranorProject);
    return projectLong;
  }

  /// <summary>
  /// Overwrites eleven keys, so earlier values under them are replaced. Boro is wrapped in a
  /// one-element list, and the other values are stored as they are.
  /// </summary>
  private static void SetExtensionValues(ProjectLong projectLong, AlranorProject alranorProject)
  {
    IDictionary<string, object> extensions = projectLong.Extension.Extensions;
    extensions[HiddenStrings.Get(1238)] = new List<string>() { alranorProject.Boro };
    extensions[HiddenStrings.Get(1250)] = alranorProject.Block;
    extensions[HiddenStrings.Get(1264)] = alranorProject.Lot;
    extensions[HiddenStrings.Get(1274)] = alranorProject.HighLot;
    extensions[HiddenStrings.Get(1292)] = alranorProject.Applicant;
    extensions[HiddenStrings.Get(1314)] = alranorProject.StreetNumber;
    extensions[HiddenStrings.Get(1342)] = alranorProject.Street;
    extensions[HiddenStrings.Get(1358)] = alranorProject.ZipCode;
    extensions[HiddenStrings.Get(1368)] = alranorProject.TaxClass;
    extensions[HiddenStrings.Get(1388)] = alranorProject.BldgClass;
    extensions[HiddenStrings.Get(318)] = alranorProject.ClientId;
  }
}
}
