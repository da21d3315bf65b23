using Newtonsoft.Json;
using KeyValueList = System.Collections.Generic.List<MeasureApi.Models.KeyValueDto>;
using System.Text.Json.Serialization;

namespace MeasureApi.Models;

/// <summary>
/// Requisição para buscar dados de múltiplos cubos e enviar para o BI Studio.
/// Este endpoint aceita múltiplos cubos em uma única requisição, cada um com
/// sua própria configuração de perfil de conexão.
/// </summary>
public class SendCubeDataRequest
{
    /// <summary>
    /// Lista de cubos a serem processados.
    /// </summary>
    [Newtonsoft.Json.JsonProperty("cubes")]
    [System.Text.Json.Serialization.JsonPropertyName("cubes")]
    public List<CubeToSendDto> Cubes { get; set; } = new();

    /// <summary>
    /// Token de autenticação para chamar a API destino.
    /// </summary>
    [Newtonsoft.Json.JsonProperty("authToken")]
    [System.Text.Json.Serialization.JsonPropertyName("authToken")]
    public string AuthToken { get; set; } = "";

    /// <summary>
    /// URL base da API destino.
    /// </summary>
    [Newtonsoft.Json.JsonProperty("baseUrl")]
    [System.Text.Json.Serialization.JsonPropertyName("baseUrl")]
    public string BaseUrl { get; set; } = "";

    /// <summary>
    /// Indica se esta requisição foi disparada por um agendamento automático (Cloud Scheduler).
    /// Usado para atualizar o status dos cubos na API destino.
    /// </summary>
    [Newtonsoft.Json.JsonProperty("isScheduled")]
    [System.Text.Json.Serialization.JsonPropertyName("isScheduled")]
    public bool IsScheduled { get; set; }

    /// <summary>
    /// Configuração do BI Studio para instâncias hosteadas em rede privada.
    /// Só é enviada quando a organização é roteada para a instância dedicada.
    /// </summary>
    [Newtonsoft.Json.JsonProperty("apiConfig")]
    [System.Text.Json.Serialization.JsonPropertyName("apiConfig")]
    public ApiConfig? ApiConfig { get; set; }
}

/// <summary>
/// DTO representando um cubo a ser processado com suas configurações.
/// </summary>
public class CubeToSendDto
{
    /// <summary>
    /// Informações do cubo (inclui GatewayUrl, Query, TokenApi, etc.).
    /// </summary>
    [Newtonsoft.Json.JsonProperty("cube")]
    [System.Text.Json.Serialization.JsonPropertyName("cube")]
    public CubeDto Cube { get; set; } = null!;

    /// <summary>
    /// ID do projeto ao qual o cubo pertence.
    /// </summary>
    [Newtonsoft.Json.JsonProperty("projectId")]
    [System.Text.Json.Serialization.JsonPropertyName("projectId")]
    public int ProjectId { get; set; }

    /// <summary>
    /// Configuração de conexão do perfil (pode vir diretamente ou via gateway).
    /// </summary>
    [Newtonsoft.Json.JsonProperty("profile")]
    [System.Text.Json.Serialization.JsonPropertyName("profile")]
    public ProfileConnectionConfig Profile { get; set; } = null!;

    /// <summary>
    /// Opções complementares do cubo (identificação da organização destino).
    /// </summary>
    [Newtonsoft.Json.JsonProperty("integrationOptions")]
    [System.Text.Json.Serialization.JsonPropertyName("integrationOptions")]
    public IntegrationOptions? IntegrationOptions { get; set; }

    /// <summary>
    /// Variáveis de runtime que sobrescrevem o Query do cubo no momento do processamento.
    /// Use {{Chave}} ou {{chave}} no Query — a busca é case-insensitive, útil para preservar
    /// strings grandes (ex: JSON-RPC com vários Id's) sem estourar o MaxLength do varchar(8000).
    /// </summary>
    [Newtonsoft.Json.JsonProperty("runtimeVariables")]
    [System.Text.Json.Serialization.JsonPropertyName("runtimeVariables")]
    public Dictionary<string, string>? RuntimeVariables { get; set; }

    /// <summary>
    /// Tokens OAuth2 do Google Sheets desencriptados (para refresh no motor de execução).
    /// </summary>
    [Newtonsoft.Json.JsonProperty("googleSheetsTokens")]
    [System.Text.Json.Serialization.JsonPropertyName("googleSheetsTokens")]
    public GoogleSheetsTokens? GoogleSheetsTokens { get; set; }

    /// <summary>
    /// Cubos relacionados deste cubo que precisam ser combinados via JOIN em memória.
    /// Key: RelatedCubeName, Value: dados do cubo relacionado com configuração de fonte.
    /// Este campo é opcional e retrocompatível — se null ou vazio, o comportamento anterior é mantido.
    /// </summary>
    [Newtonsoft.Json.JsonProperty("cubesWithRelationship")]
    [System.Text.Json.Serialization.JsonPropertyName("cubesWithRelationship")]
    public Dictionary<string, RelationshipCubeWithProfile>? CubesWithRelationship { get; set; }
}

#region Response Models

/// <summary>
/// Resposta do endpoint send-cube-data.
/// </summary>
public class SendCubeDataResponse
{
    /// <summary>
    /// When Success is false, Error holds the reason. Per-cube outcomes are reported separately in
    /// Results.
    /// </summary>
    [Newtonsoft.Json.JsonProperty("success")]
    [System.Text.Json.Serialization.JsonPropertyName("success")]
    public bool Success { get; set; }

    [Newtonsoft.Json.JsonProperty("error")]
    [System.Text.Json.Serialization.JsonPropertyName("error")]
    public string? Error { get; set; }

    /// <summary>
    /// Null when no per-cube results were produced, for example when the request failed before any
    /// cube was processed.
    /// </summary>
    [Newtonsoft.Json.JsonProperty("results")]
    [System.Text.Json.Serialization.JsonPropertyName("results")]
    public List<CubeSendResult>? Results { get; set; }

    /// <summary>
    /// Wall-clock time for the whole request in milliseconds. It can differ from the sum of the
    /// per-cube ProcessingTimeMs values.
    /// </summary>
    [Newtonsoft.Json.JsonProperty("totalTimeMs")]
    [System.Text.Json.Serialization.JsonPropertyName("totalTimeMs")]
    public double TotalTimeMs { get; set; }
}

/// <summary>
/// Resultado do processamento de um cubo individual.
/// </summary>
public class CubeSendResult
{
    /// <summary>
    /// One entry per processed cube. Its own Success flag is independent of the top-level Success
    /// flag.
    /// </summary>
    [Newtonsoft.Json.JsonProperty("cubeId")]
    [System.Text.Json.Serialization.JsonPropertyName("cubeId")]
    public int CubeId { get; set; }

    [Newtonsoft.Json.JsonProperty("cubeName")]
    [System.Text.Json.Serialization.JsonPropertyName("cubeName")]
    public string? CubeName { get; set; }

    /// <summary>
    /// Identifies the organization that the cube's data was sent for.
    /// </summary>
    [Newtonsoft.Json.JsonProperty("companyId")]
    [System.Text.Json.Serialization.JsonPropertyName("companyId")]
    public int CompanyId { get; set; }

    [Newtonsoft.Json.JsonProperty("success")]
    [System.Text.Json.Serialization.JsonPropertyName("success")]
    public bool Success { get; set; }

    [Newtonsoft.Json.JsonProperty("error")]
    [System.Text.Json.Serialization.JsonPropertyName("error")]
    public string? Error { get; set; }

    /// <summary>
    /// Number of rows produced for this cube. It is 0 when the cube failed or returned no data.
    /// </summary>
    [Newtonsoft.Json.JsonProperty("rowCount")]
    [System.Text.Json.Serialization.JsonPropertyName("rowCount")]
    public int RowCount { get; set; }

    /// <summary>
    /// Measured per cube in milliseconds.
    /// </summary>
    [Newtonsoft.Json.JsonProperty("processingTimeMs")]
    [System.Text.Json.Serialization.JsonPropertyName("processingTimeMs")]
    public double ProcessingTimeMs { get; set; }
}

/// <summary>
/// Metadados operacionais associados ao cubo na organização destino.
/// </summary>
public class IntegrationOptions
{
    /// <summary>
    /// ID da organização proprietária (injetado automaticamente como query param companyId na chamada destino).
    /// </summary>
    [Newtonsoft.Json.JsonProperty("companyId")]
    [System.Text.Json.Serialization.JsonPropertyName("companyId")]
    public int CompanyId { get; set; }

    /// <summary>
    /// CNPJ da organização extraído do connection string do gateway (campo [cnpj]).
    /// Usado para identificação cross-referencia com instâncias BI Studio hosteadas em rede privada.
    /// </summary>
    [Newtonsoft.Json.JsonProperty("cnpj")]
    [System.Text.Json.Serialization.JsonPropertyName("cnpj")]
    public string? Cnpj { get; set; }

    /// <summary>
    /// ID externo da organização (campo id_externo) — identificador alternativo de alto-nível
    /// fornecido pelo cliente para cross-referencia com instâncias BI Studio hosteadas em rede privada.
    /// </summary>
    [Newtonsoft.Json.JsonProperty("externalId")]
    [System.Text.Json.Serialization.JsonPropertyName("externalId")]
    public string? ExternalId { get; set; }

    /// <summary>
    /// Nome da organização (campo fantasia, com fallback para nome do companyId lookup).
    /// Usado para identificação cross-referencia com instâncias BI Studio hosteadas em rede privada.
    /// </summary>
    [Newtonsoft.Json.JsonProperty("companyName")]
    [System.Text.Json.Serialization.JsonPropertyName("companyName")]
    public string? CompanyName { get; set; }
}

#endregion
