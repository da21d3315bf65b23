/*
 * Keyed by related cube id: that cube's raw rows, and its join field pairs.
 */
namespace MeasureApi.Models;


public class RelationshipProcessResult
{
    public Dictionary<int, List<Dictionary<string, object?>>> RawDataByRelatedCubeId { get; set; } = new();
    public Dictionary<int, List<RelationshipJoinInfo>> JoinInfoByRelatedCubeId { get; set; } = new();
}
