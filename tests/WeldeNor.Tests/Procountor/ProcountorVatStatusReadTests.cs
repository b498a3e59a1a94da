/*
 * Checks that refreshing the VAT status config against a faked API reads the status list, records
 * which endpoints were asked, and stores the chosen domestic, EU and import ids with the kept
 * statuses under the current environment key. UserSettingsDirectory puts the stored config in a
 * throwaway folder.
 */
using WeldeNor.Procountor;
using WeldeNor.Tests.Settings;

namespace WeldeNor.Tests.Procountor;

/// <summary>The VAT statuses are stored under the environment that the settings name.</summary>
[Collection(UserSettingsCollection.Name)]
public class ProcountorVatStatusReadTests
{
    [Fact]
    public async Task Vat_statuses_are_read_from_the_first_endpoint_that_has_them_and_stored_for_the_environment()
    {
        using var settings = new UserSettingsDirectory();
        // Only /api/vats is given an answer. The asserted call list shows that /api/vats/default
        // is asked first and that the statuses come from the fallback.
        var api = new FakeProcountor().On(HttpMethod.Get, "/api/vats", """
            {"vatStatuses":[{"vatStatus":1,"name":"Domestic","description":"Kotimaa"},{"vatStatus":6,"name":"EU 0 % (product)"},
                            {"vatStatus":107,"name":"EU 25,5% (service)"},{"vatStatus":3,"name":"Outside of the EU"},
                            {"vatStatus":9,"name":"Domestic sales","purchase":false}]}
            """);
        var http = new HttpClient(api);

        var (ok, message) = await ProcountorSessionService.RefreshVatStatusConfigAsync(http, FakeProcountor.Auth(http, ProcountorEnvironment.DefaultBaseUrl));

        Assert.True(ok, message);
        Assert.Null(message);
        Assert.Equal(["/api/vats/default", "/api/vats"], api.Calls.Where(c => c.Method == HttpMethod.Get).Select(c => c.PathAndQuery));
        var stored = ProcountorVatStatusConfigProvider.Load(ProcountorEnvironment.GetCurrentEnvironmentKey());
        // Status 9, marked purchase false, is not among the stored statuses, and the EU id is 107
        // even though 6 is listed earlier. The kept statuses keep the order of the answer.
        Assert.Equal((1, 107, 3), (stored.DomesticVatStatusId, stored.EuVatStatusId, stored.ImportVatStatusId));
        Assert.Equal([1, 6, 107, 3], stored.Statuses.Select(s => s.Id));
    }
}
