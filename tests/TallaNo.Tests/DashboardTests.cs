/*
 * Integration tests for the dashboard KPIs and for report files, run against the shared TestApp
 * fixture. AdminWithData builds one known data set per test: an accepted local service, an invited
 * service provider, a male customer and one referral. The tests check counts for the default,
 * today and custom windows. They generate CSV and PDF reports, fetch the files from their returned
 * URLs, and check that another admin cannot change or delete them.
 */
using System.Net;

namespace TallaNo.Tests;

[Collection("api")]
public class DashboardTests(TestApp app)
{
    private static readonly HttpClient Web = new();

    /// <summary>
    /// Entity type 2 is the accepted local service and type 1 is the still-invited service
    /// provider; the referral links the local service to the customer.
    /// </summary>
    private async Task<string> AdminWithData()
    {
        var (token, _) = await app.SignedInAdmin();
        var category = await app.AddCategory(token);
        var ls = await app.AcceptedEntity(token, 2, category);
        await app.AddEntity(token, 1, TestApp.NewEmail("sp"), category.Id);
        var customer = await app.AddCustomer(token, "Kpi", 1);
        await app.Send("POST", "/api/refers/entity-to-customer", new { customerId = customer, entitiesIdAddress = new[] { new { id = ls.Id } } }, token);
        return token;
    }

    [Fact]
    public async Task Kpis_count_the_data_within_the_window()
    {
        var token = await AdminWithData();
        var all = (await app.Send("GET", "/api/dashboard/kpis", token: token)).Body["data"];
        Assert.Equal(1, all["customerKPIsDto"]["male"].GetValue<int>());
        // KPI keys are not all camel case; "Requested" and "Total" keep their capitals.
        Assert.Equal(1, all["referralOutboundKPIsDto"]["Requested"].GetValue<int>());
        // The category from AddCategory has two specialties, and the local service has two
        // addresses, hence the two counts of 2.
        Assert.Equal(2, all["categoryKPIsDto"]["totalSpecialties"].GetValue<int>());
        Assert.Equal(2, all["entityLocationsKPIsDto"]["localServiceLocations"].GetValue<int>());
        Assert.Equal(1, all["entityMapKPIsVM"]["serviceProviders"].GetValue<int>());
        Assert.Equal(1, all["entityKPIsDto"]["active"].GetValue<int>());
        Assert.Equal(1, all["spkpIsDto"]["invited"].GetValue<int>());

        // All data was made today, so the today window must give exactly the same JSON as the
        // default window.
        Assert.Equal(all.ToJsonString(), (await app.Send("GET", "/api/dashboard/kpis?type=today", token: token)).Body["data"].ToJsonString());
        // A window from 2020 holds none of the data, so the counts drop to 0.
        var past = (await app.Send("GET", "/api/dashboard/kpis?type=custom&from=2020-01-01&to=2020-12-31", token: token)).Body["data"];
        Assert.Equal(0, past["customerKPIsDto"]["totalCustomers"].GetValue<int>());
        Assert.Equal(0, past["referralOutboundKPIsDto"]["Total"].GetValue<int>());
        Assert.Equal(HttpStatusCode.OK, (await app.Send("GET", "/api/dashboard", token: token)).Status);
    }

    [Fact]
    public async Task Reports_are_generated_listed_renamed_and_deleted()
    {
        var token = await AdminWithData();
        var email = (await app.Send("GET", "/api/auth/me", token: token)).Body["data"]["email"].ToString();
        var from = DateTime.UtcNow.Date.AddDays(-1);
        // The window runs from yesterday to tomorrow so it covers today; format is a comma list
        // that yields one file per format.
        var request = new { from, to = from.AddDays(2), format = "csv,pdf", reportTypes = new[] { 1, 3 } };
        var report = (await app.Send("POST", "/api/dashboard/GenerateReport", request, token)).Body;
        var files = report["data"].AsArray().ToDictionary(f => f["fileFormat"].ToString(), f => f["url"].ToString());

        var csv = await Web.GetStringAsync(files["csv"]);
        // Report types 1 and 3 produce the Customers and Outbound sections; the mail lists the
        // same sections.
        Assert.Contains("Customers,Male,1", csv);
        Assert.Contains("Outbound,Requested,1", csv);
        var pdf = await Web.GetByteArrayAsync(files["pdf"]);
        // A PDF starts with the %PDF header, and at least one page object must be present.
        Assert.Equal("%PDF", System.Text.Encoding.ASCII.GetString(pdf[..4]));
        Assert.Contains("/Type /Page", System.Text.Encoding.Latin1.GetString(pdf));
        var pdfAgain = (await app.Send("POST", "/api/dashboard/GenerateReport", request with { format = "pdf" }, token)).Body["data"][0]["url"].ToString();
        // Query strings are cut off because signed URLs differ anyway; the storage paths must
        // still differ, so a new report does not overwrite the old file.
        Assert.NotEqual(files["pdf"].Split('?')[0], pdfAgain.Split('?')[0]);
        Assert.Contains("Customers, Outbound", (await TestApp.Mail(email, report["fileName"].ToString()))["html"].ToString());
        Assert.Equal(HttpStatusCode.BadRequest, (await app.Send("POST", "/api/dashboard/GenerateReport", request with { format = "xml" }, token)).Status);
        // An unknown format or missing report types are refused with 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await app.Send("POST", "/api/dashboard/GenerateReport", request with { reportTypes = (int[])null }, token)).Status);

        var listed = (await app.Send("GET", "/api/dashboard/GetReports?searchTerm=Referral_Report", token: token)).Body["data"]["data"].AsArray()
            .Single(r => r["files"].AsArray().Count == 2);
        var id = listed["id"].ToString();
        Assert.Equal(HttpStatusCode.OK, (await app.Send("PUT", "/api/dashboard/UpdateReportName", new { id, name = "Quarter one" }, token)).Status);
        Assert.Equal(id, (await app.Send("GET", "/api/dashboard/GetReports?searchTerm=quarter", token: token)).Body["data"]["data"][0]["id"].ToString());

        var (other, _) = await app.SignedInAdmin();
        // Another admin gets 404 for both delete and rename, so the report's existence is not
        // revealed.
        Assert.Equal(HttpStatusCode.NotFound, (await app.Send("DELETE", $"/api/dashboard/DeleteReport?id={id}", token: other)).Status);
        Assert.Equal(HttpStatusCode.NotFound, (await app.Send("PUT", "/api/dashboard/UpdateReportName", new { id, name = "Mine" }, other)).Status);
        Assert.Equal(HttpStatusCode.OK, (await app.Send("DELETE", $"/api/dashboard/DeleteReport?id={id}", token: token)).Status);
        // After the owner deletes it, the renamed report no longer appears in the search.
        Assert.Equal(0, (await app.Send("GET", "/api/dashboard/GetReports?searchTerm=quarter", token: token)).Body["data"]["totalCount"].GetValue<int>());
    }
}
