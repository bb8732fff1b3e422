/*
 * Covers the admin setup API: roles with access lists, categories with specialties, and custom
 * fields. Every test signs in a new admin, so lists and counts start from that admin's own data.
 * Each test creates records, then lists, updates and deletes them. Refused requests come back as
 * BadRequest.
 */
using System.Net;

namespace TallaNo.Tests;

[Collection("api")]
public class SetupTests(TestApp app)
{
    [Fact]
    public async Task Roles_are_kept_per_admin()
    {
        // A new admin is used so the ddl counts below see only the roles made in this test.
        var (token, _) = await app.SignedInAdmin();
        Assert.Equal(HttpStatusCode.OK, (await app.Send("POST", "/api/roles", new { name = "Manager", roleAccess = new[] { 1, 3 } }, token)).Status);
        await app.Send("POST", "/api/roles", new { name = "Clerk", roleAccess = new[] { 2 } }, token);
        // A name that differs only in case from an existing role is refused, and so is a role with
        // no access entries.
        Assert.Equal(HttpStatusCode.BadRequest, (await app.Send("POST", "/api/roles", new { name = "manager", roleAccess = new[] { 1 } }, token)).Status);
        Assert.Equal(HttpStatusCode.BadRequest, (await app.Send("POST", "/api/roles", new { name = "Empty", roleAccess = Array.Empty<int>() }, token)).Status);

        // "man" matches Manager but not Clerk, so pageSize 1 still reports a totalCount of 1.
        var page = (await app.Send("GET", "/api/roles?searchTerm=man&pageSize=1", token: token)).Body["data"];
        Assert.Equal(1, page["totalCount"].GetValue<int>());
        var manager = page["data"][0];
        // Access ids come back in the order they were sent.
        Assert.Equal(new[] { 1, 3 }, manager["roleAccesses"].AsArray().Select(a => a["accessId"].GetValue<int>()));
        Assert.Equal(2, (await app.Send("GET", "/api/roles/ddl", token: token)).Body["data"].AsArray().Count);

        var id = manager["id"].ToString();
        // The update succeeds with or without the id in the body. The last update replaces the
        // name and the whole access list, leaving only 4.
        Assert.Equal(HttpStatusCode.OK, (await app.Send("PUT", "/api/roles/" + id, new { name = "Front Desk", roleAccess = new[] { 3 } }, token)).Status);
        Assert.Equal(HttpStatusCode.OK, (await app.Send("PUT", "/api/roles/" + id, new { id, name = "Head", roleAccess = new[] { 4 } }, token)).Status);
        var head = (await app.Send("GET", "/api/roles?searchTerm=head", token: token)).Body["data"]["data"][0];
        Assert.Equal(4, head["roleAccesses"][0]["accessId"].GetValue<int>());
        Assert.Equal(HttpStatusCode.OK, (await app.Send("DELETE", "/api/roles/" + id, token: token)).Status);
        // After the delete, the dropdown holds only Clerk.
        Assert.Single((await app.Send("GET", "/api/roles/ddl", token: token)).Body["data"].AsArray());

        var (other, _) = await app.SignedInAdmin();
        // A second admin can reuse the name Clerk, so role names are unique per admin, not
        // globally.
        Assert.Equal(HttpStatusCode.OK, (await app.Send("POST", "/api/roles", new { name = "Clerk", roleAccess = new[] { 2 } }, other)).Status);
        Assert.Equal(HttpStatusCode.BadRequest, (await app.Send("DELETE", "/api/roles/" + head["id"], token: other)).Status);
        // Index 2 of the access list is "Send Requests".
        Assert.Equal("Send Requests", (await app.Send("GET", "/api/roles/access", token: token)).Body["data"][2]["name"].ToString());
    }

    [Fact]
    public async Task Categories_keep_their_specialties_and_record_notifications()
    {
        var (token, _) = await app.SignedInAdmin();
        var specialties = new[] { new { name = "Dental" }, new { name = "Eye" } };
        Assert.Equal(HttpStatusCode.OK, (await app.Send("POST", "/api/categories", new { name = "Health", color = "#f00", specialties }, token)).Status);
        // The same name in another case is refused even with a different color. A category with no
        // specialties is refused as well.
        Assert.Equal(HttpStatusCode.BadRequest, (await app.Send("POST", "/api/categories", new { name = "health", color = "#0f0", specialties }, token)).Status);
        Assert.Equal(HttpStatusCode.BadRequest, (await app.Send("POST", "/api/categories", new { name = "Legal", specialties = Array.Empty<object>() }, token)).Status);

        var listed = (await app.Send("GET", "/api/categories?searchTerm=heal", token: token)).Body["data"]["data"][0];
        var id = listed["id"].GetValue<int>();
        Assert.Equal(2, (await app.Send("GET", $"/api/categories/{id}", token: token)).Body["data"]["specialties"].AsArray().Count);
        Assert.Single((await app.Send("GET", "/api/categories/ddl", token: token)).Body["data"].AsArray());
        // The KPI counts the two specialties of the one category.
        Assert.Equal(2, (await app.Send("GET", "/api/categories/kpis", token: token)).Body["data"]["totalSpecialties"].GetValue<int>());

        var kept = listed["specialties"][0];
        // Dental keeps its id and stays. Skin has no id and is added. Eye is left out of the list,
        // so the update drops it and the result is Dental then Skin.
        var update = new { name = "Care", color = "#00f", specialties = new object[] { new { id = kept["id"].GetValue<int>(), name = "Dental" }, new { name = "Skin" } } };
        Assert.Equal(HttpStatusCode.OK, (await app.Send("PUT", $"/api/categories/{id}", update, token)).Status);
        var updated = (await app.Send("GET", $"/api/categories/{id}", token: token)).Body["data"];
        Assert.Equal("Care", updated["name"].ToString());
        Assert.Equal(new[] { "Dental", "Skin" }, updated["specialties"].AsArray().Select(s => s["name"].ToString()));
        // The same payload aimed at a category id that does not exist is refused.
        Assert.Equal(HttpStatusCode.BadRequest, (await app.Send("PUT", "/api/categories/999999", update with { name = "Other" }, token)).Status);

        // The specialty is deleted under its category before the category itself is deleted.
        Assert.Equal(HttpStatusCode.OK, (await app.Send("DELETE", $"/api/categories/{id}/specialties/{kept["id"]}", token: token)).Status);
        Assert.Equal(HttpStatusCode.OK, (await app.Send("DELETE", $"/api/categories/{id}", token: token)).Status);
        Assert.Empty((await app.Send("GET", "/api/categories/ddl", token: token)).Body["data"].AsArray());

        var notifications = (await app.Send("GET", "/api/notifications", token: token)).Body["data"]["data"].AsArray();
        // Notifications come newest first, and the messages use the category name current at each
        // step.
        Assert.Equal(new[] { "Category Care is successfully deleted", "Category Care is successfully updated", "Category Health is successfully added" },
            notifications.Select(n => n["message"].ToString()));
        // The profile image is an avatar URL built from the admin's name.
        Assert.StartsWith("https://ui-avatars.com/api/?name=Ann+Lee", notifications[0]["notifyBy"]["profileImage"].ToString());
        await app.Send("GET", "/api/notifications/markAllUnread", token: token);
        // After markAllUnread, the list filtered with filter=1 is empty.
        Assert.Empty((await app.Send("GET", "/api/notifications?filter=1", token: token)).Body["data"]["data"].AsArray());
    }

    [Fact]
    public async Task Custom_fields_are_defined_per_owner_and_target()
    {
        var (token, _) = await app.SignedInAdmin();
        // targetType separates the field lists, so Insurance and License are listed apart.
        await app.Send("POST", "/api/customField/new", new { name = "Insurance", targetType = 1, isRequired = true }, token);
        await app.Send("POST", "/api/customField/new", new { name = "License", targetType = 2 }, token);
        // A case-only duplicate within the same target type is refused.
        Assert.Equal(HttpStatusCode.BadRequest, (await app.Send("POST", "/api/customField/new", new { name = "insurance", targetType = 1 }, token)).Status);

        // Single also asserts that target 1 holds exactly one field.
        var field = (await app.Send("GET", "/api/customField/all/1", token: token)).Body["data"].AsArray().Single();
        Assert.Equal("License", (await app.Send("GET", "/api/customField/all/2", token: token)).Body["data"][0]["name"].ToString());
        var id = field["id"].GetValue<long>();
        Assert.Equal(HttpStatusCode.OK, (await app.Send("PUT", $"/api/customField/update/{id}", new { name = "Insurer", targetType = 1, isRequired = false }, token)).Status);

        await app.Send("PATCH", "/api/customField/make_active", new { id, isActive = false }, token);
        // A deactivated field leaves the active list, and reactivating it brings it back under its
        // new name.
        Assert.Empty((await app.Send("GET", "/api/customField/active/list/1", token: token)).Body["data"].AsArray());
        await app.Send("PATCH", "/api/customField/make_active", new { id, isActive = true }, token);
        Assert.Equal("Insurer", (await app.Send("GET", "/api/customField/active/list/1", token: token)).Body["data"][0]["name"].ToString());

        // Display fields are set by posting a list of field ids for a target type.
        await app.Send("POST", "/api/customField/display-fields/1", new[] { new { id } }, token);
        Assert.Equal(id, (await app.Send("GET", "/api/customField/display-fields/1", token: token)).Body["data"][0]["id"].GetValue<long>());
        Assert.Equal(HttpStatusCode.OK, (await app.Send("DELETE", $"/api/customField/{id}", token: token)).Status);
        Assert.Empty((await app.Send("GET", "/api/customField/all/1", token: token)).Body["data"].AsArray());
    }
}
