/*
 * Sets up the EF Core database context on top of ASP.NET Core Identity. Identity supplies the user
 * and role tables keyed by string ids, and the context adds one set per application table.
 * OnModelCreating then sets the relationships and column types the services depend on: the user's
 * one-to-one setting, user links that are cleared rather than deleted, and the report timestamp
 * column.
 */
using Microsoft.AspNetCore.Identity.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore;
using Models.DB;
using Models.DB.Customers;
using Models.DB.Roles;
using Models.DB.Users;

namespace Data
{
    /// <summary>
    /// User and Role are keyed by string, matching the string user ids that services such as
    /// AuthService.GetUser look up.
    /// </summary>
    public class AppDbContext : IdentityDbContext<User, Role, string>
    {
        public AppDbContext(DbContextOptions<AppDbContext> options) : base(options) { }

        public DbSet<Tenant> Tenants { get; set; }
        public DbSet<UserTwoFactorAuth> UserTwoFactorAuths { get; set; }
        public DbSet<Setting> Settings { get; set; }
        public DbSet<CoverImage> CoverImages { get; set; }
        public DbSet<UserSocialLink> UserSocialLinks { get; set; }
        public DbSet<BlockedToken> BlockedTokens { get; set; }
        public DbSet<RoleAccess> RoleAccesses { get; set; }
        public DbSet<Notification> Notifications { get; set; }
        public DbSet<Category> Categories { get; set; }
        public DbSet<Specialty> Specialties { get; set; }
        public DbSet<UserEntity> UserEntities { get; set; }
        public DbSet<EntityAddress> EntityAddresses { get; set; }
        public DbSet<EntitySpecialty> EntitySpecialties { get; set; }
        public DbSet<EntityRequest> EntityRequests { get; set; }
        public DbSet<Note> Notes { get; set; }
        public DbSet<CustomField> CustomFields { get; set; }
        public DbSet<CustomFieldValue> CustomFieldValues { get; set; }
        public DbSet<Survey> Surveys { get; set; }
        public DbSet<SurveyQuestion> SurveyQuestions { get; set; }
        public DbSet<CustomerSurvey> CustomerSurveys { get; set; }
        public DbSet<CustomerSurveyAnswer> CustomerSurveyAnswers { get; set; }
        public DbSet<Customer> Customers { get; set; }
        public DbSet<Trail> Trails { get; set; }
        public DbSet<Referral> Referrals { get; set; }
        public DbSet<DashboardReportRecord> DashboardReports { get; set; }

        protected override void OnModelCreating(ModelBuilder builder)
        {
            // Must run first, because it maps the Identity tables for User and Role that the calls
            // below build on.
            base.OnModelCreating(builder);
            // Each user has at most one Setting, joined through Setting.UserId. Deleting the user
            // deletes that setting, and WithOne() with no argument means Setting has no navigation
            // back to User.
            builder.Entity<User>().HasOne(x => x.Settings).WithOne().HasForeignKey<Setting>(x => x.UserId).OnDelete(DeleteBehavior.Cascade);
            // The unique index enforces the one-to-one in the database, so a second setting row
            // for the same user fails on save.
            builder.Entity<Setting>().HasIndex(x => x.UserId).IsUnique();
            // With SetNull, deleting a sender or recipient user keeps the notification and nulls
            // its link; the same holds on the next line. NotificationService.GetAll checks both
            // links for null for this reason.
            builder.Entity<Notification>().HasOne(x => x.NotifyBy).WithMany().HasForeignKey(x => x.NotifyById).OnDelete(DeleteBehavior.SetNull);
            builder.Entity<Notification>().HasOne(x => x.NotifyTo).WithMany().HasForeignKey(x => x.NotifyToId).OnDelete(DeleteBehavior.SetNull);
            // Referrals survive deletion of either user in the same way, with a null referrer or
            // referee id.
            builder.Entity<Referral>().HasOne(x => x.ReferBy).WithMany().HasForeignKey(x => x.ReferById).OnDelete(DeleteBehavior.SetNull);
            builder.Entity<Referral>().HasOne(x => x.ReferTo).WithMany().HasForeignKey(x => x.ReferToId).OnDelete(DeleteBehavior.SetNull);
            // A note keeps its text when its author is deleted, with AuthorId set to null.
            builder.Entity<Note>().HasOne(x => x.Author).WithMany().HasForeignKey(x => x.AuthorId).OnDelete(DeleteBehavior.SetNull);
            // The report time is kept as the wall-clock time the report shows.
            builder.Entity<DashboardReportRecord>().Property(x => x.GeneratedAt).HasColumnType("timestamp without time zone");
            // No delete behaviour is set here, so EF's default applies: cascade when EntityId is
            // required, client-side set-null when it is optional.
            builder.Entity<UserEntity>().HasOne(x => x.Entity).WithMany().HasForeignKey(x => x.EntityId);
        }
    }
}
