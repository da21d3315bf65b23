using System.Collections.Generic;
using MeasureApi.Models;

namespace MeasureApi.Services.Processing
{
    /// <summary>
    /// Classe que representa o resultado de processamento da medida
    /// </summary>
    public class MeasureProcessResult
    {
        /// <summary>
        /// Dados processados da medida
        /// </summary>
        public List<MeasureDataDto> Data { get; set; } = new List<MeasureDataDto>();

        /// <summary>
        /// Lista de avisos/erros do processamento (fórmulas que falharam, campos faltantes, etc)
        /// Estes avisos não impedem a API de retornar os dados, mas são informados para diagnóstico
        /// </summary>
        public List<ProcessingWarningDto> Warnings { get; set; } = new List<ProcessingWarningDto>();
    }
}
