/*
 * Integration tests for customers, custom-field values, customer notes and surveys, all run
 * against the shared TestApp fixture. Each test signs in a fresh admin, builds its data through
 * the API helpers and checks the results both through API responses and, through app.Db, against
 * database rows. The survey test also builds a customer survey token the way the API reads it,
 * then answers the survey anonymously with it.
 */
using System.Net;
using Data.Utility.Helpers;
using Models.VM;
using Newtonsoft.Json;

namespace TallaNo.Tests;

[Collection("api")]
public class CustomerTests(TestApp app)
{
    [Fact]
    public async Task Customers_are_added_listed_updated_and_deleted()
    {
        var (token, _) = await app.SignedInAdmin();
        var cara = await app.AddCustomer(token, "Cara");
        var dan = await app.AddCustomer(token, "Dan", 1);
        // The third argument to AddCustomer is the gender; a value of 9 is refused, so AddCustomer
        // returns null.
        Assert.Null(await app.AddCustomer(token, "Bad", 9));
        // Cara was added without a gender and is stored with gender 3, which the KPIs count as
        // other.
        Assert.Equal(3, app.Db(db => db.Customers.Single(c => c.Id == Guid.Parse(cara)).Gender));

        // The search is case-insensitive: "cara" finds "Cara".
        Assert.Equal(cara, (await app.Send("GET", "/api/customers/all?searchTerm=cara", token: token)).Body["data"]["data"].AsArray().Single()["id"].ToString());
        // Target type 1 is a customer field; only fields marked as display fields for that target
        // appear in the table rows.
        await app.Send("POST", "/api/customField/new", new { name = "Insurance", targetType = 1 }, token);
        var field = (await app.Send("GET", "/api/customField/all/1", token: token)).Body["data"][0]["id"].GetValue<long>();
        await app.Send("POST", "/api/customField/display-fields/1", new[] { new { id = field } }, token);
        await app.Send("POST", $"/api/customField/customer/{cara}", new { customFieldsInputs = new[] { new { customFieldId = field, value = "Aetna" } } }, token);
        var row = (await app.Send("GET", "/api/customers/table/all?searchTerm=cara", token: token)).Body["data"]["data"][0];
        Assert.Equal(("Insurance", "Aetna"), (row["customFields"][0]["name"].ToString(), row["customFields"][0]["value"].ToString()));

        var kpis = (await app.Send("GET", "/api/customers/kpis", token: token)).Body["data"];
        // Worked check: two customers in total, Dan with gender 1 counted as male, and Cara with
        // the default 3 counted as other.
        Assert.Equal((2, 1, 1), (kpis["totalCustomers"].GetValue<int>(), kpis["male"].GetValue<int>(), kpis["other"].GetValue<int>()));

        // The update is sent as multipart form fields; gender 2 replaces the default.
        var form = new MultipartFormDataContent { { new StringContent("Cara"), "firstName" }, { new StringContent("Cole-Ray"), "lastName" }, { new StringContent("2"), "gender" } };
        Assert.Equal(HttpStatusCode.OK, (await app.Send("PUT", $"/api/customers/{cara}", form, token)).Status);
        var details = (await app.Send("GET", $"/api/customers/{cara}", token: token)).Body["data"];
        Assert.Equal("Cole-Ray", details["customer"]["lastName"].ToString());
        // Trails are listed newest first, so the update's trail is at index 0.
        Assert.Equal("Customer profile has updated", details["trails"][0]["title"].ToString());

        Assert.Equal(HttpStatusCode.OK, (await app.Send("DELETE", $"/api/customers/{dan}", token: token)).Status);
        // Once deleted, the customer is gone: a second delete and a lookup both return 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await app.Send("DELETE", $"/api/customers/{dan}", token: token)).Status);
        Assert.Equal(HttpStatusCode.BadRequest, (await app.Send("GET", $"/api/customers/{dan}", token: token)).Status);
    }

    [Fact]
    public async Task Custom_field_values_are_kept_for_customers_and_entities()
    {
        var (token, _) = await app.SignedInAdmin();
        var customer = await app.AddCustomer(token, "Val");
        var entity = await app.AcceptedEntity(token, 1, await app.AddCategory(token));
        await app.Send("POST", "/api/customField/new", new { name = "Insurance", targetType = 1 }, token);
        await app.Send("POST", "/api/customField/new", new { name = "License", targetType = 2 }, token);
        // Runs the same checks for both targets: 1 is the customer and 2 is the entity.
        foreach (var (target, path) in new[] { (1, $"customer/{customer}"), (2, $"entity/{entity.Id}") })
        {
            var field = (await app.Send("GET", $"/api/customField/all/{target}", token: token)).Body["data"][0]["id"].GetValue<long>();
            Assert.Equal(HttpStatusCode.OK, (await app.Send("POST", "/api/customField/" + path, new { customFieldsInputs = new[] { new { customFieldId = field, value = "first" } } }, token)).Status);
            var second = new { customFieldsInputs = new[] { new { customFieldId = field, value = "second" } } };
            // PUT replaces the value instead of adding a row, so after two identical PUTs there is
            // still a single value, "second".
            Assert.Equal(HttpStatusCode.OK, (await app.Send("PUT", "/api/customField/" + path, second, token)).Status);
            Assert.Equal(HttpStatusCode.OK, (await app.Send("PUT", "/api/customField/" + path, second, token)).Status);
            Assert.Equal("second", (await app.Send("GET", "/api/customField/" + path, token: token)).Body["data"].AsArray().Single()["value"].ToString());
        }
    }

    [Fact]
    public async Task Customer_notes_belong_to_the_customers_owner()
    {
        var (token, _) = await app.SignedInAdmin();
        var customer = await app.AddCustomer(token, "Noted");
        Assert.Equal(HttpStatusCode.OK, (await app.Send("POST", "/api/notes/customer", new { customerId = customer, note = "Called back", noteType = 1 }, token)).Status);
        await app.Send("POST", "/api/notes/customer", new { customerId = customer, note = "Owes fee", noteType = 2 }, token);
        // Notes are listed per noteType, so each type returns only its own note.
        Assert.Equal("Called back", (await app.Send("GET", $"/api/notes/customer/{customer}/1", token: token)).Body["data"]["data"].AsArray().Single()["note"].ToString());
        Assert.Equal("Owes fee", (await app.Send("GET", $"/api/notes/customer/{customer}/2", token: token)).Body["data"]["data"].AsArray().Single()["note"].ToString());

        // A second admin is a different owner and cannot add notes to this customer.
        var (other, _) = await app.SignedInAdmin();
        Assert.Equal(HttpStatusCode.BadRequest, (await app.Send("POST", "/api/notes/customer", new { customerId = customer, note = "x", noteType = 1 }, other)).Status);
    }

    [Fact]
    public async Task Surveys_are_kept_per_tenant_and_answered_with_a_token()
    {
        var (token, _) = await app.SignedInAdmin();
        // Each new tenant starts with one default survey of type 1 that has three questions.
        var defaults = (await app.Send("GET", "/api/survey/all?surveyType=1", token: token)).Body["data"].AsArray().Single();
        Assert.Equal(3, defaults["questions"].AsArray().Count);

        var survey = new { title = "After care", surveyType = 2, questions = new[] { new { question = "Rate us", questionType = 1 } } };
        Assert.Equal(HttpStatusCode.OK, (await app.Send("POST", "/api/survey", survey, token)).Status);
        // An empty title is rejected.
        Assert.Equal(HttpStatusCode.BadRequest, (await app.Send("POST", "/api/survey", survey with { title = "" }, token)).Status);
        var added = (await app.Send("GET", "/api/survey/all?surveyType=2", token: token)).Body["data"][0];
        var id = added["id"].GetValue<long>();
        // A question sent with an id is updated and one sent without an id is added, so the survey
        // ends with two questions.
        var update = new { title = "After care 2", surveyType = 2, questions = new object[] { new { id = added["questions"][0]["id"].GetValue<long>(), question = "Rate us now", questionType = 1 }, new { question = "Why?", questionType = 2 } } };
        Assert.Equal(HttpStatusCode.OK, (await app.Send("PUT", $"/api/survey/{id}", update, token)).Status);
        Assert.Equal(2, (await app.Send("GET", $"/api/survey/{id}", token: token)).Body["data"]["questions"].AsArray().Count);
        await app.Send("DELETE", $"/api/survey/{id}", token: token);
        // A deleted survey reads back as null data, and deleting it again still returns 200,
        // unlike customers, where a second delete returns 400.
        Assert.Null((await app.Send("GET", $"/api/survey/{id}", token: token)).Body["data"]);
        Assert.Equal(HttpStatusCode.OK, (await app.Send("DELETE", $"/api/survey/{id}", token: token)).Status);

        var customer = await app.AddCustomer(token, "Surveyed");
        var entity = await app.AcceptedEntity(token, 2, await app.AddCategory(token));
        var tenantId = app.Db(db => db.Users.Single(u => u.Id == entity.Id).TenantId.Value);
        var entityRow = app.Db(db => db.UserEntities.Single(e => e.EntityId == entity.Id).Id);
        // The token is JSON of customer, entity row and tenant ids, encrypted with
        // EncryptionHelper and URL-escaped for the query string.
        var surveyToken = Uri.EscapeDataString(EncryptionHelper.Encrypt(JsonConvert.SerializeObject(new CustomerSurveyTokenVM { CustomerId = Guid.Parse(customer), UserEntityId = entityRow, TenantId = tenantId })));

        // No bearer token is sent: the survey token alone picks the tenant, and an unreadable
        // token yields an empty list.
        var forCustomer = (await app.Send("GET", $"/api/survey/all?surveyType=1&token={surveyToken}")).Body["data"].AsArray().Single();
        Assert.Empty((await app.Send("GET", "/api/survey/all?surveyType=1&token=abcd")).Body["data"].AsArray());
        // Every one of the three questions gets rating 4.
        var answers = forCustomer["questions"].AsArray().Select(q => new { questionId = q["id"].GetValue<long>(), answer = "Good", rating = 4 });
        Assert.Equal(HttpStatusCode.OK, (await app.Send("POST", "/api/survey/add/customer-survey", new { token = surveyToken, surveyId = forCustomer["id"].GetValue<long>(), answers })).Status);
        Assert.Equal(HttpStatusCode.BadRequest, (await app.Send("POST", "/api/survey/add/customer-survey", new { token = "garbled", surveyId = forCustomer["id"].GetValue<long>(), answers })).Status);

        var listed = (await app.Send("GET", "/api/survey/customer-surveys?searchTerm=surveyed", token: token)).Body["data"]["data"].AsArray().Single();
        // Worked check: (4 + 4 + 4) / 3 = 4.0.
        Assert.Equal(4.0, listed["averageRating"].GetValue<double>());
        Assert.Equal(3, (await app.Send("GET", $"/api/survey/customer-survey/{listed["id"]}", token: token)).Body["data"]["answers"].AsArray().Count);
        var (other, _) = await app.SignedInAdmin();
        // Another admin reading this response gets null data, so responses stay with their tenant.
        Assert.Null((await app.Send("GET", $"/api/survey/customer-survey/{listed["id"]}", token: other)).Body["data"]);
        Assert.Equal(1, (await app.Send("GET", "/api/survey/customer-survey/kpis", token: token)).Body["data"]["totalResponses"].GetValue<int>());
        Assert.Single((await app.Send("GET", $"/api/customers/surveys?customerId={customer}&surveyType=1", token: token)).Body["data"]["data"].AsArray());
    }
}
