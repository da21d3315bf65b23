namespace MeasureApi.Services.Api;

/// <summary>
/// Resolve variáveis de runtime em cadeias ou no valor das entradas de headers/query de requisição.
///
/// Prioridade por nome (único lugar que deve conhecer a ordem): runtime explícito &gt; @pr_ &gt; profile &gt; data.
///
/// Sintaxe: variáveis de curto do profile/data (optional)[@]nome
/// [@] segue o prefixo: @nome = runtime map; {profile}@nome / {data}@nome = store na chave; sem @ prefixado na string usa optional quando true ({profile}nome / {data}nome).
///
/// Variáveis em URL e body não interpolam prefixo {data}/{profile} explícito; nesse caso ficam inalteradas (string literal do delimitador).
/// </summary>
public interface IRequestRuntimeVariableInterpolator
{
    /// <summary>
    /// Texto com <c>{profile}</c>, <c>{data}</c>, <c>@nome</c> e resultados <c>@pr_</c>.
    /// </summary>
    /// <param name="instant">Referência temporal para <c>@today</c>, <c>@today-2d</c>, etc. (padrão <see cref="DateTimeOffset.UtcNow"/>).</param>
    /// <param name="runtimeVariables">Chave/valor de runtime para <c>@nome</c> — mesmo mapa de query encaminhado ao dataCube.</param>
    /// <param name="temporaryExecutionKey">Quando preenchido (testes efémeros como o PreRequest), lê/escreve na estrutura desta chave nos stores.</param>
    string Resolve(
        string input,
        DateTimeOffset? instant = null,
        IReadOnlyDictionary<string, string>? runtimeVariables = null,
        string? temporaryExecutionKey = null);

    /// <summary>
    /// Constrói um dicionário de headers resolvidos.
    /// Os valores consultam store, runtime e <paramref name="instant"/>.
    /// </summary>
    Dictionary<string, string> ResolveDictionary(
        IEnumerable<KeyValuePair<string, string>> source,
        DateTimeOffset? instant = null,
        IReadOnlyDictionary<string, string>? runtimeVariables = null,
        string? temporaryExecutionKey = null);
}
