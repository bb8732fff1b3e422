/*
 * Integration tests for sign-in, password reset, two-factor, login notices and profile editing,
 * all run against the shared TestApp fixture. Each test starts from a fresh admin returned by
 * SignedInAdmin and reads the API's outgoing mail through TestApp.Mail, matching on recipient and
 * subject. Otp pulls the six-digit code out of an OTP mail. Where a test needs several codes, it
 * passes a count that grows by one for each OTP mail it has triggered.
 */
using System.Net;
using System.Text.RegularExpressions;

namespace TallaNo.Tests;

/// <summary>
/// Tests in the same xUnit collection share one fixture instance and do not run in parallel with
/// each other.
/// </summary>
[Collection("api")]
public class AccountTests(TestApp app)
{
    /// <summary>
    /// Used to fetch returned file URLs directly, outside the API client and its token.
    /// </summary>
    private static readonly HttpClient Web = new();
    private const string OtpSubject = "Email Two Factor Authentication OTP";

    /// <summary>
    /// Matches the first six digits wrapped in strong tags in the mail's html; if nothing matches,
    /// the result is an empty string, and the verify call that follows then fails.
    /// </summary>
    private static async Task<string> Otp(string email, int count) =>
        Regex.Match((await TestApp.Mail(email, OtpSubject, count))["html"].ToString(), @"<strong>(\d{6})</strong>").Groups[1].Value;

    [Fact]
    public async Task Me_describes_an_admin()
    {
        // The expected values (Ann Lee, Acme Care, latitude 40.7, first cover) come from the admin
        // set up by SignedInAdmin.
        var (token, email) = await app.SignedInAdmin();
        var me = (await app.Send("GET", "/api/auth/me", token: token)).Body["data"];
        Assert.Equal("Admin", me["userType"]["name"].ToString());
        // For an admin, access id 3 is named "Received Requests"; EntityTests shows that an entity
        // user gets different names for the same position.
        Assert.Equal("Received Requests", me["userRole"]["roleAccesses"].AsArray().Single(a => a["accessId"].GetValue<int>() == 3)["name"].ToString());
        Assert.Equal("Acme Care", me["admin"]["organizationName"].ToString());
        // With no uploaded photo, the admin photo is a generated-avatar URL built from the admin's
        // first and last name.
        Assert.StartsWith("https://ui-avatars.com/api/?name=Ann+Lee", me["admin"]["adminPhoto"].ToString());
        Assert.Equal(40.7m, me["userLocation"]["latitude"].GetValue<decimal>());
        // cover-1 is the first texture seeded in Program.cs; its Path is returned prefixed with
        // the server's base URL.
        Assert.Equal(("Texture", "http://localhost:5000/CoverImages/cover-1.png"), (me["coverType"].ToString(), me["coverPhoto"].ToString()));
        Assert.False(me["emailTwoFactorEnable"].GetValue<bool>());
        Assert.Equal(email, me["email"].ToString());
    }

    [Fact]
    public async Task Forgot_password_leads_to_a_new_password()
    {
        var (_, email) = await app.SignedInAdmin();
        // An unknown address still gets 200, so the response does not reveal whether an account
        // exists.
        Assert.Equal(HttpStatusCode.OK, (await app.Send("POST", "/api/auth/forgot-password", new { email = "nobody@example.com" })).Status);
        await app.Send("POST", "/api/auth/forgot-password", new { email });
        var token = TestApp.LinkToken(await TestApp.Mail(email, "Reset Password"));

        // A token that cannot be read is rejected with 400 before any password change.
        Assert.Equal(HttpStatusCode.BadRequest, (await app.Send("POST", "/api/auth/reset-password", new { token = "garbled", password = "New#Pass123" })).Status);
        Assert.Equal(HttpStatusCode.OK, (await app.Send("POST", "/api/auth/reset-password", new { token, password = "New#Pass123" })).Status);
        // Waits for the confirmation mail so it cannot be mistaken for a later mail.
        await TestApp.Mail(email, "Password reset");
        Assert.NotNull(await app.Login(email, "New#Pass123"));
        // After the reset, the old password is refused.
        Assert.Equal(HttpStatusCode.BadRequest, (await app.Send("POST", "/api/auth/login", new { email, password = TestApp.Password })).Status);
    }

    [Fact]
    public async Task Two_factor_sign_in_by_email()
    {
        var (token, email) = await app.SignedInAdmin();
        // Sends the first OTP mail; verifying it with true enables email two-factor.
        await app.Send("GET", "/api/auth/generate/two-factor/1", token: token);
        Assert.Equal(HttpStatusCode.OK, (await app.Send("GET", $"/api/auth/profile/verify/two-factor/1/true?otp={await Otp(email, 1)}", token: token)).Status);

        // With two-factor on, a correct password returns isTwoFactorAuth instead of a usable
        // session.
        var login = (await app.Send("POST", "/api/auth/login", new { email, password = TestApp.Password })).Body["data"];
        Assert.True(login["isTwoFactorAuth"].GetValue<bool>());
        Assert.Equal(HttpStatusCode.BadRequest, (await app.Send("POST", "/api/auth/login/verify/two-factor/1", new { email, otp = "000000x" })).Status);
        // The verify call returns the bearer token as the data value.
        var verified = await app.Send("POST", "/api/auth/login/verify/two-factor/1", new { email, otp = await Otp(email, 2) });
        var twoFactorToken = verified.Body["data"].ToString();
        // The token issued through two-factor works like a normal one, and the admin's original
        // token sees the category created with it.
        Assert.Equal(HttpStatusCode.OK, (await app.Send("POST", "/api/categories", new { name = "Via 2FA", specialties = new[] { new { name = "One" } } }, twoFactorToken)).Status);
        Assert.Equal("Via 2FA", (await app.Send("GET", "/api/categories/ddl", token: token)).Body["data"][0]["name"].ToString());

        await app.Send("POST", "/api/auth/login", new { email, password = TestApp.Password });
        var code = await Otp(email, 3);
        // Five wrong codes reach the lockout limit of five, so the correct third code is then
        // refused with the lockout message.
        for (var i = 0; i < 5; i++)
            await app.Send("POST", "/api/auth/login/verify/two-factor/1", new { email, otp = "000000x" });
        var locked = await app.Send("POST", "/api/auth/login/verify/two-factor/1", new { email, otp = code });
        Assert.Equal("Too many failed attempts. Please try again later", locked.Body["title"].ToString());

        // The token issued earlier keeps working during the lockout; disabling uses the fourth
        // OTP, and the verify path ends in false.
        await app.Send("GET", "/api/auth/generate/two-factor/1", token: twoFactorToken);
        Assert.Equal(HttpStatusCode.OK, (await app.Send("GET", $"/api/auth/profile/verify/two-factor/1/false?otp={await Otp(email, 4)}", token: twoFactorToken)).Status);
        Assert.False((await app.Send("GET", "/api/auth/me", token: twoFactorToken)).Body["data"]["emailTwoFactorEnable"].GetValue<bool>());
    }

    [Fact]
    public async Task Login_notification_names_device_and_browser()
    {
        var (token, email) = await app.SignedInAdmin();
        // Turns on login notifications for this user; without this, no "New Login Detected" mail
        // is expected.
        Assert.Equal(HttpStatusCode.OK, (await app.Send("GET", "/api/auth/notificationBy/1/true", token: token)).Status);
        const string iPhone = "Mozilla/5.0 (iPhone; CPU iPhone OS 17_0 like Mac OS X) AppleWebKit/605.1.15 (KHTML, like Gecko) Version/17.0 Mobile/15E148 Safari/604.1";
        // The iPhone user agent should be reported as a mobile device running Mobile Safari on
        // iOS.
        await app.Send("POST", "/api/auth/login", new { email, password = TestApp.Password }, userAgent: iPhone);
        var html = (await TestApp.Mail(email, "New Login Detected"))["html"].ToString();
        Assert.Contains("Device: Mobile", html);
        Assert.Contains("Browser: Mobile Safari/iOS", html);
    }

    [Fact]
    public async Task Profile_edits_details_images_and_cover()
    {
        var (token, _) = await app.SignedInAdmin();
        // Anonymous type, so the following lines can use with to vary one property at a time.
        var profile = new { firstName = "Anna", organizationAddress = "2 Main St", organizationName = "Acme Two", organizationPhone = "555-0200", latitude = "41", longitude = "-75" };
        Assert.Equal(HttpStatusCode.OK, (await app.Send("PUT", "/api/profile", profile, token)).Status);
        Assert.Equal("Acme Two", (await app.Send("GET", "/api/profile", token: token)).Body["data"]["organizationName"].ToString());
        // An empty organization name or a whitespace-only first name is rejected.
        Assert.Equal(HttpStatusCode.BadRequest, (await app.Send("PUT", "/api/profile", profile with { organizationName = "" }, token)).Status);
        Assert.Equal(HttpStatusCode.BadRequest, (await app.Send("PUT", "/api/profile", profile with { firstName = " " }, token)).Status);
        // A new password that does not match its confirmation is reported through statusCode 400
        // in the body, which is what this checks rather than the HTTP status.
        var mismatch = await app.Send("PUT", "/api/profile", new { profile.firstName, profile.organizationAddress, profile.organizationName, profile.organizationPhone, currentPassword = TestApp.Password, newPassword = "Other#123", confirmNewPassword = "Other#124" }, token);
        Assert.Equal(400, mismatch.Body["statusCode"].GetValue<int>());

        async Task<HttpStatusCode> Upload(string name)
        {
            // Sends a four-byte file body under the form field "photo"; only the file name changes
            // between calls.
            var form = new MultipartFormDataContent { { new ByteArrayContent(new byte[] { 137, 80, 78, 71 }), "photo", name } };
            return (await app.Send("PUT", "/api/profile/update-image", form, token)).Status;
        }
        Assert.Equal(HttpStatusCode.OK, await Upload("first.png"));
        var first = (await app.Send("GET", "/api/auth/me", token: token)).Body["data"]["photo"].ToString();
        // The first photo URL is served right after the upload.
        Assert.Equal(HttpStatusCode.OK, (await Web.GetAsync(first)).StatusCode);
        Assert.Equal(HttpStatusCode.OK, await Upload("second.png"));
        // A second upload deletes the earlier stored image, so its URL now returns 404.
        Assert.Equal(HttpStatusCode.NotFound, (await Web.GetAsync(first)).StatusCode);
        // Names with a non-image extension or no extension at all are refused.
        Assert.Equal(HttpStatusCode.BadRequest, await Upload("notes.txt"));
        Assert.Equal(HttpStatusCode.BadRequest, await Upload("noext"));
        var signed = (await app.Send("GET", "/api/auth/me", token: token)).Body["data"]["admin"]["adminPhoto"].ToString();
        // The admin photo is a signed Google Cloud Storage URL, which can be fetched without
        // credentials.
        Assert.Contains("X-Goog-Signature=", signed);
        Assert.Equal(HttpStatusCode.OK, (await Web.GetAsync(signed)).StatusCode);

        var color = (await app.Send("GET", "/api/profile/cover-images", token: token)).Body["data"].AsArray().First(c => c["imageType"].ToString() == "Color");
        // Setting the same cover twice still succeeds, so repeating the update is harmless.
        Assert.Equal(HttpStatusCode.OK, (await app.Send("PUT", "/api/profile/update-cover", new { coverPhoto = color["id"].GetValue<int>() }, token)).Status);
        Assert.Equal(HttpStatusCode.OK, (await app.Send("PUT", "/api/profile/update-cover", new { coverPhoto = color["id"].GetValue<int>() }, token)).Status);
        Assert.Equal(color["color"].ToString(), (await app.Send("GET", "/api/auth/me", token: token)).Body["data"]["coverColor"].ToString());
    }
}
