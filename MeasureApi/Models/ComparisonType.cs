namespace MeasureApi.Models;

public enum ComparisonType
{
    /// <summary>
    /// Numbering starts at 1, so a default (0) value matches no comparison.
    /// </summary>
    Equal = 1,
    Bigger = 2,
    BiggerOrEqual = 3,
    Smaller = 4,
    SmallerOrEqual = 5,
    Different = 6,
    Contains = 7,
    NotContains = 8,
    StartsWith = 9,
    EndsWith = 10,
    /// <summary>
    /// Compara diferentes períodos do mesmo mês (ano a ano)
    /// </summary>
    DifferentsMonthsPeriods = 11,
    /// <summary>
    /// Verifica se Campo está entre Valor1 e Valor2 (requer ValorSecundario)
    /// </summary>
    Between = 12,
    /// <summary>
    /// Verifica se Campo NÃO está entre Valor1 e Valor2 (requer ValorSecundario)
    /// </summary>
    NotBetween = 13
}
