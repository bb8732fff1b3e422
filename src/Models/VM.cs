/*
 * Declares the request bodies: registration, login and password flows, two-factor checks, profile
 * and cover updates, roles, map searches, entities and addresses, notes, customers and custom
 * fields, survey answers, categories, referrals and referral status changes. All are property bags
 * with no logic, and exactly two carry an uploaded file as IFormFile. Several fields mirror stored
 * records in Models.DB but with different types, such as coordinates as strings or Gender as a
 * nullable int. Such values have to be converted or defaulted before they are stored.
 */
using Microsoft.AspNetCore.Http;

namespace Models.VM
{
    public class RegisterVM
    {
        public string Email { get; set; }
        public string Password { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string CountryCode { get; set; }
        public string OrganizationName { get; set; }
        public string OrganizationAddress { get; set; }
        public string OrganizationPhone { get; set; }
        public string OrganizationCountryCode { get; set; }
        /// <summary>
        /// Latitude and Longitude arrive as strings while Tenant stores decimals, so they must be
        /// parsed before they can be stored there.
        /// </summary>
        public string Latitude { get; set; }
        public string Longitude { get; set; }
    }

    public class LoginVM
    {
        public string Email { get; set; }
        public string Password { get; set; }
    }

    public class AuthTokenVM
    {
        public string Token { get; set; }
    }

    public class InvitationAcceptedVM
    {
        public string Token { get; set; }
        public string Password { get; set; }
    }

    public class ForgotPasswordVM
    {
        public string Email { get; set; }
    }

    public class ResetPasswordVM
    {
        public string Token { get; set; }
        public string Password { get; set; }
    }

    public class TwoFactorAuthVM
    {
        public string Email { get; set; }
        public string OTP { get; set; }
    }

    public class ForgotPasswordTokenVM
    {
        public string Email { get; set; }
        public string Token { get; set; }
    }

    public class UserSocialLinkVM
    {
        public string Name { get; set; }
        public string Url { get; set; }
    }

    public class ProfileVM
    {
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string Email { get; set; }
        public string OrganizationAddress { get; set; }
        public string OrganizationName { get; set; }
        public string OrganizationPhone { get; set; }
        public string OrganizationCountryCode { get; set; }
        public bool NotificationByEmail { get; set; }
        public bool NotificationByMobile { get; set; }
        public List<UserSocialLinkVM> UserSocialLinks { get; set; }
        public string Latitude { get; set; }
        public string Longitude { get; set; }
        public string Phone { get; set; }
        /// <summary>
        /// CurrentPassword, NewPassword and ConfirmNewPassword travel in the same body as the
        /// profile fields, so one request can carry both kinds of change.
        /// </summary>
        public string CurrentPassword { get; set; }
        public string NewPassword { get; set; }
        public string ConfirmNewPassword { get; set; }
    }

    public class ProfileImgVM
    {
        public IFormFile Photo { get; set; }
    }

    /// <summary>Picks a cover from the catalogue by its id.</summary>
    public class ProfileCoverVM
    {
        public int CoverPhoto { get; set; }
    }

    public class RoleVM
    {
        public string Id { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// Plain ints. RoleAccesses.RoleAccessList hands out ids 1 to 6 from the Accesses enum.
        /// </summary>
        public IEnumerable<int> RoleAccess { get; set; }
    }

    public class MapSearchPage
    {
        public string SearchTerm { get; set; }
        public int? CategoryId { get; set; }
        public int? EntityType { get; set; }
        /// <summary>
        /// Every filter is nullable, so a search can leave out the category, the entity type, or
        /// any edge of the latitude and longitude box.
        /// </summary>
        public decimal? MinLatitude { get; set; }
        public decimal? MaxLatitude { get; set; }
        public decimal? MinLongitude { get; set; }
        public decimal? MaxLongitude { get; set; }
    }

    public class EntityVM
    {
        public int EntityType { get; set; }
        public string Email { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public int CategoryId { get; set; }
        public string Phone { get; set; }
        public string ColorCode { get; set; }
        /// <summary>
        /// Carries both an uploaded Photo and a ProfileImage string.
        /// </summary>
        public IFormFile Photo { get; set; }
        public string ProfileImage { get; set; }
        public int Status { get; set; }
    }

    public class UserAddressVM
    {
        public string AddressLine1 { get; set; }
        public decimal? Latitude { get; set; }
        public decimal? Longitude { get; set; }
        public int Index { get; set; }
        /// <summary>
        /// Ints, the same type as Specialty.Id.
        /// </summary>
        public List<int> SpecialtyIds { get; set; }
    }

    public class NotesEntityVM
    {
        public string EntityId { get; set; }
        public string Note { get; set; }
        public int NoteType { get; set; }
    }

    public class NotesCustomerVM
    {
        public Guid CustomerId { get; set; }
        public string Note { get; set; }
        public int NoteType { get; set; }
    }

    public class CustomerVM
    {
        public string FirstName { get; set; }
        public string MiddleName { get; set; }
        public string LastName { get; set; }
        public string Email { get; set; }
        public string Phone { get; set; }
        /// <summary>
        /// Gender and PreferredLanguage are nullable here, while Customer.Gender is a non-nullable
        /// int that reads 0 when unset.
        /// </summary>
        public int? Gender { get; set; }
        public int? PreferredLanguage { get; set; }
        public string Address { get; set; }
    }

    public class CustomFieldInputVM
    {
        public long CustomFieldId { get; set; }
        public string Value { get; set; }
    }

    public class CustomerCustomFieldVM
    {
        public IEnumerable<CustomFieldInputVM> CustomFieldsInputs { get; set; }
    }

    public class CustomFieldVM
    {
        public string Name { get; set; }
        public int TargetType { get; set; }
        public bool IsRequired { get; set; }
    }

    /// <summary>
    /// Has the same three fields as CustomFieldVM.
    /// </summary>
    public class CustomFieldUpdateVM
    {
        public string Name { get; set; }
        public int TargetType { get; set; }
        public bool IsRequired { get; set; }
    }

    public class CustomFieldActiveVM
    {
        public long Id { get; set; }
        public bool IsActive { get; set; }
    }

    public class CustomerSurveyAnswerVM
    {
        public long QuestionId { get; set; }
        public string Answer { get; set; }
        public int? Rating { get; set; }
    }

    public class CustomerSurveyVM
    {
        public string Token { get; set; }
        public long SurveyId { get; set; }
        public List<CustomerSurveyAnswerVM> Answers { get; set; }
    }

    /// <summary>
    /// Carries CustomerId, UserEntityId and TenantId, the same three link values a CustomerSurvey
    /// row stores.
    /// </summary>
    public class CustomerSurveyTokenVM
    {
        public Guid CustomerId { get; set; }
        public long UserEntityId { get; set; }
        public Guid TenantId { get; set; }
    }

    public class SpecialtyVM
    {
        /// <summary>
        /// Nullable, so a specialty can be sent without an id.
        /// </summary>
        public int? Id { get; set; }
        public string Name { get; set; }
    }

    public class CategoriesVM
    {
        public string Name { get; set; }
        public string Color { get; set; }
        public List<SpecialtyVM> Specialties { get; set; }
    }

    public class EntityIdAddressVM
    {
        /// <summary>
        /// Holds only a string Id.
        /// </summary>
        public string Id { get; set; }
    }

    public class CustomerReferVM
    {
        public Guid CustomerId { get; set; }
        public string Notes { get; set; }
        public List<EntityIdAddressVM> EntitiesIdAddress { get; set; }
    }

    public class IOBoundStatusVM
    {
        public long Id { get; set; }
        public int Status { get; set; }
        public string RejectionNotes { get; set; }
    }

    public class IOBoundAssignServiceProviderVM
    {
        /// <summary>
        /// ReferralId is a long, like Referral.Id. ServiceProviderId is a string, like
        /// Referral.AssignedServiceProviderId.
        /// </summary>
        public long ReferralId { get; set; }
        public string ServiceProviderId { get; set; }
    }
}
