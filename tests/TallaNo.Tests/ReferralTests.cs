/*
 * Exercises the referral API end to end as a signed-in admin and the entities it refers customers
 * to. Each test builds a fresh network through Referred, then drives status changes over HTTP.
 * Outcomes are checked through lists, mail, notifications, the database and the Hangfire schedule.
 * Work that completes in the background is polled with TestApp.Until instead of being read once.
 */
using System.Net;
using Data.Utility.Constants;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace TallaNo.Tests;

[Collection("api")]
public class ReferralTests(TestApp app)
{
    /// <summary>
    /// Admin token, customer id and email, and, for each of the two entities, its id, sign-in token
    /// and email.
    /// </summary>
    private record Network(string Token, string Customer, string CustomerEmail, (string Id, string Token, string Email) First, (string Id, string Token, string Email) Second);

    /// <summary>
    /// Signs in a new admin, then creates a category, two accepted entities in it and a customer,
    /// and refers the customer to the first `entities` of those entities in one request.
    /// </summary>
    private async Task<Network> Referred(int entities = 2)
    {
        var (token, _) = await app.SignedInAdmin();
        var category = await app.AddCategory(token);
        var first = await app.AcceptedEntity(token, 2, category);
        var second = await app.AcceptedEntity(token, 2, category);
        var customer = await app.AddCustomer(token, "Cara");
        // Take limits the targets, so Referred(1) refers only the first entity while the second
        // still exists and can sign in.
        var to = new[] { first.Id, second.Id }.Take(entities).Select(id => new { id });
        // The referral must succeed here, so a broken setup fails inside the helper and not in a
        // later assertion.
        Assert.Equal(HttpStatusCode.OK, (await app.Send("POST", "/api/refers/entity-to-customer", new { customerId = customer, notes = "Needs help", entitiesIdAddress = to }, token)).Status);
        return new Network(token, customer, app.Db(db => db.Customers.Single(c => c.Id == Guid.Parse(customer)).Email), first, second);
    }

    /// <summary>
    /// Returns the id at index 0 of the entity's inbound list. The check after the repeat referral
    /// relies on that row being the referral just made.
    /// </summary>
    private async Task<long> Inbound(string token) => (await app.Send("GET", "/api/refers/inbound", token: token)).Body["data"]["data"][0]["id"].GetValue<long>();

    /// <summary>
    /// The id goes in both the route and the body, and the status is sent as its integer value.
    /// Only the HTTP status comes back.
    /// </summary>
    private Task<HttpStatusCode> Change(string token, long id, BoundStatus status, string notes = null) =>
        app.Send("PATCH", $"/api/refers/changeStatus/{id}", new { id, status = (int)status, rejectionNotes = notes }, token).ContinueWith(t => t.Result.Status);

    /// <summary>
    /// Writes UpdatedAt straight to the database as 73 hours ago, past the 72-hour window of the
    /// expiry job.
    /// </summary>
    private Task Backdate(long id) => Task.Run(() => app.Db(db => db.Referrals.Where(r => r.Id == id).ExecuteUpdate(s => s.SetProperty(r => r.UpdatedAt, DateTime.UtcNow.AddHours(-73)))));

    [Fact]
    public async Task Refer_makes_one_referral_per_entity_and_schedules_its_jobs()
    {
        var net = await Referred();
        var outbound = (await app.Send("GET", "/api/refers/outbound", token: net.Token)).Body["data"]["data"].AsArray();
        // The count of distinct groups times the row count equals 2 only when there is one group
        // with two rows (1 × 2). Two groups would give 2 × 2 = 4.
        Assert.Equal(2, outbound.Select(r => r["groupId"].ToString()).Distinct().Count() * outbound.Count);
        var groupId = outbound[0]["groupId"].ToString();

        Assert.Equal("You have been referred", (await TestApp.Mail(net.CustomerEmail))["subject"].ToString());
        Assert.Contains("Cara Cole", (await TestApp.Mail(net.First.Email, "New referral request"))["html"].ToString());
        Assert.Contains("Cara Cole", (await TestApp.Mail(net.Second.Email, "New referral request"))["html"].ToString());
        // The notification can arrive after the response, so it is polled until it appears.
        await TestApp.Until(async () => (await app.Send("GET", "/api/notifications", token: net.Second.Token)).Body["data"]["data"].AsArray()
            .Any(n => n["message"].ToString() == "Ann Lee referred you customer Cara Cole"));
        Assert.NotNull(app.Scheduled("SendFirstReferralRequestExceed24Hours", groupId));
        // The first referral of a group gets the group-wide 24-hour reminder and no per-referral
        // 72-hour expiry job.
        Assert.All(outbound, r => Assert.Null(app.Scheduled("ExpiredReferralRequestExceed72Hours", r["id"])));

        // A repeat referral of the same customer to the same entity does get an expiry job for its
        // new referral.
        await app.Send("POST", "/api/refers/entity-to-customer", new { customerId = net.Customer, entitiesIdAddress = new[] { new { id = net.First.Id } } }, net.Token);
        Assert.NotNull(app.Scheduled("ExpiredReferralRequestExceed72Hours", await Inbound(net.First.Token)));
        var unknown = new { customerId = Guid.NewGuid(), entitiesIdAddress = new[] { new { id = net.First.Id } } };
        // An unknown customer id is refused with BadRequest.
        Assert.Equal(HttpStatusCode.BadRequest, (await app.Send("POST", "/api/refers/entity-to-customer", unknown, net.Token)).Status);
    }

    [Fact]
    public async Task Lists_and_figures_show_both_sides()
    {
        var net = await Referred();
        Assert.Equal(2, (await app.Send("GET", $"/api/refers/outbound?customerId={net.Customer}", token: net.Token)).Body["data"]["totalCount"].GetValue<int>());
        Assert.Equal(0, (await app.Send("GET", $"/api/refers/outbound?customerId={Guid.NewGuid()}", token: net.Token)).Body["data"]["totalCount"].GetValue<int>());
        // The lower-case search term still finds "Cara Cole".
        Assert.Equal("Cara Cole", (await app.Send("GET", "/api/refers/inbound?searchTerm=cara", token: net.First.Token)).Body["data"]["data"][0]["customerName"].ToString());
        Assert.Equal(1, (await app.Send("GET", "/api/refers/inbound/kpis", token: net.First.Token)).Body["data"]["Requested"].GetValue<int>());
        Assert.Equal(2, (await app.Send("GET", "/api/refers/outbound/kpis", token: net.Token)).Body["data"]["Total"].GetValue<int>());
        var statuses = (await app.Send("GET", "/api/refers/all/status", token: net.Token)).Body["data"].AsArray();
        // The status list must match the BoundStatus names in declaration order.
        Assert.Equal(Enum.GetNames<BoundStatus>(), statuses.Select(s => s["name"].ToString()));
    }

    [Fact]
    public async Task Accept_then_complete_sends_the_survey_link()
    {
        var net = await Referred(1);
        var id = await Inbound(net.First.Token);
        Assert.Equal(HttpStatusCode.OK, await Change(net.First.Token, id, BoundStatus.Accepted));
        Assert.Equal(HttpStatusCode.BadRequest, await Change(net.First.Token, id, BoundStatus.Accepted));
        // The same status twice, status 0 and an unknown referral id are each refused.
        Assert.Equal(HttpStatusCode.BadRequest, await Change(net.First.Token, id, 0));
        Assert.Equal(HttpStatusCode.BadRequest, await Change(net.First.Token, 987654321, BoundStatus.Accepted));
        await TestApp.Until(async () => (await app.Send("GET", $"/api/customers/{net.Customer}", token: net.Token)).Body["data"]["trails"].AsArray().Count == 2);
        Assert.Equal("Refer has been Accepted successfully", (await app.Send("GET", "/api/notifications", token: net.Token)).Body["data"]["data"][0]["message"].ToString());
        // Reads Hangfire's scheduled jobs directly, up to 5000, and counts expiry jobs whose first
        // argument is this referral. After Accepted there are exactly two.
        Assert.Equal(2, app.Services.GetRequiredService<Hangfire.JobStorage>().GetMonitoringApi().ScheduledJobs(0, 5000)
            .Count(j => j.Value.Job.Method.Name == "ExpiredReferralRequestExceed72Hours" && (long)j.Value.Job.Args[0] == id));

        Assert.Equal(HttpStatusCode.OK, await Change(net.First.Token, id, BoundStatus.Completed));
        // The completion mail job is run on demand here. The survey link in the resulting mail
        // carries the token that the survey calls below use without a sign-in token.
        app.Trigger("SendReferCompleteEmail", id);
        var survey = await TestApp.Mail(net.CustomerEmail, "How was your service?");
        var token = TestApp.LinkToken(survey);
        var form = (await app.Send("GET", $"/api/survey/all?surveyType=1&token={token}")).Body["data"][0];
        var answers = new { token, surveyId = form["id"].GetValue<long>(), answers = new[] { new { questionId = form["questions"][0]["id"].GetValue<long>(), rating = 5 } } };
        Assert.Equal(HttpStatusCode.OK, (await app.Send("POST", "/api/survey/add/customer-survey", answers)).Status);
    }

    [Fact]
    public async Task Reject_cancel_assign_and_reinitiate()
    {
        var net = await Referred();
        var first = await Inbound(net.First.Token);
        var second = await Inbound(net.Second.Token);
        Assert.Equal(HttpStatusCode.OK, await Change(net.First.Token, first, BoundStatus.Rejected, "Fully booked"));
        Assert.Equal("Fully booked", (await app.Send("GET", "/api/refers/inbound", token: net.First.Token)).Body["data"]["data"][0]["rejectionNotes"].ToString());
        // The second referral is cancelled with the admin's token, not the entity's.
        Assert.Equal(HttpStatusCode.OK, await Change(net.Token, second, BoundStatus.Cancelled));

        var sp = await app.AcceptedEntity(net.Token, 1, await app.AddCategory(net.Token));
        // The entity holding the cancelled referral passes it to a new provider, which then sees
        // it in its own inbound list.
        Assert.Equal(HttpStatusCode.OK, (await app.Send("PATCH", "/api/refers/assign/sp", new { referralId = second, serviceProviderId = sp.Id }, net.Second.Token)).Status);
        Assert.Equal(second, await Inbound(sp.Token));
        // The same assignment sent with the first entity's token is refused.
        Assert.Equal(HttpStatusCode.BadRequest, (await app.Send("PATCH", "/api/refers/assign/sp", new { referralId = second, serviceProviderId = sp.Id }, net.First.Token)).Status);

        // Both referrals from Referred share one group, so index 0 gives that group.
        var groupId = (await app.Send("GET", "/api/refers/outbound", token: net.Token)).Body["data"]["data"][0]["groupId"].ToString();
        Assert.Equal(HttpStatusCode.OK, (await app.Send("GET", $"/api/refers/reinitiate?referralGroupId={groupId}", token: net.Token)).Status);
        var all = (await app.Send("GET", "/api/refers/outbound", token: net.Token)).Body["data"]["data"].AsArray();
        // Reinitiating keeps the two originals and flags them, and adds two new Requested
        // referrals under another group id, so there are 4 rows.
        Assert.Equal(4, all.Count);
        Assert.All(all.Where(r => r["groupId"].ToString() == groupId), r => Assert.True(r["isReinitiated"].GetValue<bool>()));
        Assert.Equal(2, all.Count(r => r["groupId"].ToString() != groupId && r["status"].GetValue<int>() == (int)BoundStatus.Requested));
    }

    [Fact]
    public async Task Timed_jobs_remind_and_expire_from_the_current_state()
    {
        var net = await Referred();
        var groupId = (await app.Send("GET", "/api/refers/outbound", token: net.Token)).Body["data"]["data"][0]["groupId"].ToString();
        app.Trigger("SendFirstReferralRequestExceed24Hours", groupId);
        await TestApp.Until(async () => (await app.Send("GET", "/api/notifications", token: net.First.Token)).Body["data"]["data"][0]["message"].ToString().StartsWith("Reminder"));

        // A second referral to the second entity makes `untouched` a fresh Requested referral.
        // `completed` stays the first entity's original referral.
        await app.Send("POST", "/api/refers/entity-to-customer", new { customerId = net.Customer, entitiesIdAddress = new[] { new { id = net.Second.Id } } }, net.Token);
        var untouched = await Inbound(net.Second.Token);
        var completed = await Inbound(net.First.Token);
        await Change(net.First.Token, completed, BoundStatus.Accepted);
        await Change(net.First.Token, completed, BoundStatus.Completed);
        // Both are backdated before their expiry jobs are triggered, so any difference in outcome
        // comes from their status.
        await Backdate(untouched);
        await Backdate(completed);
        app.Trigger("ExpiredReferralRequestExceed72Hours", untouched);
        app.Trigger("ExpiredReferralRequestExceed72Hours", completed);
        // The Requested referral becomes Expired.
        await TestApp.Until(() => Task.FromResult(app.Db(db => db.Referrals.Single(r => r.Id == untouched).Status) == (int)BoundStatus.Expired));
        // The Completed one keeps its status, and no scheduled expiry job is left for it.
        await TestApp.Until(() => Task.FromResult(app.Scheduled("ExpiredReferralRequestExceed72Hours", completed) == null));
        // The one-second pause lets any background work finish before the status is read.
        await Task.Delay(1000);
        Assert.Equal((int)BoundStatus.Completed, app.Db(db => db.Referrals.Single(r => r.Id == completed).Status));
    }
}
