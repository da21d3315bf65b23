using MeasureApi.Models;

namespace MeasureApi.Services.Processing;

public interface IRelationshipJoiner
{
    /// <summary>
    /// Processa os campos de relacionamento, verificando duplicatas e criando objetos para campos sem dependência.
    /// </summary>
    Dictionary<int, List<RelationshipJoinInfo>> ProcessRelationships(
        List<CubeFieldDto> fields,
        Dictionary<string, RelationshipCubeWithProfile> cubesWithRelationship);
    
    /// <summary>
    /// Combina os dados do cubo principal com os dados relacionados.
    /// Suporta relacionamentos do mesmo cubo (origem = destino) e de cubos diferentes.
    /// </summary>
    List<Dictionary<string, object?>> JoinCubeData(
        List<Dictionary<string, object?>> cubeRawData,
        Dictionary<int, List<Dictionary<string, object?>>> rawDataFromRelationship,
        Dictionary<int, List<RelationshipJoinInfo>> relationshipFieldsMap);
}
