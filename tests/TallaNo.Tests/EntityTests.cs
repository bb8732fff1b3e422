/*
 * Integration tests for entities, run against the shared TestApp fixture: inviting service
 * providers (type 1) and local services (type 2), accepting the invitation, and listing, filtering
 * and counting in the directory. They also cover updating, disabling, deleting and private notes.
 * Each test signs in a fresh admin and checks results through the API, the mail sent and database
 * rows read with app.Db. RoleCount counts how many role links join the user with the given email
 * to the role with the given name.
 */
using System.Net;
using Data.Utility.Constants;

namespace TallaNo.Tests;

[Collection("api")]
public class EntityTests(TestApp app)
{
    private int RoleCount(string email, string role) =>
        app.Db(db => db.UserRoles.Count(ur => db.Users.Any(u => u.Id == ur.UserId && u.Email == email) && db.Roles.Any(r => r.Id == ur.RoleId && r.Name == role)));

    [Fact]
    public async Task Add_invites_service_providers_and_local_services()
    {
        var (token, _) = await app.SignedInAdmin();
        var category = await app.AddCategory(token);
        var (sp, ls) = (TestApp.NewEmail("sp"), TestApp.NewEmail("ls"));
        // A service provider can be added without specialties; a local service is given the
        // category's specialties.
        Assert.Equal(HttpStatusCode.OK, (await app.AddEntity(token, 1, sp, category.Id)).Status);
        Assert.Equal(HttpStatusCode.OK, (await app.AddEntity(token, 2, ls, category.Id, category.Specialties)).Status);

        foreach (var email in new[] { sp, ls })
        {
            // Invited entities stay Non_Verified until they accept, and each gets exactly one
            // entity role.
            Assert.Equal((int)UserStatus.Non_Verified, app.Db(db => db.Users.Single(u => u.Email == email).Status));
            Assert.Equal(1, RoleCount(email, RolesConstant.EntityRole));
            Assert.Contains("/auth/invitation-accepted?", (await TestApp.Mail(email))["html"].ToString());
        }
        Assert.Equal("New LocalService invitation", (await TestApp.Mail(ls))["subject"].ToString());
        // The local service is stored with two addresses.
        Assert.Equal(2, app.Db(db => db.EntityAddresses.Count(a => a.UserEntityId == db.UserEntities.Single(e => e.Entity.Email == ls).Id)));

        // An empty address list or an unusable photo value makes the request fail with 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await app.AddEntity(token, 2, TestApp.NewEmail("ls"), category.Id, addresses: "[]")).Status);
        Assert.Equal(HttpStatusCode.BadRequest, (await app.AddEntity(token, 2, TestApp.NewEmail("ls"), category.Id, category.Specialties, photo: "lola")).Status);
        var sameName = TestApp.NewEmail("ls");
        await app.AddEntity(token, 2, sameName, category.Id, category.Specialties);
        // A second entity added with the same defaults gets its own ProfileImage value instead of
        // sharing the first one's.
        Assert.NotEqual(app.Db(db => db.Users.Single(u => u.Email == ls).ProfileImage), app.Db(db => db.Users.Single(u => u.Email == sameName).ProfileImage));
        // An unknown category id and an email already in use are both refused.
        Assert.Equal(HttpStatusCode.BadRequest, (await app.AddEntity(token, 1, TestApp.NewEmail("sp"), 999999)).Status);
        Assert.Equal(HttpStatusCode.BadRequest, (await app.AddEntity(token, 1, sp, category.Id)).Status);
    }

    [Fact]
    public async Task Invited_entity_accepts_signs_in_and_sees_its_profile()
    {
        var (token, _) = await app.SignedInAdmin();
        var category = await app.AddCategory(token);
        var email = TestApp.NewEmail("ls");
        await app.AddEntity(token, 2, email, category.Id, category.Specialties);
        var invitation = new { token = TestApp.LinkToken(await TestApp.Mail(email)), password = "Entity#123" };

        Assert.Equal(HttpStatusCode.OK, (await app.Send("POST", "/api/auth/invitation-accept", invitation)).Status);
        // The invitation token works once; reusing it returns 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await app.Send("POST", "/api/auth/invitation-accept", invitation)).Status);
        var entityToken = await app.Login(email, "Entity#123");

        var me = (await app.Send("GET", "/api/auth/me", token: entityToken)).Body["data"];
        Assert.Equal("Entity", me["userType"]["name"].ToString());
        Assert.Equal(2, me["entityType"].GetValue<int>());
        // The entity's location is its first address, and it still lists both addresses.
        Assert.Equal("2 Oak St", me["userLocation"]["addressLine"].ToString());
        Assert.Equal(2, me["userLocation"]["userAddress"].AsArray().Count);
        // The entity sees its inviting admin's organization.
        Assert.Equal("Acme Care", me["admin"]["organizationName"].ToString());
        Assert.Equal("Admin", (await app.Send("GET", "/api/auth/me", token: token)).Body["data"]["userType"]["name"].ToString());

        var accesses = (await app.Send("GET", "/api/roles/access", token: entityToken)).Body["data"];
        // The same position in the access list carries a different name for each role: "My
        // Referrals" for the entity, "Send Requests" for the admin.
        Assert.Equal("My Referrals", accesses[2]["name"].ToString());
        Assert.Equal("Send Requests", (await app.Send("GET", "/api/roles/access", token: token)).Body["data"][2]["name"].ToString());
    }

    [Fact]
    public async Task Directory_lists_filters_and_counts_entities()
    {
        var (token, _) = await app.SignedInAdmin();
        var category = await app.AddCategory(token);
        var spEmail = TestApp.NewEmail("sp");
        await app.AddEntity(token, 1, spEmail, category.Id);
        var ls = await app.AcceptedEntity(token, 2, category);

        // Resending sends a second invitation mail, so the mail read waits for count 2.
        Assert.Equal(HttpStatusCode.OK, (await app.Send("POST", "/api/entities/resend-invite?Email=" + spEmail, token: token)).Status);
        await TestApp.Mail(spEmail, count: 2);

        var detail = (await app.Send("GET", "/api/entities/" + ls.Id, token: token)).Body["data"];
        Assert.Equal(0, detail["totalInBound"].GetValue<int>());
        // The specialties of the first address come back in the order Dental, Eye.
        Assert.Equal(new[] { "Dental", "Eye" }, detail["addresses"][0]["specialties"].AsArray().Select(s => s.ToString()));

        Assert.Equal(ls.Id, (await app.Send("GET", "/api/entities/all/table?searchTerm=lola&status=1", token: token)).Body["data"]["data"][0]["id"].ToString());
        // entityType 1 with status 4 matches the one service provider that was invited but has not
        // accepted.
        Assert.Equal(1, (await app.Send("GET", "/api/entities/all/table?entityType=1&status=4", token: token)).Body["data"]["totalCount"].GetValue<int>());
        // The box encloses the local service's location only.
        var box = new { minLatitude = 40.7, maxLatitude = 40.75, minLongitude = -74.1, maxLongitude = -74.0 };
        Assert.Single((await app.Send("POST", "/api/entities/all/map", box, token)).Body["data"].AsArray());
        Assert.Empty((await app.Send("POST", "/api/entities/all/map", new { searchTerm = "nobody" }, token)).Body["data"].AsArray());
        Assert.Equal(ls.Id, (await app.Send("GET", "/api/entities/ddl/true", token: token)).Body["data"][0]["id"].ToString());
        Assert.Equal("Sam Serv", (await app.Send("GET", "/api/entities/ddl/false", token: token)).Body["data"][0]["name"].ToString());
        // The local service has no service providers assigned to it.
        Assert.Empty((await app.Send("GET", "/api/entities/ddl/assigned/sp", token: ls.Token)).Body["data"].AsArray());
        var (other, _) = await app.SignedInAdmin();
        // Another admin passing the first admin's id gets an empty list, so the lists stay with
        // their tenant.
        Assert.Empty((await app.Send("GET", $"/api/entities/ddl/true?id={TestApp.Claims(token)["nameid"]}", token: other)).Body["data"].AsArray());

        var kpis = (await app.Send("GET", "/api/entities/kpis/1", token: token)).Body["data"];
        Assert.Equal((1, 1), (kpis["total"].GetValue<int>(), kpis["invited"].GetValue<int>()));
        var map = (await app.Send("GET", "/api/entities/map/kpis", token: token)).Body["data"]["data"];
        // Worked check: one provider plus one local service, with two locations from the local
        // service's two addresses.
        Assert.Equal((1, 1, 2), (map["serviceProviders"].GetValue<int>(), map["localServices"].GetValue<int>(), map["locations"].GetValue<int>()));

        // A local service can invite its own provider; filtering by its id then returns just that
        // provider.
        var ownProvider = (await app.AddEntity(ls.Token, 1, TestApp.NewEmail("sp"), category.Id)).Body["data"]["id"].ToString();
        Assert.Equal(new[] { ownProvider }, (await app.Send("GET", $"/api/entities/ddl/false?id={ls.Id}", token: token)).Body["data"].AsArray().Select(x => x["id"].ToString()));
    }

    [Fact]
    public async Task Update_keeps_the_photo_and_status_changes_and_delete_apply()
    {
        var (token, adminEmail) = await app.SignedInAdmin();
        var category = await app.AddCategory(token);
        var ls = await app.AcceptedEntity(token, 2, category);
        // The stored photo value is sent back unchanged so that the update keeps it.
        var photo = app.Db(db => db.Users.Single(u => u.Id == ls.Id).ProfileImage);

        var form = new MultipartFormDataContent
        {
            { new StringContent("2"), "entityType" }, { new StringContent(ls.Email), "email" }, { new StringContent("Lena"), "firstName" },
            { new StringContent(category.Id.ToString()), "categoryId" }, { new StringContent(photo), "profileImage" }
        };
        Assert.Equal(HttpStatusCode.OK, (await app.Send("PUT", "/api/entities/" + ls.Id, form, token)).Status);
        Assert.Equal(("Lena", photo), app.Db(db => db.Users.Where(u => u.Id == ls.Id).Select(u => Tuple.Create(u.FirstName, u.ProfileImage)).Single()).ToValueTuple());
        var taken = new MultipartFormDataContent
        {
            { new StringContent("2"), "entityType" }, { new StringContent(adminEmail), "email" }, { new StringContent("Lena"), "firstName" },
            { new StringContent(category.Id.ToString()), "categoryId" }, { new StringContent(photo), "profileImage" }
        };
        // Changing to an email that another user already has is refused.
        Assert.Equal(HttpStatusCode.BadRequest, (await app.Send("PUT", "/api/entities/" + ls.Id, taken, token)).Status);

        // A disabled entity cannot sign in; enabling it again restores sign-in.
        Assert.Equal(HttpStatusCode.OK, (await app.Send("PATCH", $"/api/entities/{ls.Id}/{(int)UserStatus.disabled}", token: token)).Status);
        Assert.Equal(HttpStatusCode.BadRequest, (await app.Send("POST", "/api/auth/login", new { email = ls.Email, password = TestApp.Password })).Status);
        await app.Send("PATCH", $"/api/entities/{ls.Id}/{(int)UserStatus.enabled}", token: token);
        Assert.NotNull(await app.Login(ls.Email));

        Assert.Equal(HttpStatusCode.OK, (await app.Send("DELETE", "/api/entities/" + ls.Id, token: token)).Status);
        // A delete removes the user row, so a second delete finds nothing and returns 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await app.Send("DELETE", "/api/entities/" + ls.Id, token: token)).Status);
        Assert.False(app.Db(db => db.Users.Any(u => u.Id == ls.Id)));
    }

    [Fact]
    public async Task Private_notes_are_kept_from_the_entity_itself()
    {
        var (token, _) = await app.SignedInAdmin();
        var ls = await app.AcceptedEntity(token, 2, await app.AddCategory(token));
        Assert.Equal(HttpStatusCode.OK, (await app.Send("POST", "/api/notes/entity", new { entityId = ls.Id, note = "Answers fast", noteType = 1 }, token)).Status);
        await app.Send("POST", "/api/notes/entity", new { entityId = ls.Id, note = "Pricey", noteType = 2 }, token);
        // An entity id that matches no entity returns 400 both when adding and when reading notes.
        Assert.Equal(HttpStatusCode.BadRequest, (await app.Send("POST", "/api/notes/entity", new { entityId = "unknown", note = "x", noteType = 1 }, token)).Status);

        Assert.Equal("Answers fast", (await app.Send("GET", $"/api/notes/entity/{ls.Id}/1", token: token)).Body["data"]["data"][0]["note"].ToString());
        Assert.Equal("Pricey", (await app.Send("GET", $"/api/notes/entity/{ls.Id}/2", token: token)).Body["data"]["data"][0]["note"].ToString());
        // The entity itself is refused its own type 2 notes, which only the admin can read.
        Assert.Equal(HttpStatusCode.BadRequest, (await app.Send("GET", $"/api/notes/entity/{ls.Id}/2", token: ls.Token)).Status);
        Assert.Equal(HttpStatusCode.BadRequest, (await app.Send("GET", "/api/notes/entity/unknown/1", token: token)).Status);
    }
}
