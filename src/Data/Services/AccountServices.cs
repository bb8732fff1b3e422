/*
 * Provides the data-layer services for tokens, settings, authentication, tenants, e-mail, cloud
 * storage, real-time messages, profiles, roles and notifications. Most services share the scoped
 * AppDbContext and save each change at once with SaveChangesAsync. TenantService.Delete and
 * NotificationService.MarkAllAsRead instead run bulk statements that bypass the change tracker.
 * Paged listings go through Paging.ToPageAsync, which counts, fetches one page and then maps the
 * rows in memory, where times are shifted into the caller's time zone. EmailService fills file
 * templates and sends through SendGrid, GoogleCloudStorageService uploads, deletes and signs
 * object URLs, and MessageHubService pushes SignalR events to users by id.
 */
using System.IdentityModel.Tokens.Jwt;
using System.Net;
using System.Security.Claims;
using System.Text;
using Data.Services.Contract;
using Data.Utility.Constants;
using Data.Utility.Helpers;
using Google;
using Google.Cloud.Storage.V1;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.SignalR;
using Microsoft.EntityFrameworkCore;
using Microsoft.IdentityModel.Tokens;
using Models;
using Models.DB;
using Models.DB.Roles;
using Models.DB.Users;
using Models.Dto;
using Models.Dto.User;
using Models.VM;
using Newtonsoft.Json;
using SendGrid;
using SendGrid.Helpers.Mail;

namespace Data.Services
{
    internal static class Paging
    {
        /// <summary>
        /// Runs two queries: a count over the whole filtered query, then a fetch of one page.
        /// PageSize of zero or less falls back to 10, and CurrentPage below 1 becomes 1; for
        /// example PageSize 20 with CurrentPage 3 skips 40 rows and takes 20. The map runs in
        /// memory on the fetched rows, so it may call methods the database cannot translate. The
        /// query needs an ordering for pages to be stable, since Skip/Take alone has no defined
        /// order.
        /// </summary>
        public static async Task<PagedResult> ToPageAsync<T, TOut>(this IQueryable<T> query, SearchPage page, Func<T, TOut> map)
        {
            var size = page.PageSize > 0 ? page.PageSize : 10;
            var current = Math.Max(page.CurrentPage, 1);
            var total = await query.CountAsync();
            var items = await query.Skip((current - 1) * size).Take(size).ToListAsync();
            return new PagedResult { Data = items.Select(map).ToList(), TotalCount = total, CurrentPage = current, PageSize = size };
        }

        /// <summary>
        /// Converts a UTC value for display in the given zone. Here it is called only inside the
        /// in-memory map step of paged listings.
        /// </summary>
        public static DateTime InZone(this DateTime utc, string timezone) => Utility.TimeZoneConverter.ConvertToTimezone(utc, timezone);
    }

    public class JwtService : IJwtService
    {
        private readonly AppDbContext db;
        public JwtService(AppDbContext db) => this.db = db;

        /// <summary>
        /// Builds an HMAC-SHA256 signed JWT whose claims become the principal the app reads back.
        /// Its NameIdentifier claim is also the user id that SignalR's default user provider
        /// matches in MessageHubService. Only RoleName gets an empty fallback; the Claim
        /// constructor throws on a null value, so every other field must be set. A fresh Jti makes
        /// each issued token string distinct, and AddBlockList stores that exact string. Expiry is
        /// ExpiryDays days from the current UTC time.
        /// </summary>
        public string GenerateJwtToken(JwtToken token)
        {
            var handler = new JwtSecurityTokenHandler();
            var descriptor = new SecurityTokenDescriptor
            {
                Subject = new ClaimsIdentity(new[]
                {
                    new Claim(ClaimTypes.NameIdentifier, token.UserId),
                    new Claim(ClaimTypes.Email, token.UserEmail),
                    new Claim(ClaimTypes.Name, token.UserName),
                    new Claim(ClaimTypes.Role, token.RoleName ?? string.Empty),
                    new Claim("urn:User-ParentId", token.ParentId),
                    new Claim("urn:OwnerId", token.OwnerId),
                    new Claim("urn:ParentRoleName", token.ParentRoleName),
                    new Claim("urn:Timezone", token.Timezone),
                    new Claim("urn:TenantId", token.TenantId.ToString()),
                    new Claim(JwtRegisteredClaimNames.Jti, Guid.NewGuid().ToString())
                }),
                Expires = DateTime.UtcNow.AddDays(token.ExpiryDays),
                Issuer = token.Issuer,
                Audience = token.Audience,
                SigningCredentials = new SigningCredentials(new SymmetricSecurityKey(Encoding.ASCII.GetBytes(token.JwtKey)), SecurityAlgorithms.HmacSha256Signature)
            };
            return handler.WriteToken(handler.CreateToken(descriptor));
        }

        // The token stays refused until it would have expired anyway.
        public async Task AddBlockList(string rawToken)
        {
            // ReadJwtToken only parses the token, and a malformed string throws here before
            // anything is saved. ValidTo is the exp time in UTC, matching the UtcNow comparison
            // below.
            db.BlockedTokens.Add(new BlockedToken { Token = rawToken, ExpiresAt = new JwtSecurityTokenHandler().ReadJwtToken(rawToken).ValidTo });
            // Each call also purges entries already past expiry, so the table holds only blocked
            // tokens that could still be presented. The purge and the insert commit together in
            // the one save.
            db.BlockedTokens.RemoveRange(db.BlockedTokens.Where(x => x.ExpiresAt < DateTime.UtcNow));
            await db.SaveChangesAsync();
        }
    }

    public class SettingService : ISettingService
    {
        private readonly AppDbContext db;
        public SettingService(AppDbContext db) => this.db = db;

        /// <summary>
        /// Yields null when the user has no setting row.
        /// </summary>
        public Task<Setting> Get(string userId) => db.Settings.FirstOrDefaultAsync(x => x.UserId == userId);

        /// <summary>
        /// Returns true when the row was written. Setting.UserId carries a unique index, so a
        /// second Add for the same user throws a database update exception on save rather than
        /// returning false.
        /// </summary>
        public async Task<bool> Add(string timezone, string userId)
        {
            db.Settings.Add(new Setting { UserId = userId, Timezone = timezone });
            return await db.SaveChangesAsync() > 0;
        }

        /// <summary>
        /// Returns false only when the user has no setting row. Otherwise it returns true, even
        /// when the timezone is unchanged and SaveChanges writes nothing.
        /// </summary>
        public async Task<bool> Update(string timezone, string userId)
        {
            var setting = await Get(userId);
            if (setting == null) return false;
            setting.Timezone = timezone;
            await db.SaveChangesAsync();
            return true;
        }
    }

    public class AuthService : IAuthService
    {
        private readonly AppDbContext db;
        public AuthService(AppDbContext db) => this.db = db;

        /// <summary>
        /// Eager-loads tenant, settings, cover images and two-factor data in one query; yields null
        /// for an unknown id.
        /// </summary>
        public Task<User> GetUser(string userId) => db.Users.Include(x => x.Tenant).Include(x => x.Settings)
            .Include(x => x.CoverImages).Include(x => x.UserTwoFactorAuth).FirstOrDefaultAsync(x => x.Id == userId);

        // A detached copy (as a Hangfire job hands it in) updates the row with its id.
        public async Task<int> AddOrUpdateTwoFactorAuth(UserTwoFactorAuth twoFactorAuth)
        {
            // An instance the context already tracks (added, modified or unchanged) needs only the
            // save below.
            if (db.Entry(twoFactorAuth).State == EntityState.Detached)
            {
                // Another instance with the same key may already be tracked, and attaching this
                // copy would then throw, so its values are copied onto the tracked one. Id 0 never
                // matches here. Otherwise an Id of 0 inserts a new row, and any other Id is
                // attached with every column marked modified.
                var tracked = db.UserTwoFactorAuths.Local.FirstOrDefault(x => x.Id == twoFactorAuth.Id && x.Id != 0);
                if (tracked != null) db.Entry(tracked).CurrentValues.SetValues(twoFactorAuth);
                else if (twoFactorAuth.Id == 0) db.UserTwoFactorAuths.Add(twoFactorAuth);
                else db.UserTwoFactorAuths.Update(twoFactorAuth);
            }
            await db.SaveChangesAsync();
            // After an insert, SaveChanges has filled in the generated key, so an object passed in
            // with Id 0 comes back with its new row id.
            return twoFactorAuth.Id;
        }
    }

    public class TenantService : ITenantService
    {
        private readonly AppDbContext db;
        public TenantService(AppDbContext db) => this.db = db;

        /// <summary>
        /// An unset Guid key is assigned by EF when the tenant is added, so the returned id is the
        /// stored one.
        /// </summary>
        public async Task<Guid> Add(Tenant tenant)
        {
            db.Tenants.Add(tenant);
            await db.SaveChangesAsync();
            return tenant.Id;
        }

        /// <summary>
        /// FindAsync returns an already tracked instance without querying, and null when no tenant
        /// has that id.
        /// </summary>
        public async Task<Tenant> Get(Guid id) => await db.Tenants.FindAsync(id);

        public async Task Update(Tenant tenant)
        {
            // Update attaches the tenant and marks every property modified, so all columns are
            // written, including ones the caller left at their defaults.
            db.Tenants.Update(tenant);
            await db.SaveChangesAsync();
        }

        /// <summary>
        /// Issues one DELETE straight away with no SaveChanges. Tracked Tenant instances stay
        /// tracked, and dependent rows follow the database's foreign-key rules.
        /// </summary>
        public Task Delete(Guid id) => db.Tenants.Where(x => x.Id == id).ExecuteDeleteAsync();
    }

    public class EmailService : IEmailService
    {
        private readonly IConfiguration configuration;
        public EmailService(IConfiguration configuration) => this.configuration = configuration;

        // With a language code, the subject and every upper-case key passed empty are looked up
        // in EmailTemplates/lang/<code>.json; with none the subject is the literal text.
        public async Task Send(EmailTemplateData data, string lang = null)
        {
            var subject = data.Subject;
            if (lang != null)
            {
                // The language file is a flat JSON object mapping keys to text. A missing file
                // throws before any mail is sent.
                var texts = JsonConvert.DeserializeObject<Dictionary<string, string>>(await File.ReadAllTextAsync(Path.Combine(data.TemplateFolder, "lang", lang + ".json")));
                // The subject doubles as a lookup key and falls back to itself, so an untranslated
                // subject is sent as given.
                subject = texts.GetValueOrDefault(subject, subject);
                // Keys with no lower-case letter and an empty value are text slots. ToList
                // snapshots them so the loop can write into Model. For example, TITLE with an
                // empty value is filled from the file, or set to an empty string when the file
                // lacks it, while Name stays empty because it has lower-case letters.
                foreach (var key in data.Model.Keys.Where(k => !k.Any(char.IsLower) && string.IsNullOrEmpty(data.Model[k])).ToList())
                    data.Model[key] = texts.GetValueOrDefault(key, string.Empty);
            }
            var html = await File.ReadAllTextAsync(Path.Combine(data.TemplateFolder, data.TemplateFileName));
            // Each {{key}} placeholder in the template is replaced by its model value;
            // placeholders with no matching key stay in the HTML as written.
            foreach (var (key, value) in data.Model)
                html = html.Replace("{{" + key + "}}", value);

            // A SendGrid client is created per call from the SendGrid configuration section, with
            // Host as the API base address.
            var client = new SendGridClient(new SendGridClientOptions { ApiKey = configuration["SendGrid:ApiKey"], Host = configuration["SendGrid:Host"] });
            // The mail is HTML only, because the plain-text body is passed as null.
            var message = MailHelper.CreateSingleEmail(new EmailAddress(configuration["SendGrid:FromEmail"], configuration["SendGrid:FromName"]), new EmailAddress(data.ToEmail), subject, null, html);
            var response = await client.SendEmailAsync(message);
            // A refused send surfaces as an exception, so a normal return means SendGrid accepted
            // the message.
            if (!response.IsSuccessStatusCode)
                throw new InvalidOperationException($"E-mail to '{data.ToEmail}' was refused: {response.StatusCode}");
        }
    }

    public class GoogleCloudStorageService : IGoogleCloudStorageService
    {
        private readonly StorageClient client;
        private readonly UrlSigner signer;
        private readonly string baseUrl;
        private readonly string bucket;

        public GoogleCloudStorageService(IConfiguration configuration)
        {
            baseUrl = configuration["GoogleCloud:BaseUrl"];
            bucket = configuration["GoogleCloud:Bucket"];
            // Storage calls go to the JSON API under BaseUrl and carry no credentials. URL signing
            // uses the configured HMAC key pair instead.
            client = new StorageClientBuilder { BaseUri = baseUrl + "/storage/v1/", UnauthenticatedAccess = true }.Build();
            signer = UrlSigner.FromBlobSigner(UrlSigner.HmacBlobSigner.Create(configuration["GoogleCloud:HmacId"], configuration["GoogleCloud:HmacSecret"]));
        }

        /// <summary>
        /// Public URLs are this prefix plus the escaped object name. With BaseUrl H and bucket b,
        /// object a/x y.png lives at H/b/a/x%20y.png, and ObjectName turns that URL back into a/x
        /// y.png.
        /// </summary>
        private string PublicPrefix => $"{baseUrl}/{bucket}/";

        // Callers pass either an object name or its public URL.
        private string ObjectName(string nameOrUrl) =>
            nameOrUrl.StartsWith(PublicPrefix) ? Uri.UnescapeDataString(nameOrUrl[PublicPrefix.Length..]) : nameOrUrl;

        /// <summary>
        /// Uploads with a public-read ACL. On success it returns Status 200 and the public URL,
        /// where each path segment is escaped separately so the slashes survive. A storage API
        /// error returns its HTTP status with a null Url, and any other exception propagates.
        /// </summary>
        public async Task<UploadResult> UploadPublicFileAsync(IFormFile file, string objectName)
        {
            try
            {
                using var stream = file.OpenReadStream();
                await client.UploadObjectAsync(bucket, objectName, file.ContentType, stream, new UploadObjectOptions { PredefinedAcl = PredefinedObjectAcl.PublicRead });
                return new UploadResult { Status = 200, Url = PublicPrefix + string.Join("/", objectName.Split('/').Select(Uri.EscapeDataString)) };
            }
            catch (GoogleApiException ex)
            {
                return new UploadResult { Status = (int)ex.HttpStatusCode };
            }
        }

        /// <summary>
        /// Takes either an object name or its public URL. A missing object throws unless
        /// throwIfMissing is false, and every other API error always throws.
        /// </summary>
        public async Task DeleteFileAsync(string name, bool throwIfMissing = true)
        {
            try
            {
                await client.DeleteObjectAsync(bucket, ObjectName(name));
            }
            catch (GoogleApiException ex) when (ex.HttpStatusCode == HttpStatusCode.NotFound && !throwIfMissing)
            {
            }
        }

        /// <summary>
        /// Takes either an object name or its public URL. With isPublic it returns the unsigned
        /// public address. Otherwise it returns an HMAC-signed URL valid for expiryMinutes (60 by
        /// default), whose scheme and host come from BaseUrl so it points at the same endpoint as
        /// the client.
        /// </summary>
        public async Task<string> GetSignedUrlAsync(string name, bool isPublic = false, int expiryMinutes = 60)
        {
            var objectName = ObjectName(name);
            if (isPublic) return PublicPrefix + objectName;
            var uri = new Uri(baseUrl);
            return await signer.SignAsync(UrlSigner.RequestTemplate.FromBucket(bucket).WithObjectName(objectName),
                UrlSigner.Options.FromDuration(TimeSpan.FromMinutes(expiryMinutes)).WithScheme(uri.Scheme).WithHost(uri.Authority));
        }
    }

    /// <summary>
    /// The hub exposes no client-callable methods; the server pushes to it through IHubContext.
    /// [Authorize] admits only authenticated connections, and their NameIdentifier claim is the
    /// user id that Clients.Users matches.
    /// </summary>
    [Authorize]
    public class MessageHub : Hub
    {
    }

    public class MessageHubService : IMessageHubService
    {
        private readonly IHubContext<MessageHub> hub;
        public MessageHubService(IHubContext<MessageHub> hub) => this.hub = hub;

        /// <summary>
        /// A null id list sends to nobody. The event names used in these methods must match the
        /// handlers the clients register.
        /// </summary>
        public Task SendNotification(string[] userIds, string message) =>
            hub.Clients.Users(userIds ?? Array.Empty<string>()).SendAsync("ReceiveNotification", message);

        public Task OnChangeRequestStatus(string[] userIds) =>
            hub.Clients.Users(userIds).SendAsync("RequestStatusChanged");

        public Task EntityAcceptInvitation(string[] userIds) =>
            hub.Clients.Users(userIds).SendAsync("EntityAcceptedInvitation");
    }

    public class ProfileService : IProfileService
    {
        private readonly AppDbContext db;
        public ProfileService(AppDbContext db) => this.db = db;

        /// <summary>
        /// Returns every cover image ordered by id, fully loaded into a list.
        /// </summary>
        public IEnumerable<CoverImage> GetAllCoverImages() => db.CoverImages.OrderBy(x => x.Id).ToList();

        /// <summary>
        /// Upserts links per user by name: an existing row with the same UserId and Name gets the
        /// new Url, and an unknown name adds a row. Names absent from the list are left untouched.
        /// It makes one lookup query per link, then one save for all of them.
        /// </summary>
        public async Task AddNUpdateSocialLinks(List<UserSocialLinkVM> links, string userId)
        {
            foreach (var link in links)
            {
                var stored = await db.UserSocialLinks.FirstOrDefaultAsync(x => x.UserId == userId && x.Name == link.Name);
                if (stored == null) db.UserSocialLinks.Add(new UserSocialLink { UserId = userId, Name = link.Name, Url = link.Url });
                else stored.Url = link.Url;
            }
            await db.SaveChangesAsync();
        }

        /// <summary>
        /// vm.CoverPhoto is a CoverImage id. The method returns false when either the user or that
        /// image does not exist, and in that case it sets no cover.
        /// </summary>
        public async Task<bool> UpdateProfileCover(ProfileCoverVM vm, string userId)
        {
            var user = await db.Users.FindAsync(userId);
            if (user == null || await db.CoverImages.FindAsync(vm.CoverPhoto) == null) return false;
            user.CoverImageId = vm.CoverPhoto;
            await db.SaveChangesAsync();
            return true;
        }
    }

    public class RoleService : IRoleService
    {
        private readonly AppDbContext db;
        private readonly RoleManager<Role> roleManager;

        public RoleService(AppDbContext db, RoleManager<Role> roleManager)
        {
            this.db = db;
            this.roleManager = roleManager;
        }

        /// <summary>
        /// Matches the stored Name; for roles made by AddRole that is a generated GUID, not the
        /// DisplayName.
        /// </summary>
        public Task<Role> GetByName(string roleName) => db.Roles.FirstOrDefaultAsync(x => x.Name == roleName);

        /// <summary>
        /// Returns an unpaged id and display-name list of the owner's roles, in alphabetical order.
        /// </summary>
        public async Task<object> GetAll(string ownerId) =>
            await db.Roles.Where(x => x.OwnerId == ownerId).OrderBy(x => x.DisplayName).Select(x => new { x.Id, Name = x.DisplayName }).ToListAsync();

        /// <summary>
        /// Searches DisplayName for a case-insensitive substring, and an empty term matches every
        /// role. Results are newest first, and accesses are projected in the database. CreatedAt is
        /// shifted into the caller's zone in the paging map step.
        /// </summary>
        public async Task<object> GetAll(string ownerId, SearchPage page, string timezone) =>
            await db.Roles.Where(x => x.OwnerId == ownerId && (string.IsNullOrEmpty(page.SearchTerm) || x.DisplayName.ToLower().Contains(page.SearchTerm.ToLower())))
                .OrderByDescending(x => x.CreatedAt)
                .Select(x => new { x.Id, x.DisplayName, x.CreatedAt, Accesses = x.RoleAccesses.Select(a => new { a.AccessId, a.Name }).ToList() })
                .ToPageAsync(page, x => new { x.Id, Name = x.DisplayName, CreatedAt = x.CreatedAt.InZone(timezone), RoleAccesses = x.Accesses });

        /// <summary>
        /// Compares the trimmed name with DisplayName within one owner, ignoring case, so " Admin "
        /// matches "admin".
        /// </summary>
        public bool IsExist(string name, string ownerId) => db.Roles.Any(x => x.OwnerId == ownerId && x.DisplayName.ToLower() == name.Trim().ToLower());

        // The stored Name only has to be unique system-wide; DisplayName is what the owner sees.
        public async Task<bool> AddRole(RoleVM vm, string ownerId)
        {
            var role = new Role { Name = Guid.NewGuid().ToString(), DisplayName = vm.Name.Trim(), OwnerId = ownerId, CreatedAt = DateTime.UtcNow };
            // Accesses are attached before CreateAsync, so the role and its access rows are saved
            // in the same call.
            SetAccesses(role, vm.RoleAccess);
            // Returns false when Identity rejects the role, for example through a failed
            // validator; the error details are not passed back.
            return (await roleManager.CreateAsync(role)).Succeeded;
        }

        public async Task<bool> UpdateRole(RoleVM vm, string ownerId)
        {
            // Scoped to the owner, so a role id belonging to another owner gives false.
            var role = await db.Roles.FirstOrDefaultAsync(x => x.Id == vm.Id && x.OwnerId == ownerId);
            if (role == null) return false;
            role.DisplayName = vm.Name.Trim();
            // A null access list keeps the current accesses, while an empty list removes them all.
            if (vm.RoleAccess != null)
            {
                db.RoleAccesses.RemoveRange(role.RoleAccesses);
                SetAccesses(role, vm.RoleAccess);
            }
            await db.SaveChangesAsync();
            return true;
        }

        public async Task<bool> DeleteRole(string id, string ownerId)
        {
            var role = await db.Roles.FirstOrDefaultAsync(x => x.Id == id && x.OwnerId == ownerId);
            if (role == null) return false;
            // Access rows are removed explicitly, then the role, and both go out in one save.
            db.RoleAccesses.RemoveRange(role.RoleAccesses);
            db.Roles.Remove(role);
            await db.SaveChangesAsync();
            return true;
        }

        /// <summary>
        /// Keeps only ids present in RoleAccesses.RoleAccessList and takes each name from that
        /// list. Unknown ids are dropped, and a null list yields no accesses. For example, ids [2,
        /// 99] where only 2 is known give a single RoleAccess for 2.
        /// </summary>
        private static void SetAccesses(Role role, IEnumerable<int> accessIds)
        {
            role.RoleAccesses = RoleAccesses.RoleAccessList.Where(x => accessIds?.Contains(x.Id) == true)
                .Select(x => new RoleAccess { AccessId = x.Id, Name = x.Name }).ToList();
        }
    }

    public class NotificationService : INotificationService
    {
        private readonly AppDbContext db;
        public NotificationService(AppDbContext db) => this.db = db;

        public async Task Add(Notification notification)
        {
            db.Notifications.Add(notification);
            await db.SaveChangesAsync();
        }

        // An owner sees what is addressed to it and what it made with no recipient. FilterBy 1
        // keeps the unread ones only.
        private IQueryable<Notification> Of(string ownerId) =>
            db.Notifications.Where(x => x.NotifyToId == ownerId || (x.NotifyToId == null && x.NotifyById == ownerId));

        /// <summary>
        /// Results are newest first. Sender or recipient can be null after that user is deleted,
        /// because the links are set to null, so each is projected only when present. CreatedAt is
        /// shifted into the caller's zone after the page is fetched.
        /// </summary>
        public Task<PagedResult> GetAll(string ownerId, string timezone, SearchPage page) =>
            Of(ownerId).Where(x => page.FilterBy != 1 || !x.IsRead).OrderByDescending(x => x.CreatedAt)
                .Select(x => new NotificationDto
                {
                    Id = x.Id,
                    Message = x.Message,
                    IsRead = x.IsRead,
                    CreatedAt = x.CreatedAt,
                    NotifyBy = x.NotifyBy == null ? null : new NotificationUserDto { FirstName = x.NotifyBy.FirstName, LastName = x.NotifyBy.LastName, Email = x.NotifyBy.Email, ProfileImage = x.NotifyBy.ProfileImage },
                    NotifyTo = x.NotifyTo == null ? null : new NotificationUserDto { FirstName = x.NotifyTo.FirstName, LastName = x.NotifyTo.LastName, Email = x.NotifyTo.Email, ProfileImage = x.NotifyTo.ProfileImage }
                })
                .ToPageAsync(page, x => { x.CreatedAt = x.CreatedAt.InZone(timezone); return x; });

        /// <summary>
        /// Runs one UPDATE straight in the database over the owner's unread notifications and
        /// returns the count of rows changed. Instances already tracked keep their old IsRead
        /// value.
        /// </summary>
        public Task<int> MarkAllAsRead(string ownerId) =>
            Of(ownerId).Where(x => !x.IsRead).ExecuteUpdateAsync(s => s.SetProperty(x => x.IsRead, true));
    }
}
