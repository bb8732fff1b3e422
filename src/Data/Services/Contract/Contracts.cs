/*
 * Declares the service contracts that controllers receive, together with two small result types.
 * ResponseModel wraps a status code with data, a title and errors, and UploadResult reports a
 * storage upload as a status code and a URL. The contracts for tokens, settings, authentication,
 * tenants, e-mail, cloud storage, SignalR messaging, roles, notifications and profiles are
 * implemented by the services in Data.Services. The rest cover categories, specialties, custom
 * fields, entities, requests, notes, customers, trails, surveys, referrals and dashboard reports.
 */
using Data.Utility.Constants;
using Data.Utility.Helpers;
using Models;
using Models.DB;
using Models.DB.Customers;
using Models.DB.Roles;
using Models.DB.Users;
using Models.Dto;
using Models.Dto.CategoriesSpecialty;
using Models.Dto.Clients;
using Models.Dto.CustomFields;
using Models.Dto.Dashboard;
using Models.Dto.Surveys;
using Models.VM;

namespace Data.Services.Contract
{
    /// <summary>
    /// General envelope for a service result, with a status code plus optional title, data and
    /// errors.
    /// </summary>
    public class ResponseModel
    {
        /// <summary>
        /// Leaves StatusCode at 0 and every other member null, so the caller sets what it needs.
        /// </summary>
        public ResponseModel() { }
        /// <summary>
        /// Sets only status and data; Title and Errors stay null.
        /// </summary>
        public ResponseModel(int statusCode, object data)
        {
            StatusCode = statusCode;
            Data = data;
        }
        public int StatusCode { get; set; }
        public string Title { get; set; }
        public object Data { get; set; }
        public object Errors { get; set; }
    }

    /// <summary>
    /// UploadPublicFileAsync fills this with Status 200 and the public Url on success, or with the
    /// storage API's HTTP status and a null Url on failure.
    /// </summary>
    public class UploadResult
    {
        public int Status { get; set; }
        public string Url { get; set; }
    }

    public interface IJwtService
    {
        /// <summary>
        /// Returns the compact serialized token string.
        /// </summary>
        string GenerateJwtToken(JwtToken token);
        /// <summary>
        /// Takes the raw token string and keeps it refused until its own expiry time.
        /// </summary>
        Task AddBlockList(string rawToken);
    }

    public interface ISettingService
    {
        /// <summary>
        /// Get yields null when the user has no setting; Update returns false in that case, and Add
        /// reports whether a row was written.
        /// </summary>
        Task<Setting> Get(string userId);
        Task<bool> Add(string timezone, string userId);
        Task<bool> Update(string timezone, string userId);
    }

    public interface IAuthService
    {
        Task<User> GetUser(string userId);
        /// <summary>
        /// Returns the row id, which is newly generated when the passed object has Id 0.
        /// </summary>
        Task<int> AddOrUpdateTwoFactorAuth(UserTwoFactorAuth twoFactorAuth);
    }

    public interface ITenantService
    {
        /// <summary>
        /// Returns the id the new tenant is stored under.
        /// </summary>
        Task<Guid> Add(Tenant tenant);
        Task<Tenant> Get(Guid id);
        Task Update(Tenant tenant);
        /// <summary>
        /// Deletes at once in the database, with no separate save.
        /// </summary>
        Task Delete(Guid id);
    }

    public interface IEmailService
    {
        /// <summary>
        /// A null lang sends the subject as given and leaves the model as passed. Otherwise both
        /// are filled from that language's JSON file.
        /// </summary>
        Task Send(EmailTemplateData data, string lang = null);
    }

    public interface IGoogleCloudStorageService
    {
        /// <summary>
        /// objectName is the path inside the bucket and may contain slashes.
        /// </summary>
        Task<UploadResult> UploadPublicFileAsync(IFormFile file, string objectName);
        /// <summary>
        /// name may be an object name or its public URL; the same holds for GetSignedUrlAsync.
        /// </summary>
        Task DeleteFileAsync(string name, bool throwIfMissing = true);
        Task<string> GetSignedUrlAsync(string name, bool isPublic = false, int expiryMinutes = 60);
    }

    public interface IMessageHubService
    {
        /// <summary>
        /// userIds are SignalR user identifiers, and SendNotification treats a null list as no
        /// recipients.
        /// </summary>
        Task SendNotification(string[] userIds, string message);
        Task OnChangeRequestStatus(string[] userIds);
        Task EntityAcceptInvitation(string[] userIds);
    }

    public interface IRoleService
    {
        Task<Role> GetByName(string roleName);
        /// <summary>
        /// Returns an unpaged id and name list; the overload below returns a searchable PagedResult
        /// typed as object, with zone-shifted times.
        /// </summary>
        Task<object> GetAll(string ownerId);
        Task<object> GetAll(string ownerId, SearchPage page, string timezone);
        /// <summary>
        /// True when the owner already has a role with this display name, ignoring case and
        /// surrounding spaces.
        /// </summary>
        bool IsExist(string name, string ownerId);
        Task<bool> AddRole(RoleVM vm, string ownerId);
        /// <summary>
        /// Update and Delete return false when no role with that id exists under the owner.
        /// </summary>
        Task<bool> UpdateRole(RoleVM vm, string ownerId);
        Task<bool> DeleteRole(string id, string ownerId);
    }

    public interface INotificationService
    {
        Task Add(Notification notification);
        /// <summary>
        /// The owner sees notifications addressed to it plus its own unaddressed ones, returned as
        /// a PagedResult.
        /// </summary>
        Task<PagedResult> GetAll(string ownerId, string timezone, SearchPage page);
        /// <summary>
        /// Returns the number of notifications marked as read.
        /// </summary>
        Task<int> MarkAllAsRead(string ownerId);
    }

    public interface ICategoryService
    {
        /// <summary>
        /// from and to are optional and default to null; the same pattern appears in the other KPI
        /// members below.
        /// </summary>
        Task<object> GetKPIs(string adminId, string userIdOrParentId, DateTime? from = null, DateTime? to = null);
        Task<object> GetAllVM(Guid tenantId);
        Task<object> GetAll(Guid tenantId, SearchPage page, string timezone);
        Task<object> Get(int id, Guid tenantId);
        void CheckDuplicate(Guid tenantId, string name, int id = 0);
        Task<int> Add(CategoryDto dto, Guid tenantId, string userId);
        Task<bool> Update(CategoryDto dto, Guid tenantId);
        Task GetSpecialtiesToAllAssociatedEntities(int[] specialtyIds);
        Task<string> GetCategoryToAllAssociatedEntities(int id);
        Task<bool> Delete(int id, Guid tenantId);
    }

    public interface ISpecialtyService
    {
        Task AddRange(IEnumerable<SpecialtyVM> specialties, int categoryId, string adminId);
        Task<IEnumerable<Specialty>> GetAllByCategoryId(int categoryId, string adminId);
        Task<bool> Delete(long specialtyId, int categoryId, string adminId);
    }

    public interface ICustomFieldService
    {
        Task<object> GetCustomFieldForTableDisplayField(string ownerId, int targetType);
        Task<bool> AddDisplayFieldsCustomFields(string ownerId, int targetType, CustomFieldTableDisplayFieldsDto[] dto);
        Task<object> GetAllCustomerFieldWithValues(Guid customerId);
        Task<bool> AddCustomFieldInputsForCustomer(IEnumerable<CustomFieldInputVM> inputs, Guid customerId);
        Task<bool> UpdateCustomFieldInputsForCustomer(IEnumerable<CustomFieldInputVM> inputs, Guid customerId);
        Task<object> GetAllEntityFieldWithValues(string entityUserId);
        Task<bool> AddCustomFieldInputsForEntity(IEnumerable<CustomFieldInputVM> inputs, string entityUserId);
        Task<bool> UpdateCustomFieldInputsForEntity(IEnumerable<CustomFieldInputVM> inputs, string entityUserId);
        Task<object> GetAll(string ownerId, int targetType);
        void CheckDuplicate(string name, int targetType, string ownerId, long excludeId = 0);
        Task<bool> Add(CustomFieldVM vm, string ownerId);
        Task<bool> Update(string name, bool isRequired, long id, string ownerId);
        Task<bool> Delete(long id, string ownerId, bool forcefully);
        Task<object> GetAllForListing(string ownerId, int targetType);
        Task<bool> MakeActive(CustomFieldActiveVM vm, string ownerId);
    }

    public interface IEntityService
    {
        object GetKPIs(int entityType, string userId, DateTime? from = null, DateTime? to = null);
        Task<object> GetMapKPIs(string userId, DateTime? from = null, DateTime? to = null);
        object GetAllForDDL(string userId, bool isEntity);
        object GetSPDDLForEntity(string adminId, string userIdOrParentId);
        Task<EntityDetailDto> GetAllDetailsByEntityId(string entityId, string adminId);
        Task<object> MapListing(string userId, bool isEntityRole, string userIdOrParentId, MapSearchPage search);
        Task<object> TableListing(string adminId, string timezone, bool isAssigned, string userIdOrParentId, SearchPage page, int entityType, UserStatus? status);
        string GetUserEntityIdById(long userEntityId);
        Task<long> Add(EntityVM vm, string entityAddresses, string ownerId, string newUserId, string createdById);
        Task<(bool, string)> Update(EntityVM vm, string entityAddresses, string adminId, string userId);
        Task<string> Delete(string entityId, string adminId);
        Task<string> ChangeStatus(string entityId, string adminId, int status);
        Task<EntityBasicDto> GetEntityBasicDetailsById(string entityId, string adminId = null);
        Task<List<EntityAddressDto>> GetEntityAddressesNSpecialities(long userEntityId);
        bool IsExistEntity(string entityUserId, string adminId);
        long? GetUserEntityId(string entityUserId, string adminId);
        Task<string> GetLinkedEntityNameForSP(string entityUserId);
        Task<string> GetColorCodeForEntity(string userId);
        Task<List<string>> GetEntitiesIdsByOwnerIds(string ownerId);
        Task<List<EntityAddressDto>> GetAllUserAddresses(long userEntityId);
        Task UpdateProfile(ProfileVM vm, string userId);
        Task<IEnumerable<UserEntity>> GetEntitiesByIds(string[] ids);
    }

    public interface IEntityRequestService
    {
        Task<RequestDto> Get(long requestId);
        int GetTotalPendingRequest(string ownerId, bool isEntity);
    }

    public interface IEntityLocationService
    {
        Task<object> GetKPIs(Guid tenantId, string adminId, DateTime? from = null, DateTime? to = null);
    }

    public interface INotesService
    {
        Task<bool> AddNotes(NotesEntityVM vm, string ownerId, long userEntityId, string authorId);
        Task<bool> AddNotes(NotesCustomerVM vm, string ownerId, string authorId);
        Task<object> GetAllNotesByEntityId(string entityUserId, string ownerId, int noteType, SearchPage page, string timezone);
        Task<object> GetAllNotesByCustomerId(Guid customerId, string ownerId, int noteType, bool isAdmin, SearchPage page, string timezone);
    }

    public interface ICustomerService
    {
        Task<CustomerDto> Get(Guid id, string ownerId = null);
        Task<object> GetCustomerKPIs(string ownerId, DateTime? from = null, DateTime? to = null);
        Task<object> Details(Guid id);
        Task<object> GetAll(string ownerId, SearchPage page, string timezone);
        Task<object> GetAllWithCustomField(string ownerId, SearchPage page, string timezone);
        Task<Guid> Add(CustomerVM vm, string ownerId, string createdById);
        Task<bool> Update(Guid id, CustomerVM vm, string ownerId);
        Task<string> Delete(Guid id, string ownerId);
    }

    public interface ITrailService
    {
        Task Add(Trail trail);
        bool CheckCustomer(Guid customerId, string ownerId);
    }

    public interface ISurveyService
    {
        Task AddDefaultSurveyQuestions(Guid tenantId);
        Task<object> GetSurveysByCustomer(Guid customerId, int surveyType, SearchPage page, string timezone);
        Task<object> GetCustomerSurveys(Guid tenantId, SearchPage page, string timezone);
        Task<object> GetCustomerSurvey(long id, Guid tenantId, string timezone);
        Task<object> GetCustomerSurveyKPIs(Guid tenantId);
        Task AddCustomerSurvey(CustomerSurveyVM vm);
        Task<object> GetAll(int surveyType, object tenantIdOrToken, string timezone);
        Task<object> Get(long id, Guid tenantId, string timezone);
        Task Delete(long id, Guid tenantId);
        Task Add(SurveyDto vm, Guid tenantId);
        Task Update(long id, SurveyDto vm, Guid tenantId);
    }

    public interface IReferService
    {
        int CountInBound(string ownerId);
        int CountIOBoundsOfEntity(string entityId, BoundType type);
        object GetInboundKPIs(string userIdOrParentId, DateTime? from = null, DateTime? to = null);
        object GetOutboundKPIs(string userIdOrParentId, DateTime? from = null, DateTime? to = null);
        /// <summary>
        /// Add reports four named values: isSaved, groupId, isSingle and referralId.
        /// </summary>
        Task<(bool isSaved, Guid groupId, bool isSingle, long referralId)> Add(CustomerReferVM vm, string userIdOrParentId, string userId, Guid tenantId);
        Task<CustomerReferVM> Reinitiate(Guid referralGroupId, string adminId);
        Task MarkDoneReinitiated(Guid referralGroupId);
        Task<object> GetAllOutBound(string userId, string adminId, SearchPage page, string timezone, Guid? customerId);
        Task<object> GetAllInBound(string userId, string adminId, SearchPage page, string timezone);
        Task<Referral> Get(long id);
        Task<(bool, Guid)> ChangeStatus(IOBoundStatusVM vm, string userIdOrParentId);
        Task<bool> SetAssignServiceProvider(IOBoundAssignServiceProviderVM vm, string userIdOrParentId, string adminId, string userName);
        Task SendFirstReferralRequestExceed24Hours(Guid groupId);
        Task ExpiredReferralRequestExceed72Hours(long referralId);
        Task<ReferralDetailDto> GetCustomerReferralsDetails(Guid groupId, string adminId);
        Task<ReferralCompletedDto> GetCustomerReferralsCompleted(long id);
    }

    public interface IProfileService
    {
        /// <summary>
        /// GetAllCoverImages returns a list already loaded and ordered by id.
        /// </summary>
        IEnumerable<CoverImage> GetAllCoverImages();
        Task AddNUpdateSocialLinks(List<UserSocialLinkVM> links, string userId);
        /// <summary>
        /// Returns false when the user or the chosen cover image does not exist.
        /// </summary>
        Task<bool> UpdateProfileCover(ProfileCoverVM vm, string userId);
    }

    public interface IDashboardReportService
    {
        Task<bool> AddDashboardReportRecord(string fileUrls, List<ReportTypes> reportTypes, DateTime generatedAt, string reportName, Guid userId);
        Task<bool> SendReportGenerationEmail(Guid userId, string reportName, List<string> reportTypes, string generatedAt);
        Task<ResponseModel> GetAllReports(Guid userId, int pageNo, int pageSize, int filterBy, string searchTerm);
        Task<ResponseModel> UpdateReportName(UpdateReportDto dto, Guid userId);
        Task<ResponseModel> DeleteReport(Guid id, Guid userId);
    }

    public interface IPdfReportGenerator
    {
        Task<string> GenerateAndUploadPdfReport(List<DashboardReport> reports, string folder, List<ReportTypes> reportTypes, string fileName, string userId);
    }

    public interface ICsvReportGenerator
    {
        Task<string> GenerateAndUploadCsvReport(List<DashboardReport> reports, string folder, List<ReportTypes> reportTypes, string fileName, bool includeHeader);
    }

    // Taken by controllers' constructors but never called.
    public interface IDashboardService { }
    /// <summary>
    /// These three declare no members, so an injected instance exposes nothing to call.
    /// </summary>
    public interface IAttachmentService { }
    public interface ILocationService { }
    public interface IImageConverter { }
}
