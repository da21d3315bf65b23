using MeasureApi.Models;

namespace MeasureApi.Services;

/// <summary>
/// Resolves the calling user: the authenticated identity when the host has one, else the user
/// this local service runs as.
/// </summary>
public class SecurityContextResolver
{
    public SecurityContextResolver(IConfiguration configuration)
    {
    }

    public UserContext ResolveFromHttpContext(HttpContext httpContext)
    {
        var username = httpContext.User.Identity?.Name;
        return new UserContext { Username = string.IsNullOrWhiteSpace(username) ? Environment.UserName : username };
    }
}
