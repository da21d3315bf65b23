namespace MeasureApi.Services.Api;

/// <summary>
/// Extrai nomes de campos JSONPath a partir do corpo JSON de uma resposta HTTP.
/// </summary>
public interface IApiResponseFieldExtractor
{
    /// <summary>
    /// Extrai campos do JSON usando o caminho fornecido (ex.: "items[0]").
    ///
    /// - Objeto de topo: fields são as chaves de primeiro nível.
    /// - Array de topo: lê o item em <c>responseStructure</c> (padrão 0) e extrai campos desse objeto.
    ///   A propriedade de configuração <c>path</c> não é usada para selecionar campo nem para descer na estrutura.
    ///
    /// type: Id | Date | Value | Values | Category | Items
    /// valueType: null para Id/Date
    /// </summary>
    List<ApiExtractedFieldDto> ExtractFields(object responseBody, string extractionPath);
}
