/*
 * Checks that the health route of the shared MeasureApiFactory host answers 200 and that its body
 * contains "healthy" in any letter case, because the text is lower-cased first.
 */
using System.Net;

namespace MeasureApi.Tests;

public class HealthTests : IClassFixture<MeasureApiFactory>
{
    private readonly MeasureApiFactory _factory;

    public HealthTests(MeasureApiFactory factory) => _factory = factory;

    [Fact]
    public async Task Health_answers_ok()
    {
        var response = await _factory.CreateClient().GetAsync("/api/cubeprocessor/health");

        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.Contains("healthy", (await response.Content.ReadAsStringAsync()).ToLowerInvariant());
    }
}
