/*
 * Exposes one shared constant, ViewDataId, for use as a view-data key.
 */
namespace Application.Common.Umbraco.Models.Cms;

public class IMasterModel {
  public static readonly string ViewDataId = "MasterModel";
}
