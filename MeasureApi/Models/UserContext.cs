namespace MeasureApi.Models;

/// <summary>
/// The user on whose behalf a request runs, resolved on the server.
/// </summary>
public class UserContext
{
    public string Username { get; set; } = "";
}
