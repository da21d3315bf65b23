namespace MeasureApi.Services.Api;

/// <summary>
/// Resolve campos credenciais e de autenticação em um perfil temporario carregado pelo BiStudio.
/// </summary>
public interface ITemporaryExecutionProfileResolver
{
    /// <summary>
    /// Decifra cada campo sensível listado na política de segurança para o ambiente,
    /// marcando os campos como texto puro na política de saída.
    /// </summary>
    MeasureApi.Models.ProfileConnectionConfig DecryptProfile(MeasureApi.Models.ProfileConnectionConfig profile);
}
