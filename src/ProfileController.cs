/*
 * Handles the signed-in user's profile under api/profile: reading it, updating names, social
 * links, organization or entity details and the password, and replacing the profile and cover
 * images. User reads and writes go through Identity's UserManager, except in Get, which loads the
 * user and its tenant from the auth service. Update branches on role: admins must supply
 * organization fields, which are copied onto their tenant, while entity users hand the whole view
 * model to the entity service. A profile image is uploaded to cloud storage under a fresh name
 * before the old image is deleted and the user's stored URL and path are replaced.
 */
using AutoMapper;
using Data.Services.Contract;
using Data.Utility.Constants;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Hosting;
using Models;
using Models.DB.Users;
using Models.Dto;
using Models.VM;

namespace TallaNo.Controllers
{
    [Route("api/profile")]
    [Authorize]
    public class ProfileController : BaseController
    {
        private readonly UserManager<User> userManager;
        private readonly IAuthService authService;
        private readonly ITenantService tenantService;
        private readonly IGoogleCloudStorageService googleCloudStorageService;
        private readonly IEntityService entityService;
        private readonly IMapper mapper;
        private readonly IProfileService profileService;
        private readonly IHostEnvironment hostEnvironment;

        public ProfileController(
            UserManager<User> userManager,
            IAuthService authService,
            ITenantService tenantService,
            IGoogleCloudStorageService googleCloudStorageService,
            IEntityService entityService,
            IMapper mapper,
            IProfileService profileService,
            IHostEnvironment hostEnvironment)
        {
            this.userManager = userManager;
            this.authService = authService;
            this.tenantService = tenantService;
            this.googleCloudStorageService = googleCloudStorageService;
            this.entityService = entityService;
            this.mapper = mapper;
            this.profileService = profileService;
            this.hostEnvironment = hostEnvironment;
        }

        /// <summary>
        /// Get All Cover Image List With cover type id
        /// </summary>
        [HttpGet]
        [Route("cover-images")]
        public IActionResult GetProfileCovers()
        {
            // Returns the service's cover-image list unchanged, with no per-user filtering in this
            // action.
            var coverImages = profileService.GetAllCoverImages();

            return Ok(new ResponseModel { StatusCode = 200, Data = coverImages });
        }

        [HttpGet]
        [Route("")]
        public async Task<IActionResult> Get()
        {
            // user.Tenant is read directly below, so the user must come back with its tenant
            // loaded. A missing user gets the bare error text rather than a ResponseModel.
            var user = await authService.GetUser(UserId);

            if (user == null)
                return BadRequest(ExceptionErrors.UserNotFound);

            var data = new ProfileVM
            {
                FirstName = user.FirstName,
                OrganizationAddress = user.Tenant.Address,
                OrganizationName = user.Tenant.Name,
                OrganizationPhone = user.Tenant.Phone,
                Email = user.Email,
                LastName = user.LastName,
                NotificationByEmail = user.NotificationByEmail,
                NotificationByMobile = user.NotificationByMobile,
                OrganizationCountryCode = user.Tenant.CountryCode,
            };
            return Ok(new ResponseModel { StatusCode = 200, Title = string.Empty, Data = data });
        }

        [HttpPut]
        [Route("")]
        public async Task<IActionResult> Update(ProfileVM vm)
        {
            var user = await userManager.FindByIdAsync(UserId);

            if (user == null)
                return BadRequest(new ResponseModel { StatusCode = 400, Title = ExceptionErrors.UserNotFound, Data = false });

            // Together the two checks refuse null, empty and whitespace-only names. The new first
            // name is set only on the in-memory user and is saved later by UpdateAsync.
            if (!String.IsNullOrEmpty(vm.FirstName) && !String.IsNullOrWhiteSpace(vm.FirstName))
            {
                user.FirstName = vm.FirstName;
            }
            else
                return BadRequest(new ResponseModel { StatusCode = 400, Errors = "First name cannot be empty" });

            #region add-nUpdate-socialLinks
            // Social links are saved before the role checks run. A request later refused for a
            // missing organization field has therefore already stored its links.
            if (vm.UserSocialLinks != null)
            {
                await profileService.AddNUpdateSocialLinks(vm.UserSocialLinks, UserId);
            }
            #endregion

            var role = await userManager.GetRolesAsync(user);

            // The admin branch is checked first, so a user holding both the admin and entity roles
            // follows only the tenant branch.
            if (role.Contains(RolesConstant.AdminRole))
            {
                // These three organization fields are mandatory for admins. Because of that, the
                // matching IsNullOrEmpty checks inside the tenant block always pass by the time
                // they run. The country code stays optional.
                if (String.IsNullOrEmpty(vm.OrganizationAddress))
                    return BadRequest(new ResponseModel { StatusCode = 400, Errors = "Organization Address is required" });

                if (String.IsNullOrEmpty(vm.OrganizationName))
                    return BadRequest(new ResponseModel { StatusCode = 400, Errors = "Organization Name is required" });

                if (String.IsNullOrEmpty(vm.OrganizationPhone))
                    return BadRequest(new ResponseModel { StatusCode = 400, Errors = "Organization Phone is required" });

                // TenantId is read with .Value, so an admin must have a tenant id. If no tenant is
                // found, the organization update is skipped without an error.
                var tenant = await tenantService.Get(user.TenantId.Value);
                if (tenant != null)
                {
                    // Coordinates change only when both values parse as decimals under the current
                    // culture. For example, "52.1" with an empty longitude leaves both coordinates
                    // unchanged.
                    if (decimal.TryParse(vm.Latitude, out decimal latitude) && decimal.TryParse(vm.Longitude, out decimal longitude))
                    {
                        tenant.Latitude = latitude;
                        tenant.Longitude = longitude;
                    }

                    if (!String.IsNullOrEmpty(vm.OrganizationAddress))
                    {
                        tenant.Address = vm.OrganizationAddress;
                    }

                    if (!String.IsNullOrEmpty(vm.OrganizationName))
                    {
                        tenant.Name = vm.OrganizationName;
                    }

                    if (!String.IsNullOrEmpty(vm.OrganizationPhone))
                    {
                        tenant.Phone = vm.OrganizationPhone;
                    }

                    if (!String.IsNullOrEmpty(vm.OrganizationCountryCode))
                    {
                        tenant.CountryCode = vm.OrganizationCountryCode;
                    }

                    await tenantService.Update(tenant);
                }
            }
            else if (role.Contains(RolesConstant.EntityRole))
            {
                // Entity users get no organization checks; the entity service receives the full
                // view model and the user's id.
                await entityService.UpdateProfile(vm, user.Id);
            }

            // The user, with its new first name, is saved here before any password change is
            // attempted. The result of UpdateAsync is not checked.
            await userManager.UpdateAsync(user);

            // A password change is attempted only when CurrentPassword is supplied. The early
            // replies below use Ok with a 400 StatusCode in the body, so the HTTP status stays 200
            // even though the profile changes above are already saved.
            if (!String.IsNullOrEmpty(vm.CurrentPassword))
            {
                if (String.IsNullOrEmpty(vm.NewPassword))
                    return Ok(new ResponseModel { StatusCode = 400, Errors = $"Please enter new password" });

                if (String.IsNullOrEmpty(vm.ConfirmNewPassword))
                    return Ok(new ResponseModel { StatusCode = 400, Errors = $"Please enter confirm new password" });

                if (!vm.ConfirmNewPassword.Equals(vm.NewPassword))
                    return Ok(new ResponseModel { StatusCode = 400, Errors = $"Confirm new password is not match with new password" });

                // Identity verifies the current password and applies its own password rules. Any
                // failures are turned into field errors by IdentityValidationModelBinding.
                var result = await userManager.ChangePasswordAsync(user, vm.CurrentPassword, vm.NewPassword);

                if (!result.Succeeded)
                    return BadRequest(new ResponseModel
                    {
                        StatusCode = 400,
                        Title = ExceptionErrors.ProfileUpdateFailed,
                        Errors = CustomValidationModelBinding.IdentityValidationModelBinding(result)
                    });

            }
            return Ok(new ResponseModel
            {
                StatusCode = 200,
                Title = "Profile update successfully",
                Data = true
            });
        }

        [HttpPut]
        [Route("update-image")]
        public async Task<IActionResult> UploadProfileImage(ProfileImgVM vm)
        {
            if (vm.Photo == null)
            {
                return BadRequest(new ResponseModel { StatusCode = 400, Errors = ExceptionErrors.PhotoIsRequired });
            }

            if (vm.Photo != null)
            {
                // The extension is lowercased, including its dot, for example ".PNG" becomes
                // ".png". It must equal one of the allowed entries.
                string fileExtension = Path.GetExtension(vm.Photo.FileName).ToLower();

                if (!AllowedFileExtensions.ImageExtensions.Any(x => x.Equals(fileExtension)))
                    return BadRequest(new ResponseModel { StatusCode = 400, Errors = $"Only image file extension is allowed {String.Join(",", AllowedFileExtensions.ImageExtensions)}" });
            }

            // Declared outside the try because it is assigned inside the try and read after it.
            var result = new IdentityResult();

            try
            {
                var user = await userManager.FindByIdAsync(UserId);

                if (user == null)
                {
                    return BadRequest(new ResponseModel { StatusCode = 400, Errors = ExceptionErrors.UserNotFound });
                }

                string googleFileUrl = string.Empty;

                // Each upload gets a new object name under user_profile/, made of a dashless GUID
                // and the lowercased extension, so it does not reuse an earlier image's name.
                string googleFilePath = "user_profile/" + Guid.NewGuid().ToString("N") + Path.GetExtension(Path.GetFileName(vm.Photo.FileName)).ToLower();

                // The upload result is dynamic, so Status and Url are resolved at runtime. A
                // missing member throws and is answered by the catch below.
                dynamic data = await googleCloudStorageService.UploadPublicFileAsync(vm.Photo, googleFilePath);

                // On a non-200 upload status the user and the old image are left as they were.
                if (data.Status != 200)
                {
                    return BadRequest(new ResponseModel { StatusCode = 400, Errors = ExceptionErrors.ProfileUpdateFailed });
                }
                googleFileUrl = data.Url;

                // The old image is deleted only once the new one is stored.
                if (!string.IsNullOrEmpty(user.ProfileImage))
                {
                    await googleCloudStorageService.DeleteFileAsync(user.ProfileImage, false);
                }

                user.ProfileImage = googleFileUrl;
                user.ProfileImagePath = googleFilePath;

                result = await userManager.UpdateAsync(user);
            }
            catch (Exception ex)
            {
                // An exception from the lookup, upload, delete or save is returned as a 400
                // carrying the exception's message.
                return BadRequest(new ResponseModel { StatusCode = 400, Errors = ex.Message });
            }

            // A user update that Identity refuses ends here as ProfileUpdateFailed.
            if (!result.Succeeded)
                return BadRequest(new ResponseModel { StatusCode = 400, Errors = ExceptionErrors.ProfileUpdateFailed });

            return Ok(new ResponseModel
            {
                StatusCode = 200,
                Title = "Profile image upload successfully"
            });
        }

        /// <summary>
        /// update cover image with "cover" type id
        /// </summary>
        [HttpPut]
        [Route("update-cover")]
        public async Task<IActionResult> UpdateCoverImage(ProfileCoverVM vm)
        {
            // A CoverPhoto equal to its type's default value counts as no cover chosen.
            if (vm.CoverPhoto == default)
            {
                return BadRequest(new ResponseModel { StatusCode = 400, Errors = ExceptionErrors.PhotoIsRequired });
            }

            // An exception from the service is answered with its message; a false result leads
            // to the ProfileUpdateFailed response below.
            bool res = false;

            try
            {
                res = await profileService.UpdateProfileCover(vm, UserId);
            }
            catch (Exception ex)
            {
                return BadRequest(new ResponseModel { StatusCode = 400, Errors = ex.Message });
            }

            if (!res)
                return BadRequest(new ResponseModel { StatusCode = 400, Errors = ExceptionErrors.ProfileUpdateFailed });

            return Ok(new ResponseModel { StatusCode = 200, Title = "Cover image has been update successfully" });
        }

    }
}
