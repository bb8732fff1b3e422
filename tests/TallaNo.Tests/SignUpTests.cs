/*
 * Drives sign-up and session endpoints: registration, email verification, login with lockout,
 * logout and timezone settings. Each test registers under a new address from TestApp.NewEmail, so
 * one test's users and mail do not meet another's. Confirmation tokens are read from the link in
 * the delivered mail.
 */
using System.Net;
using Data.Utility.Constants;

namespace TallaNo.Tests;

[Collection("api")]
public class SignUpTests(TestApp app)
{
    [Fact]
    public async Task Register_creates_tenant_and_admin_and_mails_the_confirmation()
    {
        var email = TestApp.NewEmail("reg");
        var (status, _) = await app.Send("POST", "/api/auth/register", TestApp.Registration(email));
        Assert.Equal(HttpStatusCode.OK, status);

        var mail = await TestApp.Mail(email);
        Assert.Contains("/auth/verify-account?token=", mail["html"].ToString());
        // Registration creates a tenant named from the registration body, and seeds it with a
        // survey that already has questions.
        var tenantId = app.Db(db => db.Users.Single(u => u.Email == email).TenantId);
        Assert.Equal("Acme Care", app.Db(db => db.Tenants.Single(t => t.Id == tenantId).Name));
        Assert.True(app.Db(db => db.Surveys.Any(s => s.TenantId == tenantId && s.Questions.Any())));

        var (again, body) = await app.Send("POST", "/api/auth/register", TestApp.Registration(email));
        Assert.Equal(HttpStatusCode.BadRequest, again);
        // A second registration with the same email is refused with this title.
        Assert.Equal("Email already exist", body["title"].ToString());
    }

    [Fact]
    public async Task Verify_account_confirms_the_email_and_refuses_a_garbled_token()
    {
        var email = TestApp.NewEmail("verify");
        await app.Send("POST", "/api/auth/register", TestApp.Registration(email));
        var mail = await TestApp.Mail(email);
        Assert.False((await app.Send("GET", "/api/auth/isEmailConfirmed?email=" + email)).Body["data"].GetValue<bool>());

        // A malformed token is refused before the token from the mail is accepted.
        Assert.Equal(HttpStatusCode.BadRequest, (await app.Send("PUT", "/api/auth/verify-account", new { token = "not-a-token" })).Status);
        Assert.Equal(HttpStatusCode.OK, (await app.Send("PUT", "/api/auth/verify-account", new { token = TestApp.LinkToken(mail) })).Status);

        Assert.True((await app.Send("GET", "/api/auth/isEmailConfirmed?email=" + email)).Body["data"].GetValue<bool>());
        // Leaving out the email query parameter gives BadRequest.
        Assert.Equal(HttpStatusCode.BadRequest, (await app.Send("GET", "/api/auth/isEmailConfirmed")).Status);
    }

    [Fact]
    public async Task Login_needs_a_confirmed_email_and_the_right_password()
    {
        var email = TestApp.NewEmail("login");
        await app.Send("POST", "/api/auth/register", TestApp.Registration(email));
        await TestApp.Mail(email);

        // Login before confirmation is refused and sends a second confirmation mail, which is used
        // to verify.
        Assert.Equal(HttpStatusCode.BadRequest, (await app.Send("POST", "/api/auth/login", new { email, password = TestApp.Password })).Status);
        var resent = await TestApp.Mail(email, count: 2);
        await app.Send("PUT", "/api/auth/verify-account", new { token = TestApp.LinkToken(resent) });

        Assert.Equal(HttpStatusCode.BadRequest, (await app.Send("POST", "/api/auth/login", new { email, password = "Wrong#123" })).Status);
        var claims = TestApp.Claims(await app.Login(email));
        // The token's claims carry the user's tenant id and the admin role.
        Assert.Equal(app.Db(db => db.Users.Single(u => u.Email == email).TenantId.ToString()), claims["urn:TenantId"].ToString());
        Assert.Equal(RolesConstant.AdminRole, claims["role"].ToString());

        // Five more wrong passwords, after the earlier one, lock the account, so even the right
        // password then gets the lockout message.
        for (var i = 0; i < 5; i++)
            await app.Send("POST", "/api/auth/login", new { email, password = "Wrong#123" });
        var locked = await app.Send("POST", "/api/auth/login", new { email, password = TestApp.Password });
        Assert.Equal("Too many failed attempts. Please try again later", locked.Body["title"].ToString());
    }

    [Fact]
    public async Task Logout_revokes_the_token()
    {
        var (token, email) = await app.SignedInAdmin();
        Assert.Equal(HttpStatusCode.OK, (await app.Send("POST", "/api/auth/logout", token: token)).Status);
        // Logout revokes the token, so the next call with it is Unauthorized.
        Assert.Equal(HttpStatusCode.Unauthorized, (await app.Send("GET", "/api/settings", token: token)).Status);
        var again = await app.Login(email);
        await app.Send("POST", "/api/auth/logout", token: again);
        // After the second session is logged out, a new login still works.
        Assert.Equal(HttpStatusCode.OK, (await app.Send("GET", "/api/auth/me", token: await app.Login(email))).Status);
    }

    [Fact]
    public async Task Settings_store_a_timezone_and_issue_a_token_carrying_it()
    {
        var (token, _) = await app.SignedInAdmin();
        Assert.Equal(HttpStatusCode.BadRequest, (await app.Send("POST", "/api/settings", new { timezone = "Mars/Olympus" }, token)).Status);

        var (status, body) = await app.Send("POST", "/api/settings", new { timezone = "America/New_York" }, token);
        Assert.Equal(HttpStatusCode.OK, status);
        // A valid timezone returns a new token with the timezone claim. The old token is rejected
        // afterwards.
        var fresh = body["data"].ToString();
        Assert.Equal("America/New_York", TestApp.Claims(fresh)["urn:Timezone"].ToString());
        Assert.Equal(HttpStatusCode.Unauthorized, (await app.Send("GET", "/api/settings", token: token)).Status);
        Assert.Equal("America/New_York", (await app.Send("GET", "/api/settings", token: fresh)).Body["data"].ToString());
    }
}
