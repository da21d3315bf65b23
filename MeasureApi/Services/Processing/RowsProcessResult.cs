using System.Collections.Generic;
using MeasureApi.Models;

namespace MeasureApi.Services.Processing
{
    /// <summary>
    /// Representa o resultado de processamento de múltiplas linhas de dados
    /// </summary>
    public class RowsProcessResult
    {
        /// <summary>
        /// Lista de linhas processadas, onde cada linha é um dicionário de campo-valor
        /// </summary>
        public List<Dictionary<string, object?>> Rows { get; set; } = new List<Dictionary<string, object?>>();

        /// <summary>
        /// Lista de erros ocorridos durante o processamento
        /// </summary>
        public List<FormulaErrorDto> Errors { get; set; } = new List<FormulaErrorDto>();
    }
}
