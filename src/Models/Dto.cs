/*
 * Declares the shapes passed in and out other than the stored records: paging input and output,
 * validation error lists, token data, the current-user profile, and transfer objects for entities,
 * roles, notifications, customers, surveys, categories and the dashboard. These are plain property
 * bags, apart from one helper that turns an IdentityResult into a ValidationModel. Some of them
 * embed stored records directly instead of copying fields out, such as User in EntityBasicDto and
 * UserEntity in ReferralDetailDto.
 */
using Data.Utility.Constants;
using Data.Utility.EnumModels;
using Microsoft.AspNetCore.Identity;
using Models.Dto.Roles;
using Models.Validation;

namespace Models
{
    public class SearchPage
    {
        public int FilterBy { get; set; }
        /// <summary>
        /// CurrentPage starts at 1 and PageSize at 10, so a request that sets neither asks for the
        /// first ten rows.
        /// </summary>
        public int CurrentPage { get; set; } = 1;
        public string SearchTerm { get; set; }
        public int PageSize { get; set; } = 10;
    }

    public class PagedResult
    {
        /// <summary>
        /// Data is typed object, so the page can hold any item type.
        /// </summary>
        public object Data { get; set; }
        public int TotalCount { get; set; }
        public int CurrentPage { get; set; }
        public int PageSize { get; set; }
    }

    public static class CustomValidationModelBinding
    {
        /// <summary>
        /// Copies each error's Description into Errors, in order. A result with two errors gives a
        /// list of two strings; a succeeded result with no errors gives an empty list. Login is
        /// left null.
        /// </summary>
        public static ValidationModel IdentityValidationModelBinding(IdentityResult result) =>
            new ValidationModel { Errors = result.Errors.Select(x => x.Description).ToList() };
    }
}

namespace Models.Validation
{
    public class ValidationModel
    {
        /// <summary>
        /// Neither list is initialized, so both stay null unless they are set.
        /// </summary>
        public List<string> Login { get; set; }
        public List<string> Errors { get; set; }
    }
}

namespace Models.Constants
{
    /// <summary>
    /// A numbering separate from EntityTypes in Data.Utility.Constants, with SocialPlanner as 1 and
    /// Business as 2.
    /// </summary>
    public enum Entities { SocialPlanner = 1, Business = 2 }
}

namespace Models.Dto
{
    /// <summary>
    /// Combines token settings (Audience, Issuer, JwtKey, ExpiryDays) with per-user values such as
    /// ids, role names, timezone and tenant in one object.
    /// </summary>
    public class JwtToken
    {
        public string Audience { get; set; }
        public string Issuer { get; set; }
        public string JwtKey { get; set; }
        public int ExpiryDays { get; set; }
        public string RoleName { get; set; }
        public string ParentRoleName { get; set; }
        public string Timezone { get; set; }
        public string OwnerId { get; set; }
        public string ParentId { get; set; }
        public string UserEmail { get; set; }
        public string UserId { get; set; }
        public string UserName { get; set; }
        public bool NotificationByEmail { get; set; }
        public bool NotificationByPhone { get; set; }
        public Guid TenantId { get; set; }
    }

    public class RoleAccessesList
    {
        public int Id { get; set; }
        public string Name { get; set; }
    }

    public class SettingsDto
    {
        public string Timezone { get; set; }
    }

    public class NoteDto
    {
        public string Note { get; set; }
    }

    public class RequestDto
    {
        public long UserEntityId { get; set; }
        public NoteDto Notes { get; set; }
        public NoteDto RejectionNotes { get; set; }
    }

    public class Me
    {
        public string Id { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string Email { get; set; }
        public string ColorCode { get; set; }
        public EnumStatusModel UserType { get; set; }
        /// <summary>
        /// Nullable here, unlike EntityDetailDto.EntityType.
        /// </summary>
        public int? EntityType { get; set; }
        public string[] LinkedEntityName { get; set; }
        public RoleDto UserRole { get; set; }
        public string RoleName { get; set; }
        public int TotalInBounds { get; set; }
        public int TotalRequest { get; set; }
        public AdminDetails Admin { get; set; }
        public UserLocation UserLocation { get; set; }
        /// <summary>
        /// Reuses TimezoneItem, whose Language field carries the zone id.
        /// </summary>
        public TimezoneItem TimeZone { get; set; }
        public string CoverPhoto { get; set; }
        public string CoverColor { get; set; }
        public string CoverType { get; set; }
        public string Photo { get; set; }
        public bool EmailTwoFactorEnable { get; set; }
        public bool PhoneTwoFactorEnable { get; set; }
    }

    public class AdminDetails
    {
        public string AdminId { get; set; }
        public string AdminName { get; set; }
        public string OrganizationAddress { get; set; }
        public string OrganizationName { get; set; }
        public string OrganizationPhone { get; set; }
        public string AdminPhoto { get; set; }
        /// <summary>
        /// Coordinates are nullable here, while Tenant stores non-nullable decimals.
        /// </summary>
        public decimal? Latitude { get; set; }
        public decimal? Longitude { get; set; }
    }

    public class UserLocation
    {
        public string AddressLine { get; set; }
        public string OrganizationPhone { get; set; }
        public string OrganizationName { get; set; }
        public string OwnerPhoto { get; set; }
        public decimal? Latitude { get; set; }
        public decimal? Longitude { get; set; }
        /// <summary>
        /// Reuses EntityAddressDto, where each address lists its specialties as plain strings.
        /// </summary>
        public List<EntityAddressDto> UserAddress { get; set; }
    }

    public class EntityAddressDto
    {
        public long Id { get; set; }
        public string AddressLine1 { get; set; }
        public decimal? Latitude { get; set; }
        public decimal? Longitude { get; set; }
        public int Index { get; set; }
        public List<string> Specialties { get; set; }
    }

    public class EntityBasicDto
    {
        public long Id { get; set; }
        public string EntityId { get; set; }
        public int EntityType { get; set; }
        public string Phone { get; set; }
        /// <summary>
        /// Embeds the whole User record rather than selected fields, so everything on User and
        /// IdentityUser travels wherever this object goes.
        /// </summary>
        public DB.Users.User Entity { get; set; }
        public List<EntityAddressDto> EntityAddresses { get; set; }
    }

    public class EntityDetailDto
    {
        public long Id { get; set; }
        public string EntityId { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string Email { get; set; }
        public string Phone { get; set; }
        public string ProfileImage { get; set; }
        public string ColorCode { get; set; }
        public int EntityType { get; set; }
        public int Status { get; set; }
        public int CategoryId { get; set; }
        public string CategoryName { get; set; }
        public List<EntityAddressDto> Addresses { get; set; }
        public int TotalInBound { get; set; }
        public int TotalOutBound { get; set; }
    }
}

namespace Models.Dto.Roles
{
    public class RoleAccessDto
    {
        public int AccessId { get; set; }
        public string Name { get; set; }
    }

    public class RoleDto
    {
        public string Id { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// Typed IEnumerable, so it may be a lazy sequence unless whoever fills it materializes it.
        /// </summary>
        public IEnumerable<RoleAccessDto> RoleAccesses { get; set; }
    }
}

namespace Models.Dto.User
{
    public class NotificationUserDto
    {
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string Email { get; set; }
        public string ProfileImage { get; set; }
    }

    public class NotificationDto
    {
        public long Id { get; set; }
        public string Message { get; set; }
        public bool IsRead { get; set; }
        public DateTime CreatedAt { get; set; }
        public NotificationUserDto NotifyBy { get; set; }
        public NotificationUserDto NotifyTo { get; set; }
    }
}

namespace Models.Dto.Clients
{
    public class CustomerDto
    {
        public Guid Id { get; set; }
        public string FirstName { get; set; }
        public string MiddleName { get; set; }
        public string LastName { get; set; }
        public string Email { get; set; }
        public string Phone { get; set; }
        public int Gender { get; set; }
        public int? PreferredLanguage { get; set; }
        public string Address { get; set; }
    }

    public class ReferralDetailDto
    {
        public CustomerDto Customer { get; set; }
        public string CustomerNotes { get; set; }
        /// <summary>
        /// Holds stored UserEntity records directly, along with their navigation properties.
        /// </summary>
        public IEnumerable<DB.UserEntity> ReferralUsers { get; set; }
    }

    public class ReferralCompletedDto
    {
        public Guid CustomerId { get; set; }
        public long UserEntityId { get; set; }
        public string CustomerName { get; set; }
        public int? CustomerLanguage { get; set; }
        public string CustomerEmail { get; set; }
    }
}

namespace Models.Dto.CustomFields
{
    public class CustomFieldTableDisplayFieldsDto
    {
        public long Id { get; set; }
    }
}

namespace Models.Dto.Surveys
{
    public class SurveyQuestionDto
    {
        /// <summary>
        /// Nullable here, while SurveyQuestion.Id is not, so a question can be sent without an id.
        /// </summary>
        public long? Id { get; set; }
        public string Question { get; set; }
        public int QuestionType { get; set; }
    }

    public class SurveyDto
    {
        public long Id { get; set; }
        public string Title { get; set; }
        public int SurveyType { get; set; }
        public DateTime CreatedAt { get; set; }
        public List<SurveyQuestionDto> Questions { get; set; }
    }
}

namespace Models.Dto.CategoriesSpecialty
{
    public class CategoryDto
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string Color { get; set; }
    }
}

namespace Models.Dto.Dashboard
{
    /// <summary>
    /// Only Customers has an explicit number; the rest follow it. Inbound is 2, Categories 4, Map 6
    /// and ServiceProviders 8.
    /// </summary>
    public enum ReportTypes { Customers = 1, Inbound, Outbound, Categories, EntityLocations, Map, Entities, ServiceProviders }

    public class DashboardKPIsDto
    {
        /// <summary>
        /// Each section is typed object, so its shape is set by whoever fills it.
        /// </summary>
        public object CustomerKPIsDto { get; set; }
        public object ReferralInboundKPIsDto { get; set; }
        public object ReferralOutboundKPIsDto { get; set; }
        public object CategoryKPIsDto { get; set; }
        public object EntityLocationsKPIsDto { get; set; }
        public object EntityMapKPIsVM { get; set; }
        public object EntityKPIsDto { get; set; }
        public object SPKPIsDto { get; set; }
    }

    public class DashboardReport
    {
        public DashboardKPIsDto DashboardKPIsDto { get; set; }
        public string Title { get; set; }
        public DateTime GeneratedAt { get; set; }
    }

    public class GenerateReportDto
    {
        /// <summary>
        /// These property names are lower-case, unlike the other classes here. reportTypes selects
        /// sections by ReportTypes value.
        /// </summary>
        public DateTime from { get; set; }
        public DateTime to { get; set; }
        public string format { get; set; }
        public List<ReportTypes> reportTypes { get; set; }
    }

    public class UpdateReportDto
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
    }
}
