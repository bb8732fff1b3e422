/*
 * Configures and starts the web API. It registers a PostgreSQL-backed EF Core context, ASP.NET
 * Identity with lockout, JWT bearer authentication with a block-list check, controllers, SignalR,
 * AutoMapper profiles, Hangfire and the scoped domain services. After the app is built, one scope
 * creates the schema and seeds the two roles and the cover images, but only where they are
 * missing. The middleware pipeline then runs in a fixed order: static files, routing, CORS,
 * authentication, authorization, controllers and the notification hub. EncryptionHelper.Key is
 * static state set from configuration before anything else runs.
 */
using System.IdentityModel.Tokens.Jwt;
using System.Text;
using Data;
using Data.Services;
using Data.Services.Contract;
using Data.Utility.Constants;
using Data.Utility.Helpers;
using Hangfire;
using Hangfire.PostgreSql;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.IdentityModel.Tokens;
using Models.DB.Roles;
using Models.DB.Users;
using Models.Dto;
using Models.Dto.Roles;

var builder = WebApplication.CreateBuilder(args);
var configuration = builder.Configuration;
var connectionString = configuration.GetConnectionString("DefaultConnection");
// Process-wide static key, set once before any request is served; a missing EncryptionKey setting
// leaves it null, because the configuration indexer returns null for absent keys.
EncryptionHelper.Key = configuration["EncryptionKey"];

// Lazy-loading proxies load navigation properties on first access, so each such access can issue
// its own query.
builder.Services.AddDbContext<AppDbContext>(o => o.UseLazyLoadingProxies().UseNpgsql(connectionString));
builder.Services.AddIdentity<User, Role>(o =>
    {
        o.User.RequireUniqueEmail = true;
        // Five failed sign-in or code checks lock the account for fifteen minutes; AccountTests
        // relies on this by sending five bad OTPs and then seeing the correct one refused.
        o.Lockout.MaxFailedAccessAttempts = 5;
        o.Lockout.DefaultLockoutTimeSpan = TimeSpan.FromMinutes(15);
    })
    .AddEntityFrameworkStores<AppDbContext>()
    .AddDefaultTokenProviders();

// AddIdentity makes its cookie the default; the API authenticates with bearer tokens.
builder.Services.AddAuthentication(o =>
    {
        // Setting all three defaults means a plain [Authorize] authenticates and challenges with
        // the bearer handler, so a missing token yields 401 rather than a cookie redirect.
        o.DefaultScheme = JwtBearerDefaults.AuthenticationScheme;
        o.DefaultAuthenticateScheme = JwtBearerDefaults.AuthenticationScheme;
        o.DefaultChallengeScheme = JwtBearerDefaults.AuthenticationScheme;
    })
    .AddJwtBearer(o =>
    {
        // A token is accepted only if its issuer, audience, expiry and signature all check out;
        // the signing key is the ASCII bytes of Jwt:Key, so issuing and validating must use the
        // same setting.
        o.TokenValidationParameters = new TokenValidationParameters
        {
            ValidateIssuer = true,
            ValidateAudience = true,
            ValidateLifetime = true,
            ValidateIssuerSigningKey = true,
            ValidIssuer = configuration["Jwt:Issuer"],
            ValidAudience = configuration["Jwt:Audience"],
            IssuerSigningKey = new SymmetricSecurityKey(Encoding.ASCII.GetBytes(configuration["Jwt:Key"]))
        };
        o.Events = new JwtBearerEvents
        {
            // SignalR clients send the token in the query string.
            OnMessageReceived = context =>
            {
                // Only hub requests read the query string. When access_token is absent, Token
                // stays null and the handler falls back to the Authorization header.
                if (context.HttpContext.Request.Path.StartsWithSegments("/hubs"))
                    context.Token = context.Request.Query["access_token"];
                return Task.CompletedTask;
            },
            // A token on the block list (logout, timezone change) is refused.
            OnTokenValidated = async context =>
            {
                // The whole encoded token string is compared, since the block list stores tokens
                // in that form.
                var raw = (context.SecurityToken as Microsoft.IdentityModel.JsonWebTokens.JsonWebToken)?.EncodedToken;
                // Resolved from the request's services, so this is the same scoped context that
                // the request's controllers and services use.
                var db = context.HttpContext.RequestServices.GetRequiredService<AppDbContext>();
                // Each authenticated request costs one database query here; a match fails
                // authentication even though the signature and lifetime were valid.
                if (await db.BlockedTokens.AnyAsync(x => x.Token == raw))
                    context.Fail("The token has been revoked");
            }
        };
    });

builder.Services.AddCors(o => o.AddPolicy("AllowAllOrigin", p => p.AllowAnyOrigin().AllowAnyHeader().AllowAnyMethod()));
builder.Services.AddControllers();
// Invalid models no longer get an automatic 400, so each controller or service must return its own
// BadRequest; the tests expect 400 for empty names and bad tokens.
builder.Services.Configure<ApiBehaviorOptions>(o => o.SuppressModelStateInvalidFilter = true);
builder.Services.AddHttpContextAccessor();
builder.Services.AddSignalR();
builder.Services.AddAutoMapper(cfg =>
{
    cfg.CreateMap<User, Me>();
    // Clients see the role's DisplayName as its name; the seeded roles set DisplayName equal to
    // Name, so the two agree until a display name is changed.
    cfg.CreateMap<Role, RoleDto>().ForMember(d => d.Name, o => o.MapFrom(s => s.DisplayName));
    cfg.CreateMap<RoleAccess, RoleAccessDto>();
});
// Hangfire uses the same connection string as the application, so its job tables sit in the
// application database; queues are polled every second, so a queued job starts about a second
// later at most.
builder.Services.AddHangfire(c => c.UsePostgreSqlStorage(o => o.UseNpgsqlConnection(connectionString),
    new PostgreSqlStorageOptions { QueuePollInterval = TimeSpan.FromSeconds(1) }));
// Workers run inside this web process, so jobs stop when the API stops.
builder.Services.AddHangfireServer();

// Scoped lifetime gives one instance per request, sharing that request's AppDbContext.
builder.Services.AddScoped<IJwtService, JwtService>();
builder.Services.AddScoped<ISettingService, SettingService>();
builder.Services.AddScoped<IAuthService, AuthService>();
builder.Services.AddScoped<ITenantService, TenantService>();
builder.Services.AddScoped<IEmailService, EmailService>();
builder.Services.AddScoped<IGoogleCloudStorageService, GoogleCloudStorageService>();
builder.Services.AddScoped<IMessageHubService, MessageHubService>();
builder.Services.AddScoped<IProfileService, ProfileService>();
builder.Services.AddScoped<IRoleService, RoleService>();
builder.Services.AddScoped<INotificationService, NotificationService>();
builder.Services.AddScoped<ICategoryService, CategoryService>();
builder.Services.AddScoped<ISpecialtyService, SpecialtyService>();
builder.Services.AddScoped<IEntityService, EntityService>();
builder.Services.AddScoped<IEntityRequestService, EntityRequestService>();
builder.Services.AddScoped<IEntityLocationService, EntityLocationService>();
builder.Services.AddScoped<INotesService, NotesService>();
builder.Services.AddScoped<ICustomFieldService, CustomFieldService>();
builder.Services.AddScoped<ICustomerService, CustomerService>();
builder.Services.AddScoped<ITrailService, TrailService>();
builder.Services.AddScoped<ISurveyService, SurveyService>();
builder.Services.AddScoped<IReferService, ReferService>();
builder.Services.AddScoped<IDashboardReportService, DashboardReportService>();
builder.Services.AddScoped<ICsvReportGenerator, CsvReportGenerator>();
builder.Services.AddScoped<IPdfReportGenerator, PdfReportGenerator>();
builder.Services.AddScoped<IDashboardService, DashboardService>();
builder.Services.AddScoped<IAttachmentService, AttachmentService>();
builder.Services.AddScoped<ILocationService, LocationService>();
builder.Services.AddScoped<IImageConverter, ImageConverter>();

var app = builder.Build();

// The schema is made before Hangfire first touches the database, which then holds its tables too.
using (var scope = app.Services.CreateScope())
{
    var db = scope.ServiceProvider.GetRequiredService<AppDbContext>();
    // EnsureCreated builds the schema from the model only when the database has none; it does
    // nothing to an existing database and does not run migrations.
    db.Database.EnsureCreated();
    // Only role names not already stored are added, so restarts do not duplicate roles; each new
    // role gets an access row for every entry in RoleAccessList.
    foreach (var name in new[] { RolesConstant.AdminRole, RolesConstant.EntityRole }.Where(n => !db.Roles.Any(r => r.Name == n)))
        db.Roles.Add(new Role
        {
            Name = name,
            NormalizedName = name.ToUpperInvariant(),
            DisplayName = name,
            CreatedAt = DateTime.UtcNow,
            RoleAccesses = RoleAccesses.RoleAccessList.Select(x => new RoleAccess { AccessId = x.Id, Name = x.Name }).ToList()
        });
    // Cover images are seeded only into an empty table: texture rows carry a Path, and color rows
    // carry a Color instead.
    if (!db.CoverImages.Any())
        db.CoverImages.AddRange(
            new CoverImage { Path = "CoverImages/cover-1.png", ImageType = "Texture" },
            new CoverImage { Path = "CoverImages/cover-2.png", ImageType = "Texture" },
            new CoverImage { Path = "CoverImages/cover-3.png", ImageType = "Texture" },
            new CoverImage { Color = "#1E3A8A", ImageType = "Color" },
            new CoverImage { Color = "#0F766E", ImageType = "Color" });
    // A single save commits both seeds together.
    db.SaveChanges();
}

app.UseStaticFiles();
// Routing runs before CORS and authentication, so they see the chosen endpoint's metadata;
// authentication must come before authorization, or every [Authorize] check would see an anonymous
// user.
app.UseRouting();
app.UseCors();
app.UseAuthentication();
app.UseAuthorization();
app.MapControllers();
// The hub sits under /hubs, so the OnMessageReceived handler takes its token from the query
// string.
app.MapHub<MessageHub>("/hubs/notification");
app.Run();

public partial class Program { }
