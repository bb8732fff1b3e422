/*
 * Runs the program in-process for the API tests. The constructor drops the test database before
 * the host is first built. Send carries HTTP calls through one lazily created client, and the
 * helpers chain those calls into multi-step setups. A typical chain registers an admin, reads the
 * verification e-mail from the outbox folder, verifies and logs in, then adds categories, entities
 * and customers with that token. Mail and Until poll with fixed delays, while Scheduled and
 * Trigger reach into the host's Hangfire storage to find and requeue delayed jobs.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Data;
using Hangfire;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace TallaNo.Tests;

/// <summary>
/// Shares one TestApp instance across the test classes in the "api" collection, so the database is
/// dropped once per run and those classes do not run in parallel with each other.
/// </summary>
[CollectionDefinition("api")]
public class ApiCollection : ICollectionFixture<TestApp> { }

/// <summary>
/// The program on a test database recreated per run, with the stand-ins that run.sh starts;
/// background jobs run in its own Hangfire server.
/// </summary>
public class TestApp : WebApplicationFactory<Program>
{
    public const string Password = "Secret#123";
    private static readonly string Outbox = Path.Combine(Root(), "stubs", "outbox");
    private HttpClient client;

    public TestApp()
    {
        var connection = "Host=localhost;Port=5432;Database=tallano_test;Username=postgres;Password=postgres";
        // Set as an environment variable so the host, built later by the factory, reads it through
        // configuration as ConnectionStrings:DefaultConnection; the double underscore maps to the
        // colon separator.
        Environment.SetEnvironmentVariable("ConnectionStrings__DefaultConnection", connection);
        using var db = new AppDbContext(new DbContextOptionsBuilder<AppDbContext>().UseNpgsql(connection).Options);
        // Dropping the database here, before the host is first built, gives each run an empty
        // database.
        db.Database.EnsureDeleted();
    }

    private static string Root()
    {
        // Walks up from the test binary folder to the first ancestor that holds a "stubs"
        // directory; if no ancestor has one, dir becomes null and the loop throws.
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!Directory.Exists(Path.Combine(dir.FullName, "stubs"))) dir = dir.Parent;
        return dir.FullName;
    }

    public T Db<T>(Func<AppDbContext, T> query)
    {
        // A fresh scope per call gives the query its own scoped context that sees what the API has
        // committed; results must be materialized inside the func, because the context is disposed
        // with the scope.
        using var scope = Services.CreateScope();
        return query(scope.ServiceProvider.GetRequiredService<AppDbContext>());
    }

    public async Task<(HttpStatusCode Status, JsonNode Body)> Send(string method, string url, object body = null, string token = null, string userAgent = null)
    {
        // Created on first use, because CreateClient starts the host; later calls reuse the same
        // client.
        client ??= CreateClient();
        // Ready-made HttpContent, such as a multipart form, passes through unchanged; any other
        // non-null object is serialized as JSON.
        var request = new HttpRequestMessage(new HttpMethod(method), url)
        {
            Content = body as HttpContent ?? (body == null ? null : JsonContent.Create(body))
        };
        if (token != null) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        if (userAgent != null) request.Headers.UserAgent.ParseAdd(userAgent);
        var response = await client.SendAsync(request);
        var text = await response.Content.ReadAsStringAsync();
        // Bodies starting with { or [ are parsed as JSON; anything else, including an empty body,
        // comes back as a JSON string value.
        return (response.StatusCode, text.StartsWith('{') || text.StartsWith('[') ? JsonNode.Parse(text) : JsonValue.Create(text));
    }

    /// <summary>Waits for the count-th e-mail to an address (optionally with a subject) in the stand-in's outbox.</summary>
    public static async Task<JsonNode> Mail(string to, string subject = null, int count = 1)
    {
        // Polls up to 120 times at 250 ms, about 30 seconds, before giving up.
        for (var i = 0; i < 120; i++)
        {
            // Files are re-read and sorted by name on each pass, and only the first recipient is
            // compared.
            var mails = (Directory.Exists(Outbox) ? Directory.GetFiles(Outbox).Order() : Enumerable.Empty<string>())
                .Select(f => JsonNode.Parse(File.ReadAllText(f)))
                .Where(m => m["to"][0].GetValue<string>() == to && (subject == null || m["subject"].GetValue<string>() == subject)).ToList();
            // count is 1-based: count 2 returns mails[1], the second match in file-name order.
            if (mails.Count >= count) return mails[count - 1];
            await Task.Delay(250);
        }
        throw new TimeoutException($"No e-mail to {to}");
    }

    /// <summary>
    /// Takes the first token= value in the HTML, stopping at a quote, ampersand or angle bracket;
    /// with no match, the result is an empty string.
    /// </summary>
    public static string LinkToken(JsonNode mail) => Regex.Match(mail["html"].GetValue<string>(), "token=([^\"&<]+)").Groups[1].Value;

    /// <summary>
    /// Decodes the payload segment from base64url: - and _ become + and /, then = pads it to a
    /// multiple of four, so a 22-character segment becomes 24. The signature is not checked.
    /// </summary>
    public static JsonNode Claims(string jwt) =>
        JsonNode.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(jwt.Split('.')[1].Replace('-', '+').Replace('_', '/').PadRight((jwt.Split('.')[1].Length + 3) / 4 * 4, '='))));

    /// <summary>
    /// The GUID suffix keeps addresses distinct across tests and runs.
    /// </summary>
    public static string NewEmail(string name) => $"{name}.{Guid.NewGuid():N}@example.com";

    public static object Registration(string email) => new
    {
        email, password = Password, firstName = "Ann", lastName = "Lee", organizationName = "Acme Care",
        organizationAddress = "1 Main St", organizationPhone = "555-0100", latitude = "40.7", longitude = "-74.0"
    };

    public async Task<string> Login(string email, string password = Password) =>
        (await Send("POST", "/api/auth/login", new { email, password })).Body["data"]["token"].GetValue<string>();

    /// <summary>A registered, verified admin of a new tenant, signed in.</summary>
    public async Task<(string Token, string Email)> SignedInAdmin()
    {
        var email = NewEmail("admin");
        // Register and verify responses are not checked; a failure shows up later as a Mail
        // timeout or an exception in Login.
        await Send("POST", "/api/auth/register", Registration(email));
        await Send("PUT", "/api/auth/verify-account", new { token = LinkToken(await Mail(email)) });
        return (await Login(email), email);
    }

    public async Task<(int Id, int[] Specialties)> AddCategory(string token)
    {
        await Send("POST", "/api/categories", new { name = "Health " + Guid.NewGuid().ToString("N")[..6], color = "#f00", specialties = new[] { new { name = "Dental" }, new { name = "Eye" } } }, token);
        // Treats the last entry of the list as the category just added and returns its two
        // specialty ids in list order.
        var category = (await Send("GET", "/api/categories/ddl", token: token)).Body["data"].AsArray().Last();
        return (category["id"].GetValue<int>(), category["specialties"].AsArray().Select(s => s["id"].GetValue<int>()).ToArray());
    }

    /// <summary>Adds an entity as the admin's form does; a local service gets two addresses and a photo.</summary>
    public Task<(HttpStatusCode Status, JsonNode Body)> AddEntity(string token, int entityType, string email, int categoryId, int[] specialties = null, string addresses = null, string photo = "lola.png")
    {
        // entityType 1 is named Sam; any other type is named Lola.
        var form = new MultipartFormDataContent
        {
            { new StringContent(entityType.ToString()), "entityType" }, { new StringContent(email), "email" },
            { new StringContent(entityType == 1 ? "Sam" : "Lola"), "firstName" }, { new StringContent("Serv"), "lastName" },
            { new StringContent(categoryId.ToString()), "categoryId" }, { new StringContent("555-0111"), "phone" }
        };
        // Only type 2 gets addresses and a photo. The first address lists every specialty id and
        // the second lists only the first one, so specialties must be non-null unless addresses is
        // given.
        if (entityType == 2)
        {
            form.Add(new StringContent(addresses ?? $$"""
                [{"addressLine1":"2 Oak St","latitude":40.71,"longitude":-74.01,"index":-1,"specialtyIds":[{{string.Join(",", specialties)}}]},
                 {"addressLine1":"3 Elm St","latitude":40.80,"longitude":-73.90,"index":0,"specialtyIds":[{{specialties[0]}}]}]
                """), "entityAddresses");
            // The photo bytes are a cover image from the program's wwwroot, sent under the given
            // file name.
            form.Add(new ByteArrayContent(File.ReadAllBytes(Path.Combine(Root(), "src", "wwwroot", "CoverImages", "cover-1.png"))), "photo", photo);
        }
        return Send("POST", "/api/entities", form, token);
    }

    /// <summary>An entity that accepted its invitation and signed in.</summary>
    public async Task<(string Id, string Token, string Email)> AcceptedEntity(string adminToken, int entityType, (int Id, int[] Specialties) category)
    {
        var email = NewEmail("entity");
        // ToString keeps the id whatever its JSON type is.
        var id = (await AddEntity(adminToken, entityType, email, category.Id, category.Specialties)).Body["data"]["id"].ToString();
        // Accepting the invitation sets the shared password, which Login then uses.
        await Send("POST", "/api/auth/invitation-accept", new { token = LinkToken(await Mail(email)), password = Password });
        return (id, await Login(email), email);
    }

    public async Task<string> AddCustomer(string token, string firstName, int gender = 0)
    {
        var form = new MultipartFormDataContent
        {
            { new StringContent(firstName), "firstName" }, { new StringContent("Cole"), "lastName" }, { new StringContent(gender.ToString()), "gender" },
            { new StringContent(NewEmail(firstName.ToLower())), "email" }, { new StringContent("555-0177"), "phone" }
        };
        // Null-conditional access returns null instead of throwing when the response body has no
        // data or id.
        return (await Send("POST", "/api/customers", form, token)).Body["data"]?["id"]?.ToString();
    }

    /// <summary>The id of a scheduled Hangfire job of that method whose first argument is given, or null.</summary>
    public string Scheduled(string method, object argument) =>
        Services.GetRequiredService<JobStorage>().GetMonitoringApi().ScheduledJobs(0, 5000)
            .FirstOrDefault(j => j.Value.Job.Method.Name == method && j.Value.Job.Args[0].ToString() == argument.ToString()).Key;

    /// <summary>Runs a scheduled job now, as Hangfire's own trigger does.</summary>
    public void Trigger(string method, object argument) => Services.GetRequiredService<IBackgroundJobClient>().Requeue(Scheduled(method, argument));

    /// <summary>
    /// Retries every 250 ms up to 120 times, then asserts one final evaluation, so a condition that
    /// is met only on the last try still passes.
    /// </summary>
    public static async Task Until(Func<Task<bool>> condition)
    {
        for (var i = 0; i < 120 && !await condition(); i++) await Task.Delay(250);
        Assert.True(await condition());
    }
}
