/*
 * Defines the stored records: Identity-based users and roles, tenants, notifications, categories
 * with specialties, entities with addresses and specialties, notes, custom fields, surveys and
 * answers, referrals, report records, customers and trails. Records refer to each other through id
 * properties, and some also expose virtual navigation properties for the linked record. User and
 * role ids are strings, inherited from IdentityUser and IdentityRole, while tenants and customers
 * use Guid keys. Status and type fields are plain ints, so nothing here limits them to the members
 * of any enum.
 */
using Microsoft.AspNetCore.Identity;

namespace Models.DB.Users
{
    /// <summary>
    /// Extends IdentityUser, so Id, Email, PhoneNumber and the password hash come from the Identity
    /// base class.
    /// </summary>
    public class User : IdentityUser
    {
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string CountryCode { get; set; }
        /// <summary>
        /// Nullable, so a user can exist without a tenant; Tenant is the matching navigation
        /// property.
        /// </summary>
        public Guid? TenantId { get; set; }
        public virtual Tenant Tenant { get; set; }
        /// <summary>
        /// ParentId and AdminId are strings, like the inherited Id, and have no navigation property
        /// to a user.
        /// </summary>
        public string ParentId { get; set; }
        public string AdminId { get; set; }
        /// <summary>
        /// Status and SuperAdminApprovalStatus are plain ints. The property
        /// SuperAdminApprovalStatus shares its name with the enum in Data.Utility.Constants but is
        /// not typed by it.
        /// </summary>
        public int Status { get; set; }
        public int SuperAdminApprovalStatus { get; set; }
        public bool NotificationByEmail { get; set; }
        public bool NotificationByMobile { get; set; }
        /// <summary>
        /// A nullable foreign key, so a user without a two-factor record has both this id and the
        /// navigation property unset.
        /// </summary>
        public int? UserTwoFactorAuthId { get; set; }
        public virtual UserTwoFactorAuth UserTwoFactorAuth { get; set; }
        public virtual Setting Settings { get; set; }
        /// <summary>
        /// A nullable id. The navigation property named CoverImages holds one CoverImage, not a
        /// collection.
        /// </summary>
        public int? CoverImageId { get; set; }
        public virtual CoverImage CoverImages { get; set; }
        public string ProfileImage { get; set; }
        public string ProfileImagePath { get; set; }
    }

    public class Tenant
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public string Address { get; set; }
        public string Phone { get; set; }
        public string CountryCode { get; set; }
        /// <summary>
        /// Non-nullable decimals, so a tenant with no coordinates reads as 0, 0 rather than as
        /// missing.
        /// </summary>
        public decimal Latitude { get; set; }
        public decimal Longitude { get; set; }
    }

    // No navigation back to User: Hangfire serializes this as a job argument.
    public class UserTwoFactorAuth
    {
        public int Id { get; set; }
        public bool EmailEnable { get; set; }
        public bool PhoneEnable { get; set; }
        public string EmailOTP { get; set; }
        public string PhoneOTP { get; set; }
        /// <summary>
        /// Each OTP has its own nullable expiry, so email and phone codes expire independently, and
        /// a null expiry means no expiry is stored.
        /// </summary>
        public DateTime? EmailOTPExpiry { get; set; }
        public DateTime? PhoneOTPExpiry { get; set; }
    }

    public class Setting
    {
        public int Id { get; set; }
        public string UserId { get; set; }
        public string Timezone { get; set; }
    }

    public class CoverImage
    {
        public int Id { get; set; }
        public string Path { get; set; }
        public string Color { get; set; }
        public string ImageType { get; set; }
    }

    public class UserSocialLink
    {
        public int Id { get; set; }
        public string UserId { get; set; }
        public string Name { get; set; }
        public string Url { get; set; }
    }

    public class BlockedToken
    {
        public int Id { get; set; }
        public string Token { get; set; }
        public DateTime ExpiresAt { get; set; }
    }
}

namespace Models.DB.Roles
{
    public class Role : IdentityRole
    {
        public string DisplayName { get; set; }
        public string OwnerId { get; set; }
        public DateTime CreatedAt { get; set; }
        /// <summary>
        /// Starts as an empty list, so a new role's RoleAccesses is never null before any access is
        /// added.
        /// </summary>
        public virtual ICollection<RoleAccess> RoleAccesses { get; set; } = new List<RoleAccess>();
    }

    public class RoleAccess
    {
        public int Id { get; set; }
        public string RoleId { get; set; }
        /// <summary>
        /// Name is a separate string stored on the row next to AccessId, rather than looked up from
        /// it.
        /// </summary>
        public int AccessId { get; set; }
        public string Name { get; set; }
    }
}

namespace Models.DB
{
    using Models.DB.Customers;
    using Models.DB.Users;

    public class Notification
    {
        /// <summary>
        /// Uses a long key. The two User navigation properties are NotifyBy, for the sender id, and
        /// NotifyTo, for the receiver id.
        /// </summary>
        public long Id { get; set; }
        public string Message { get; set; }
        public string NotifyById { get; set; }
        public virtual User NotifyBy { get; set; }
        public string NotifyToId { get; set; }
        public virtual User NotifyTo { get; set; }
        public bool IsRead { get; set; }
        /// <summary>
        /// Set to the UTC time when the object is constructed, unless a value is assigned
        /// afterwards; the other CreatedAt defaults in this file follow the same pattern.
        /// </summary>
        public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    }

    public class Category
    {
        public int Id { get; set; }
        /// <summary>
        /// A non-nullable Guid, unlike User.TenantId, so every category carries a tenant.
        /// </summary>
        public Guid TenantId { get; set; }
        public string Name { get; set; }
        public string Color { get; set; }
        public string CreatedById { get; set; }
        public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
        public virtual ICollection<Specialty> Specialties { get; set; } = new List<Specialty>();
    }

    public class Specialty
    {
        public int Id { get; set; }
        public int CategoryId { get; set; }
        public string Name { get; set; }
        public string AdminId { get; set; }
        public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    }

    /// <summary>
    /// Links a user record (EntityId and the navigation property Entity) to an owner, an admin, a
    /// tenant and a category. Specialties hang off the entity directly and also off each address.
    /// </summary>
    public class UserEntity
    {
        public long Id { get; set; }
        public string EntityId { get; set; }
        public virtual User Entity { get; set; }
        public string AdminId { get; set; }
        public string OwnerId { get; set; }
        public Guid TenantId { get; set; }
        public int EntityType { get; set; }
        public int CategoryId { get; set; }
        public virtual Category Category { get; set; }
        public string Phone { get; set; }
        public string ColorCode { get; set; }
        public string CreatedById { get; set; }
        public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
        public virtual ICollection<EntityAddress> EntityAddresses { get; set; } = new List<EntityAddress>();
        public virtual ICollection<EntitySpecialty> EntitySpecialties { get; set; } = new List<EntitySpecialty>();
    }

    public class EntityAddress
    {
        public long Id { get; set; }
        public long UserEntityId { get; set; }
        public string AddressLine1 { get; set; }
        public decimal? Latitude { get; set; }
        public decimal? Longitude { get; set; }
        public int Index { get; set; }
        public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
        public virtual ICollection<EntitySpecialty> Specialties { get; set; } = new List<EntitySpecialty>();
    }

    public class EntitySpecialty
    {
        public long Id { get; set; }
        public long UserEntityId { get; set; }
        /// <summary>
        /// Nullable, so a specialty row can be tied to one address or, when null, to the entity
        /// with no address.
        /// </summary>
        public long? EntityAddressId { get; set; }
        public int SpecialtyId { get; set; }
        public virtual Specialty Specialty { get; set; }
    }

    public class EntityRequest
    {
        public long Id { get; set; }
        public long UserEntityId { get; set; }
        public string RequestedById { get; set; }
        public string AdminId { get; set; }
        public int Status { get; set; }
        public string Note { get; set; }
        public string RejectionNote { get; set; }
    }

    /// <summary>
    /// Can point at an entity record by long id, at an entity user by string id, or at a customer
    /// by Guid. Each of these targets is optional.
    /// </summary>
    public class Note
    {
        public long Id { get; set; }
        public string OwnerId { get; set; }
        public string AuthorId { get; set; }
        public virtual User Author { get; set; }
        public long? UserEntityId { get; set; }
        public string EntityUserId { get; set; }
        public Guid? CustomerId { get; set; }
        public int NoteType { get; set; }
        public string Text { get; set; }
        public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    }

    public class CustomField
    {
        public long Id { get; set; }
        public string OwnerId { get; set; }
        public string Name { get; set; }
        public int TargetType { get; set; }
        public bool IsRequired { get; set; }
        public bool IsActive { get; set; } = true;
        public bool IsDisplay { get; set; }
        public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    }

    /// <summary>
    /// Holds one value, as a string, for one custom field. The nullable CustomerId and the string
    /// EntityUserId let the same row shape serve either kind of target.
    /// </summary>
    public class CustomFieldValue
    {
        public long Id { get; set; }
        public long CustomFieldId { get; set; }
        public virtual CustomField CustomField { get; set; }
        public Guid? CustomerId { get; set; }
        public string EntityUserId { get; set; }
        public string Value { get; set; }
    }

    public class Survey
    {
        public long Id { get; set; }
        public Guid TenantId { get; set; }
        public int SurveyType { get; set; }
        public string Title { get; set; }
        public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
        public virtual ICollection<SurveyQuestion> Questions { get; set; } = new List<SurveyQuestion>();
    }

    public class SurveyQuestion
    {
        public long Id { get; set; }
        public long SurveyId { get; set; }
        public string Question { get; set; }
        public int QuestionType { get; set; }
    }

    /// <summary>
    /// Ties one customer, one entity and one survey within a tenant, and owns its Answers list.
    /// </summary>
    public class CustomerSurvey
    {
        public long Id { get; set; }
        public Guid TenantId { get; set; }
        public Guid CustomerId { get; set; }
        public virtual Customer Customer { get; set; }
        public long UserEntityId { get; set; }
        public virtual UserEntity UserEntity { get; set; }
        public long SurveyId { get; set; }
        public virtual Survey Survey { get; set; }
        public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
        public virtual ICollection<CustomerSurveyAnswer> Answers { get; set; } = new List<CustomerSurveyAnswer>();
    }

    public class CustomerSurveyAnswer
    {
        public long Id { get; set; }
        public long CustomerSurveyId { get; set; }
        public long QuestionId { get; set; }
        public virtual SurveyQuestion Question { get; set; }
        /// <summary>
        /// The free-text Answer and the nullable Rating sit side by side, so a row can carry text,
        /// a rating, both or neither.
        /// </summary>
        public string Answer { get; set; }
        public int? Rating { get; set; }
    }

    public class Referral
    {
        public long Id { get; set; }
        /// <summary>
        /// GroupId is a Guid separate from the long Id, so several referral rows can share one
        /// group value.
        /// </summary>
        public Guid GroupId { get; set; }
        public Guid CustomerId { get; set; }
        public virtual Customer Customer { get; set; }
        public string ReferById { get; set; }
        public virtual User ReferBy { get; set; }
        public string ReferToId { get; set; }
        public virtual User ReferTo { get; set; }
        public long UserEntityId { get; set; }
        public virtual UserEntity UserEntity { get; set; }
        public string AssignedServiceProviderId { get; set; }
        public int Status { get; set; }
        public string RejectionNotes { get; set; }
        public string CustomerNotes { get; set; }
        public Guid TenantId { get; set; }
        public bool IsReinitiated { get; set; }
        public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
        /// <summary>
        /// Defaults to construction time, like CreatedAt. Nothing in this class refreshes it when
        /// the row changes, so any code that updates a referral has to set it.
        /// </summary>
        public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
    }

    public class DashboardReportRecord
    {
        public Guid Id { get; set; }
        /// <summary>
        /// Typed Guid, whereas User.Id is a string.
        /// </summary>
        public Guid UserId { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// FileUrls and ReportTypes are each a single string. GeneratedAt has no default, so it
        /// stays at DateTime's minimum value until assigned.
        /// </summary>
        public string FileUrls { get; set; }
        public string ReportTypes { get; set; }
        public DateTime GeneratedAt { get; set; }
    }
}

namespace Models.DB.Customers
{
    public class Customer
    {
        public Guid Id { get; set; }
        public string OwnerId { get; set; }
        public string FirstName { get; set; }
        public string MiddleName { get; set; }
        public string LastName { get; set; }
        public string Email { get; set; }
        public string Phone { get; set; }
        /// <summary>
        /// A non-nullable int, so an unset Gender is 0, which matches none of the Gender members 1
        /// to 3. PreferredLanguage, by contrast, is nullable.
        /// </summary>
        public int Gender { get; set; }
        public int? PreferredLanguage { get; set; }
        public string Address { get; set; }
        public string CreatedById { get; set; }
        public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    }

    /// <summary>
    /// Ties a titled record to a customer by Guid. Type and Status are ints, and the referring and
    /// changing users are string ids.
    /// </summary>
    public class Trail
    {
        public long Id { get; set; }
        public Guid CustomerId { get; set; }
        public string Title { get; set; }
        public int Type { get; set; }
        public string ReferById { get; set; }
        public string ReferToId { get; set; }
        public string Notes { get; set; }
        public string Comments { get; set; }
        public int Status { get; set; }
        public string ChangedById { get; set; }
        public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    }
}
