namespace MeasureApi.Services.GoogleSheets;

/// <summary>
/// Resultado da leitura de dados de uma aba do Google Sheets
/// </summary>
public class GoogleSheetsReadResult
{
    /// <summary>
    /// Indica se a operação foi bem-sucedida
    /// </summary>
    public bool Success { get; set; }
    
    /// <summary>
    /// Mensagem de erro (null se Success = true)
    /// </summary>
    public string? Error { get; set; }
    
    /// <summary>
    /// Campos normalizados (nomes em inglês estilo snake_case)
    /// </summary>
    public List<string> Fields { get; set; } = new();
    
    /// <summary>
    /// Linhas de dados (cada linha é uma lista de valores na ordem dos Fields)
    /// </summary>
    public List<List<object?>> Rows { get; set; } = new();
    
    /// <summary>
    /// Indica se o resultado veio do cache
    /// </summary>
    public bool FromCache { get; set; }
}
