/*
 * Links a local field to a field of the related cube by id.
 */
namespace MeasureApi.Models;

public class RelationshipJoinInfo
{
    public int RelatedCubeId { get; set; }
    public string LocalFieldName { get; set; } = string.Empty;
    public string RelatedFieldName { get; set; } = string.Empty;
}
