/*
 * Serves the api/entities endpoints, where authenticated callers list, view, create, update,
 * delete and change the status of entity accounts. Each entity account is an Identity user holding
 * the entity role, plus a record kept by the entity service. Read endpoints pass the caller's ids
 * from BaseController to the entity service and wrap the result in a ResponseModel with status
 * 200. Add validates the form, uploads an optional photo, creates the user with the configured
 * invite password, gives it the entity role, stores the entity record and any notes from a linked
 * entity request, and then queues SendInviteEmail on Hangfire. ResendInvite calls SendInviteEmail
 * directly, while Update, Delete and ChangeStatus scope their work to the caller's AdminId.
 */
using Autofac;
using Autofac.Core;
using AutoMapper;
using Data;
using Data.Services;
using Data.Services.Contract;
using Data.Utility;
using Data.Utility.Constants;
using Data.Utility.Helpers;
using Hangfire;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.SignalR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Models;
using Models.Dto;
using Models.Dto.User;
using Models.VM;
using Newtonsoft.Json;
using System;
using System.Buffers.Text;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;

namespace TallaNo.Controllers
{
    /// <summary>
    /// [Authorize] with no policy means every action needs an authenticated caller. The identity
    /// values used below (UserId, AdminId, UserIdOrParentId, TenantId, Timezone, RoleName,
    /// ParentRoleName, UserName) are read from BaseController.
    /// </summary>
    [Route("api/entities")]
    [Authorize]
    public class EntityController : BaseController
    {
        private readonly IEntityService entityService;
        private readonly IEntityLocationService entityLocationService;
        private readonly INotesService notesService;
        private readonly IBackgroundJobClient backgroundJobClient;
        private readonly IGoogleCloudStorageService googleCloudStorageService;
        private readonly ICustomFieldService customFieldService;
        private readonly IEntityRequestService entityRequestService;
        private readonly IReferService referService;
        private readonly IEmailService emailService;
        private readonly IAttachmentService attachmentService;
        private readonly ILocationService locationService;
        private readonly ICategoryService categoryService;
        private readonly Microsoft.Extensions.Hosting.IHostEnvironment hostEnvironment;
        private readonly Microsoft.Extensions.Configuration.IConfiguration configuration;
        /// <summary>
        /// Creates, finds, updates and deletes the Identity users behind entities, and issues the
        /// password-reset tokens carried in invite links.
        /// </summary>
        private readonly UserManager<Models.DB.Users.User> userManager;
        private readonly Microsoft.Extensions.Logging.ILogger<EntityController> logger;

        /// <summary>
        /// Only stores the injected services; no work happens until an action runs.
        /// </summary>
        public EntityController(
            IEntityService entityService,
            INotesService notesService,
            IBackgroundJobClient backgroundJobClient,
            IGoogleCloudStorageService googleCloudStorageService,
            ICustomFieldService customFieldService,
            IEntityRequestService entityRequestService,
            IReferService referService,
            IEmailService emailService,
            IAttachmentService attachmentService,
            ILocationService locationService,
            ICategoryService categoryService,
            Microsoft.Extensions.Hosting.IHostEnvironment hostEnvironment,
            IConfiguration configuration,
            IEntityLocationService entityLocationService,
            UserManager<Models.DB.Users.User> userManager,
            Microsoft.Extensions.Logging.ILogger<EntityController> logger)
        {
            this.entityService = entityService;
            this.notesService = notesService;
            this.backgroundJobClient = backgroundJobClient;
            this.googleCloudStorageService = googleCloudStorageService;
            this.customFieldService = customFieldService;
            this.entityRequestService = entityRequestService;
            this.referService = referService;
            this.emailService = emailService;
            this.attachmentService = attachmentService;
            this.locationService = locationService;
            this.categoryService = categoryService;
            this.hostEnvironment = hostEnvironment;
            this.configuration = configuration;
            this.entityLocationService = entityLocationService;
            this.userManager = userManager;
            this.logger = logger;
        }

        /// <summary>
        /// The :int constraint stops a non-numeric segment from matching this route, so such a
        /// request never reaches the action.
        /// </summary>
        [HttpGet]
        [Route("kpis/{entityType:int}")]
        public IActionResult GetKPIs([FromRoute] int entityType)
        {
            var result = entityService.GetKPIs(entityType, UserId);
            return Ok(new ResponseModel(200, result));
        }

        [HttpGet]
        [Route("map/kpis")]
        public async Task<IActionResult> GetMapKPIs()
        {
            var result = await entityService.GetMapKPIs(UserId);
            // The result is nested in an anonymous object, so clients read it as Data.data, unlike
            // the other endpoints here that put the result directly in Data.
            return Ok(new ResponseModel(200, new { data = result }));
        }

        [HttpGet]
        [Route("ddl/{isEntity:bool}")]
        public IActionResult GetAllForDDL([FromRoute] bool isEntity, [FromQuery] Guid? id = null)
        {
            // Defaults to the caller's own UserId when no usable id is given.
            var baseUserId = UserId;
            // Another id is taken only when it is the caller's own owner or parent account, or an entity of the caller's own directory.
            if (id != null && (id.ToString() == AdminId || id.ToString() == UserIdOrParentId || entityService.IsExistEntity(id.ToString(), AdminId)))
            {
                // Guid.ToString() gives the lowercase hyphenated form, and == compares strings
                // ordinally. For example, ?id=3F2504E0-4F89-11D3-9A0C-0305E82C3301 is compared as
                // "3f2504e0-4f89-11d3-9a0c-0305e82c3301", so it matches AdminId only if that id is
                // stored in the same lowercase form.
                baseUserId = id.ToString();
            }

            var response = entityService.GetAllForDDL(baseUserId, isEntity);
            return Ok(new ResponseModel { StatusCode = 200, Data = response });
        }

        [HttpGet]
        [Route("ddl/assigned/sp")]
        public IActionResult GetSPDDLForEntity()
        {
            // Passes both AdminId and UserIdOrParentId and leaves the selection to the entity
            // service.
            var response = entityService.GetSPDDLForEntity(AdminId, UserIdOrParentId);
            return Ok(new ResponseModel { StatusCode = 200, Data = response });
        }

        [HttpGet]
        [Route("{entityId}")]
        public async Task<IActionResult> Get(string entityId)
        {
            // The lookup is scoped to the caller's AdminId. An unknown id still returns 200, with
            // null Data rather than a not-found status.
            var entity = await entityService.GetAllDetailsByEntityId(entityId, AdminId);
            if (entity != null && entity.EntityId != null)
            {
                // The in-bound and out-bound counts are added only when an entity with an EntityId
                // was found, using one referService call per bound type.
                entity.TotalInBound = referService.CountIOBoundsOfEntity(entity.EntityId, Constants.BoundType.InBound);
                entity.TotalOutBound = referService.CountIOBoundsOfEntity(entity.EntityId, Constants.BoundType.OutBound);
            }

            return Ok(new ResponseModel { StatusCode = 200, Data = entity });
        }

        [HttpPost]
        [Route("all/map")]
        public async Task<IActionResult> MapListing([FromBody] MapSearchPage search)
        {
            // True when either the caller or the caller's parent account holds the entity role.
            var isEntityRole = ParentRoleName.Equals(Constants.RolesConstant.EntityRole) || RoleName.Equals(Constants.RolesConstant.EntityRole);
            // A missing body is replaced by a default MapSearchPage, so the service always
            // receives a search object.
            var response = await entityService.MapListing(UserId, isEntityRole, UserIdOrParentId, search ?? new MapSearchPage());
            return Ok(new ResponseModel { StatusCode = 200, Data = response });
        }

        [HttpGet]
        [Route("all/table")]
        public async Task<IActionResult> TableListing(string searchTerm, int entityType, int status = 0, int filterBy = 1, int pageNo = 1, int pageSize = 10)
        {
            var isAssigned = ParentRoleName.Equals(Constants.RolesConstant.EntityRole) || RoleName.Equals(Constants.RolesConstant.EntityRole);
            // Query defaults are pageNo 1, pageSize 10 and filterBy 1. A status of 0 is passed as
            // null, meaning no status filter; any other number is cast straight to
            // Constants.UserStatus, so status=2 becomes (UserStatus)2.
            var response = await entityService.TableListing(AdminId, Timezone, isAssigned, UserIdOrParentId, new SearchPage
            {
                FilterBy = filterBy,
                CurrentPage = pageNo,
                SearchTerm = searchTerm,
                PageSize = pageSize
            }, entityType, status != 0 ? (Constants.UserStatus)status : null);
            return Ok(new ResponseModel { StatusCode = 200, Data = response });
        }

        [HttpPost]
        [Route("")]
        public async Task<IActionResult> Add([FromForm] EntityVM vm, [FromForm] string entityAddresses, [FromQuery] long? requestId = null)
        {
            // The checks run in a fixed order: model state, addresses, e-mail, category, photo
            // extension, entity type. No upload or user creation starts until all of them pass, so
            // a rejected request writes nothing.
            if (!ModelState.IsValid)
            {
                return BadRequest(new ResponseModel { StatusCode = 400, Title = ExceptionErrors.InvalidInputData, Data = ModelState });
            }

            // Addresses are required only for LocalService entities; other entity types skip this
            // block.
            if (vm.EntityType == (int)Constants.EntityTypes.LocalService)
            {
                // entity address required item
                if (string.IsNullOrEmpty(entityAddresses))
                {
                    return BadRequest(new ResponseModel { StatusCode = 400, Title = ExceptionErrors.InvalidInputData, Data = "Entity Address is mandatory!" });
                }

                // Malformed JSON leaves the list empty, which is refused below.
                UserAddressVM[] addressList = null;
                try
                {
                    // The addresses are parsed here only to check them. The raw JSON string itself
                    // is what entityService.Add receives later.
                    addressList = JsonConvert.DeserializeObject<UserAddressVM[]>(entityAddresses);
                }
                catch (Newtonsoft.Json.JsonException)
                {
                }

                // check if not null and empty
                if (addressList != null && addressList.Any())
                {
                    foreach (var address in addressList)
                    {
                        // Every address needs AddressLine1, and the first address without one
                        // rejects the whole request.
                        if (string.IsNullOrEmpty(address.AddressLine1))
                        {
                            return BadRequest(new ResponseModel { StatusCode = 400, Title = ExceptionErrors.InvalidInputData, Data = "Entity Address is mandatory!" });
                        }
                    }
                }
                else
                {
                    return BadRequest(new ResponseModel { StatusCode = 400, Title = ExceptionErrors.InvalidInputData, Data = "Entity Address is mandatory!" });
                }
            }

            // E-mail uniqueness is checked through Identity before anything is stored, because the
            // e-mail also becomes the UserName.
            var emailExist = await userManager.FindByEmailAsync(vm.Email);
            if (emailExist != null)
            {
                return BadRequest(new ResponseModel { StatusCode = 400, Title = "Email already exist" });
            }

            // The category must exist within the caller's TenantId.
            var category = await categoryService.Get(vm.CategoryId, TenantId);
            if (category == null)
            {
                return BadRequest
                    (
                        new ResponseModel
                        {
                            StatusCode = 400,
                            Title = ExceptionErrors.CategoryNotFound,
                            Errors = ExceptionErrors.CategoryNotFound
                        }
                    );
            }

            if (vm.Photo != null)
            {
                // Path.GetExtension keeps the dot, and the result is lowercased before an exact
                // comparison. For example, "Logo.PNG" becomes ".png", so it matches only a
                // lowercase ".png" entry in ImageExtensions.
                var fileExtension = Path.GetExtension(vm.Photo.FileName).ToLower();
                var imageExtensions = Constants.AllowedFileExtensions.ImageExtensions;
                if (!imageExtensions.Any(x => x.Equals(fileExtension)))
                {
                    return BadRequest(new ResponseModel { StatusCode = 400, Title = "Only image file extension is allowed " + String.Join(",", imageExtensions) });
                }
            }

            // Enum.IsDefined checks the numeric value, so any int that is not a member of
            // EntityTypes is refused.
            if (!Enum.IsDefined(typeof(Constants.EntityTypes), vm.EntityType))
            {
                return BadRequest
                    (
                        new ResponseModel
                        {
                            StatusCode = 400,
                            Title = ExceptionErrors.InvalidEntityType,
                            Errors = ExceptionErrors.InvalidEntityType
                        }
                    );
            }

            // Every created entity user gets the password from the InviteUserPassword setting, or
            // an empty string if the key is absent. The invite link built by SendInviteEmail
            // carries a password-reset token.
            var invitePassword = this.configuration["InviteUserPassword"] ?? "";
            // Without a photo, both profile image fields are stored as empty strings.
            string googleFilePath = string.Empty;
            string googleFileUrl = string.Empty;

            if (vm.Photo != null)
            {
                // The random "N"-format Guid gives 32 hex digits with no hyphens. For example,
                // "me.JPG" is stored as "user_profile/<32 hex digits>.jpg", so uploads never reuse
                // a name.
                googleFilePath = "user_profile/" + Guid.NewGuid().ToString("N") + Path.GetExtension(vm.Photo.FileName).ToLower();

                // The response is dynamic, so Status and Url are resolved at run time. Only a 200
                // status copies the public URL into googleFileUrl.
                dynamic uploadResponse = await googleCloudStorageService.UploadPublicFileAsync(vm.Photo, googleFilePath);
                if (uploadResponse.Status == 200)
                {
                    googleFileUrl = uploadResponse.Url;
                }
            }

            // Stays an empty RequestDto without requestId. With requestId it is replaced by the
            // service result, which may be null.
            Models.Dto.RequestDto request = new Models.Dto.RequestDto();
            var adminId = AdminId;
            if (requestId != null)
            {
                request = await entityRequestService.Get(requestId.Value);
                if (request != null)
                {
                    // When an entity request is being converted, the new user's AdminId is taken
                    // from the request's UserEntityId instead of the caller's AdminId.
                    adminId = entityService.GetUserEntityIdById(request.UserEntityId);
                }
            }

            // The user starts with a confirmed e-mail, Non_Verified status and accepted
            // super-admin approval. ResendInvite later allows resending only while the status is
            // Pending or Non_Verified.
            var newEntityUser = new Models.DB.Users.User
            {
                UserName = vm.Email,
                Email = vm.Email,
                EmailConfirmed = true,
                Status = (int)Constants.UserStatus.Non_Verified,
                FirstName = vm.FirstName,
                LastName = vm.LastName,
                AdminId = adminId,
                SuperAdminApprovalStatus = (int)Constants.RequestApprovalStatus.Accepted,
                ProfileImage = googleFileUrl,
                ProfileImagePath = googleFilePath,
                TenantId = TenantId
            };
            // CreateAsync runs Identity's user and password validators. A failure skips the block
            // below and reaches the final BadRequest with those errors.
            var res = await userManager.CreateAsync(newEntityUser, invitePassword);

            if (res.Succeeded)
            {
                // The user is read back by e-mail so that the stored record, with its Id, is used
                // for the role, the entity record and the notes.
                var newEntityUserChecking = await userManager.FindByEmailAsync(vm.Email);
                if (newEntityUserChecking == null)
                {
                    return BadRequest
                    (
                        new ResponseModel
                        {
                            StatusCode = 400,
                            Title = ExceptionErrors.EntityIsNotAdded,
                            Errors = ExceptionErrors.EntityIsNotAdded
                        }
                    );
                }

                var roleRes = await userManager.AddToRoleAsync(newEntityUserChecking, Data.Utility.Constants.RolesConstant.EntityRole);
                if (roleRes.Succeeded)
                {
                    // The entity's owner id follows the same rule as AdminId above: the caller's
                    // UserIdOrParentId, unless a linked request supplies another id.
                    var userId = UserIdOrParentId;
                    if (requestId != null)
                    {
                        request = await entityRequestService.Get(requestId.Value);
                        if (request != null)
                        {
                            userId = entityService.GetUserEntityIdById(request.UserEntityId);
                        }
                    }

                    // Returns the numeric id of the new entity record. That id is used for the
                    // notes below and passed to SendInviteEmail, where LocalService addresses are
                    // loaded from it.
                    var newUserEntityId = await entityService.Add(vm, entityAddresses, userId, newEntityUserChecking.Id, UserId);
                    if (requestId != null && request != null)
                    {
                        // Notes are copied only when the request was found. Notes and
                        // RejectionNotes each become a separate User-type note on the new entity.
                        if (request.Notes != null)
                        {
                            await notesService.AddNotes
                                (
                                    new NotesEntityVM
                                    {
                                        EntityId = newEntityUserChecking.Id,
                                        Note = request.Notes.Note,
                                        NoteType = (int)Constants.NoteTypes.User
                                    },
                                    UserIdOrParentId,
                                    newUserEntityId,
                                    UserId
                                );
                        }

                        if (request.RejectionNotes != null)
                        {
                            await notesService.AddNotes
                                (
                                    new NotesEntityVM
                                    {
                                        EntityId = newEntityUserChecking.Id,
                                        Note = request.RejectionNotes.Note,
                                        NoteType = (int)Constants.NoteTypes.User
                                    },
                                    UserIdOrParentId,
                                    newUserEntityId,
                                    UserId
                                );
                        }
                    }

                    // ServiceProvider is labelled "Service Provider", and every other type prints
                    // the LocalService enum name.
                    var entityType = (vm.EntityType == (int)Constants.EntityTypes.ServiceProvider) ? "Service Provider" : Constants.EntityTypes.LocalService.ToString();
                    Models.DB.Users.User newUser;
                    string newUserId;
                    try
                    {
                        // The user is looked up again to get the id passed to the background job;
                        // if it is missing, an empty id is passed, which SendInviteEmail rejects.
                        newUser = await userManager.FindByEmailAsync(vm.Email);
                        if (newUser != null) 
                        {
                            newUserId = newUser.Id;
                        } else
                        {
                            newUserId = string.Empty;
                        }

                        // Hangfire serializes the call and its argument values when it is
                        // enqueued, so the current caller's UserName is captured now. The e-mail
                        // is sent later on a worker, and a failure there does not change this
                        // response.
                        backgroundJobClient.Enqueue(() => SendInviteEmail(vm.Email, UserName, newUserId, newUserEntityId));
                    }
                    catch (Exception ex)
                    {
                        // Enqueue errors are only logged; the entity is still reported as added.
                        logger.LogInformation(ex.InnerException?.Message ?? ex.Message);
                    }

                    // Success returns the new Identity user id in Data.id.
                    return !res.Succeeded ?
                        BadRequest
                        (
                            new ResponseModel
                            {
                                StatusCode = 400,
                                Title = ExceptionErrors.InvalidRole
                            }
                        ) : Ok
                        (
                            new ResponseModel
                            {
                                StatusCode = 200,
                                Title = $"New {entityType} {vm.FirstName} {vm.LastName ?? string.Empty} successfully added",
                                Data = new { id = newEntityUserChecking.Id }
                            }
                        );
                }

                // A user left without the entity role is removed, so the e-mail can be added again.
                await userManager.DeleteAsync(newEntityUserChecking);
                // Carries the role errors into the shared BadRequest below.
                res = roleRes;
            }
            // Reached when either CreateAsync or AddToRoleAsync fails, with the Identity errors
            // converted by CustomValidationModelBinding.
            return BadRequest
                (
                    new ResponseModel
                    {
                        StatusCode = 400,
                        Title = ExceptionErrors.EntityIsNotAdded,
                        Errors = CustomValidationModelBinding.IdentityValidationModelBinding(res)
                    }
                );
        }

        /// <summary>
        /// userId is the Identity user id. It must exist in Identity and also belong to the
        /// caller's AdminId in the entity service.
        /// </summary>
        [HttpPut]
        [Route("{userId}")]
        public async Task<IActionResult> Update([FromForm] EntityVM vm, [FromForm] string entityAddresses, [FromRoute] string userId)
        {
            if (!ModelState.IsValid)
            {
                return BadRequest(new ResponseModel { StatusCode = 400, Title = ExceptionErrors.InvalidInputData, Data = ModelState });
            }

            var category = await categoryService.Get(vm.CategoryId, TenantId);
            if (category == null)
            {
                return BadRequest
                (
                    new ResponseModel
                    {
                        StatusCode = 400,
                        Title = ExceptionErrors.CategoryNotFound
                    }
                );
            }

            var user = await userManager.FindByIdAsync(userId);
            if (user == null || !entityService.IsExistEntity(userId, AdminId))
            {
                return BadRequest(new ResponseModel { StatusCode = 400, Title = ExceptionErrors.UserNotFound });
            }

            bool deleteCurrentImage = false;
            if (!string.IsNullOrEmpty(user.ProfileImagePath))
            {
                // The current image is marked for removal when the form's ProfileImage is empty or
                // holds the literal text "undefined" or "null".
                if (string.IsNullOrEmpty(vm.ProfileImage) || vm.ProfileImage.Equals("undefined") || vm.ProfileImage.Equals("null"))
                {
                    deleteCurrentImage = true;
                }
            }

            // These start as null, unlike in Add, so removing an image without sending a new photo
            // stores null in both fields.
            string googleFilePath = null;
            string googleFileUrl = null;

            if (vm.Photo != null)
            {
                var fileExtension = Path.GetExtension(vm.Photo.FileName).ToLower();
                var imageExtensions = Constants.AllowedFileExtensions.ImageExtensions;
                if (!imageExtensions.Any(x => x.Equals(fileExtension)))
                {
                    return BadRequest(new ResponseModel { StatusCode = 400, Title = "Only image file extension is allowed " + String.Join(",", imageExtensions) });
                }

                // Uses the same naming rule as Add: a random 32-hex name under user_profile/ with
                // the lowercased extension.
                googleFilePath = "user_profile/" + Guid.NewGuid().ToString("N") + Path.GetExtension(vm.Photo.FileName).ToLower();

                dynamic uploadResponse = await googleCloudStorageService.UploadPublicFileAsync(vm.Photo, googleFilePath);
                googleFileUrl = uploadResponse.Url;
            }

            // delete existing image, once the new photo has passed its check
            if (deleteCurrentImage && !string.IsNullOrEmpty(user.ProfileImagePath))
            {
                // Runs only after any new photo has been checked and uploaded, so a refused
                // extension never removes the current file.
                await googleCloudStorageService.DeleteFileAsync(user.ProfileImagePath);
            }

            user.Email = vm.Email;
            user.FirstName = vm.FirstName;
            user.LastName = vm.LastName;
            // With a new photo, the new path and URL are stored. If only the removal flag is set,
            // both fields become null. If neither applies, the stored values are kept.
            user.ProfileImagePath = vm.Photo != null || deleteCurrentImage ? googleFilePath : user.ProfileImagePath;
            user.ProfileImage = vm.Photo != null || deleteCurrentImage ? googleFileUrl : user.ProfileImage;

            // Only enabled or disabled are applied from the form; any other status value, such as
            // Pending, leaves the user's status as it is.
            if (vm.Status == (int)Constants.UserStatus.enabled ||
                vm.Status == (int)Constants.UserStatus.disabled)
            {
                user.Status = vm.Status;
            }

            // Identity changes are saved before the entity record. If entityService.Update then
            // fails, the request returns 400 while the user changes stay stored.
            var userResult = await userManager.UpdateAsync(user);
            if (!userResult.Succeeded)
            {
                return BadRequest(new ResponseModel { StatusCode = 400, Title = ExceptionErrors.UpdatingDataHasBeenFailed, Errors = CustomValidationModelBinding.IdentityValidationModelBinding(userResult) });
            }
            // Only the success flag is used; the second tuple value is discarded.
            var (isUpdated, _) =  await entityService.Update(vm, entityAddresses, AdminId, user.Id);
            if (!isUpdated)
            {
                return BadRequest(new ResponseModel { StatusCode = 400, Title = ExceptionErrors.UpdatingDataHasBeenFailed });
            }

            // Uses the same label rule as Add, although the message text begins with "New".
            var entityType = (vm.EntityType == (int)Constants.EntityTypes.ServiceProvider) ? "Service Provider" : Constants.EntityTypes.LocalService.ToString();

            return Ok
                (
                    new ResponseModel
                    {
                        StatusCode = 200,
                        Title = $"New {entityType} {vm.FirstName} {vm.LastName ?? string.Empty} successfully updated",
                    }
                );
        }

        [HttpDelete]
        [Route("{entityId}")]
        public async Task<IActionResult> Delete([FromRoute] string entityId)
        {
            try
            {
                // The service returns the user-type label shown in the message. Any exception it
                // throws becomes a 400 response whose title is the exception message.
                var userType = await entityService.Delete(entityId, AdminId);
                return Ok(new ResponseModel { StatusCode = 200, Title = $"{userType} has been deleted successfully" });
            }
            catch (Exception ex)
            {
                return BadRequest(new ResponseModel { StatusCode = 400, Title = ex.Message });
            }
        }

        [HttpPatch]
        [Route("{entityId}/{status:int}")]
        public async Task<IActionResult> ChangeStatus([FromRoute] string entityId, [FromRoute] int status)
        {
            try
            {
                // The message casts status to UserStatus, so a value that is not defined prints as
                // its digits. For example, 99 gives "has been 99 successfully".
                var userType = await entityService.ChangeStatus(entityId, AdminId, status);
                return Ok(new ResponseModel { StatusCode = 200, Title = $"{userType} has been {(Constants.UserStatus)status} successfully" });
            }
            catch (Exception ex)
            {
                return BadRequest(new ResponseModel { StatusCode = 400, Title = ex.Message });
            }
        }

        [HttpPost]
        [Route("resend-invite")]
        public async Task<IActionResult> ResendInvite(string Email) 
        {
            // IsNullOrWhiteSpace already covers null and empty, so blank or all-space input is
            // refused.
            if (String.IsNullOrEmpty(Email) || String.IsNullOrWhiteSpace(Email))
            {
                return BadRequest
                    (
                        new ResponseModel
                        {
                            StatusCode = 400,
                            Title = ExceptionErrors.InvalidInputData,
                            Errors = ExceptionErrors.InvalidInputData
                        }
                    );
            }

            Models.DB.Users.User user = null;
            // Lookup errors are logged and then treated the same as an unknown e-mail.
            try
            {
                user = await userManager.FindByEmailAsync(Email);
            } 
            catch (Exception ex)
            {
                logger.LogInformation(ex.InnerException?.Message ?? ex.Message);
            }

            if (user == null)
            {
                return BadRequest
                    (
                        new ResponseModel
                        {
                            StatusCode = 400,
                            Title = ExceptionErrors.UserNotFound,
                            Errors = ExceptionErrors.UserNotFound
                        }
                    );
            }

            // A user whose ParentId differs from the caller's UserIdOrParentId gets the same
            // not-found reply. Users with a null ParentId pass this check.
            if (user.ParentId != null && !user.ParentId.Equals(UserIdOrParentId)) 
            {
                return BadRequest
                    (
                        new ResponseModel
                        {
                            StatusCode = 400,
                            Title = ExceptionErrors.UserNotFound,
                            Errors = ExceptionErrors.UserNotFound
                        }
                    );
            }

            // Only Pending or Non_Verified users get a new invite, and Pending is first moved to
            // Non_Verified. Any other status, such as enabled, just gets a message naming that
            // status.
            if (user.Status == (int)Constants.UserStatus.Pending || user.Status == (int)Constants.UserStatus.Non_Verified)
            {
                user.Status = (int)Constants.UserStatus.Non_Verified;
                try
                {
                    await userManager.UpdateAsync(user);
                    // Called directly rather than queued, so a send failure reaches the caller as
                    // a 400. No entity id is passed, which leaves newUserEntityId at 0, so
                    // LocalService addresses are not loaded.
                    await SendInviteEmail(Email, this.UserName, user.Id);
                }
                catch (Exception ex)
                {
                    logger.LogInformation(ex.InnerException?.Message ?? ex.Message);
                    return BadRequest(new ResponseModel { StatusCode = 400, Title = ex.InnerException?.Message ?? ex.Message });
                }

                return Ok(new ResponseModel { StatusCode = 200, Title = $"Your invitation email has been successfully resent" });
            }

            return Ok(new ResponseModel { StatusCode = 200, Title = $"This account has been {(Constants.UserStatus)user.Status}" });
        }

        /// <summary>
        /// It is public so Hangfire can invoke it, and [NonAction] keeps MVC from routing it. It
        /// reads only its parameters and the injected services, never request state, because it can
        /// run on a background worker. entityId is the Identity user id. Every error is logged and
        /// rethrown, so Hangfire records the job as failed.
        /// </summary>
        [NonAction]
        public async Task SendInviteEmail(string email, string adminName, string entityId, long newUserEntityId = 0)
        {
            try
            {
                // Add passes an empty id when its final user lookup found nothing; that case stops
                // here.
                if (String.IsNullOrEmpty(entityId))
                {
                    logger.LogInformation("User Entity Id missing in SendInviteEmail params!");
                    throw new Exception("User Entity Id missing in SendInviteEmail params!");
                }

                var userEntity = await entityService.GetEntityBasicDetailsById(entityId);

                if (userEntity == null)
                {
                    logger.LogInformation("User Entity Basic Details not found!");
                    throw new Exception("User Entity Basic Details not found!");
                }

                var user = await userManager.FindByEmailAsync(email);

                // Addresses are loaded only for LocalService entities with a non-zero entity id. A
                // failure there is logged, and the mail is still sent without them.
                if (userEntity.EntityType == (int)Constants.EntityTypes.LocalService && newUserEntityId != 0)
                {
                    try
                    {
                        userEntity.EntityAddresses = await entityService.GetEntityAddressesNSpecialities(newUserEntityId);
                    }
                    catch (Exception ex)
                    {
                        logger.LogInformation(ex.InnerException?.Message ?? ex.Message);
                    }
                }

                // The reset token is generated for the user found by the e-mail argument.
                var code = await userManager.GeneratePasswordResetTokenAsync(user ?? new Models.DB.Users.User());
                var tokenViewModel = new ForgotPasswordTokenVM { Email = user?.Email ?? string.Empty, Token = code };
                // The e-mail and token are serialized to JSON, encrypted with EncryptionHelper,
                // and then placed in the link.
                var serializedTokenEncryptedObject = EncryptionHelper.Encrypt(JsonConvert.SerializeObject(tokenViewModel));

                var appUrl = configuration["AppBaseUrl"] + "/auth/invitation-accepted";
                // Each query value goes through Uri.EscapeDataString. For example, "Ann Lee"
                // becomes "Ann%20Lee", and any '+', '/' or '=' in the encrypted token becomes %2B,
                // %2F or %3D.
                var href = $"{appUrl}?firstName={Uri.EscapeDataString(user?.FirstName ?? "")}&lastName={Uri.EscapeDataString(user?.LastName ?? "")}&email={Uri.EscapeDataString(user?.Email ?? "")}&referredBy={Uri.EscapeDataString(adminName ?? "")}&token={Uri.EscapeDataString(serializedTokenEncryptedObject)}";

                var entityType = (userEntity.EntityType == (int)Constants.EntityTypes.ServiceProvider) ? "Service Provider" : Constants.EntityTypes.LocalService.ToString();

                // These keys are the placeholders filled in setup-profile.html.
                var data = new Dictionary<string, string>
                {
                    { "apiUrl", configuration["ApiBaseUrl"] + "/EmailTemplates" },
                    { "userName", user.FirstName + " " + user.LastName },
                    { "href", href }
                };

                try
                {
                    // The subject names the entity type, and the template is read from
                    // wwwroot/EmailTemplates under the content root.
                    await emailService.Send
                               (
                                   new EmailTemplateData
                                   (
                                       $"New {entityType} invitation",
                                       user?.Email ?? string.Empty,
                                       Path.Combine(hostEnvironment.ContentRootPath, "wwwroot", "EmailTemplates"),
                                       "setup-profile.html",
                                       data
                                    )
                               );
                }
                catch (Exception ex)
                {
                    logger.LogInformation(ex.InnerException?.Message ?? ex.Message);
                    throw;
                }
            } 
            catch (Exception ex)
            {
                logger.LogInformation(ex.InnerException?.Message ?? ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Fills delete-entity-otp.html with the entity name, admin name and OTP, using empty text
        /// for null names and an empty recipient for a null admin e-mail.
        /// </summary>
        private async Task SendEmailDeleteEntityOTP(string otp, string entityName, string adminEmail, string adminName)
        {
            var data = new Dictionary<string, string>
            {
                { "apiUrl", configuration["ApiBaseUrl"] + "/EmailTemplates" },
                { "entityName", entityName ?? "" },
                { "adminName", adminName ?? "" },
                { "otp", otp }
            };

            await emailService.Send
                       (
                           new EmailTemplateData
                           (
                               "Request to Delete Entity Verification OTP",
                               adminEmail ?? string.Empty,
                               Path.Combine(hostEnvironment.ContentRootPath, "wwwroot", "EmailTemplates"),
                               "delete-entity-otp.html",
                               data
                           )
                       );
        }
    }
}
