namespace MeasureApi.Models;

/// <summary>
/// Member names match the standard HTTP verbs, so the name can be used directly as the request
/// method string.
/// </summary>
public enum ApiHttpMethod
{
    /// <summary>
    /// GET - Retrieve data from the server
    /// </summary>
    GET,

    /// <summary>
    /// POST - Send data to the server to create a new resource
    /// </summary>
    POST,

    /// <summary>
    /// PUT - Update or replace a resource on the server
    /// </summary>
    PUT,

    /// <summary>
    /// DELETE - Remove a resource from the server
    /// </summary>
    DELETE,

    /// <summary>
    /// PATCH - Apply partial modifications to a resource
    /// </summary>
    PATCH,

    /// <summary>
    /// HEAD - Similar to GET but without body in response
    /// </summary>
    HEAD,

    /// <summary>
    /// OPTIONS - Describe communication options for the target resource
    /// </summary>
    OPTIONS
}
