using System.Collections.Generic;
using MeasureApi.Models;

namespace MeasureApi.Services.Processing
{
    /// <summary>
    /// Representa o resultado de processamento de uma linha de dados
    /// </summary>
    public class RowProcessResult
    {
        /// <summary>
        /// Dicionário com os campos e valores processados para esta linha
        /// </summary>
        public Dictionary<string, object?> Item { get; set; } = new Dictionary<string, object?>();

        /// <summary>
        /// Lista de erros ocorridos durante o processamento desta linha
        /// </summary>
        public List<FormulaErrorDto> Errors { get; set; } = new List<FormulaErrorDto>();
    }
}
