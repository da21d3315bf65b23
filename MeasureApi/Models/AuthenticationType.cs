namespace MeasureApi.Models;

public enum AuthenticationType
{
    /// <summary>
    /// None is the default value (0) of this enum, so an unset field means no authentication.
    /// </summary>
    None,
    Basic,
    Bearer,
    ApiKey,
    OAuth2,
    /// <summary>
    /// Chamar endpoint de autenticação primeiro para obter um token,
    /// depois injetar na requisição principal via Header ou QueryParam (Pre-Request)
    /// </summary>
    PreRequest
}
