/*
 * Handles the account lifecycle under api/auth: registration with a new tenant, email
 * confirmation, password login with an optional emailed one-time code, invitation acceptance,
 * forgot and reset password, logout, building the current user's profile, and notification and
 * two-factor toggles. Links sent by email carry an Identity token and the email. They are
 * serialized as JSON, encrypted by EncryptionHelper and URL-escaped; the verify-account,
 * reset-password and invitation-accept actions reverse that chain and pass the token back to
 * UserManager. Several emails are queued through Hangfire, which later calls the public
 * [NonAction] methods near the end with a user id, so those methods reload the user themselves.
 * Wrong passwords and wrong login codes feed Identity's lockout counter. A successful login
 * returns a JWT from the base controller's GetJwt, or from GenerateJwtToken after the second
 * factor.
 */
using AutoMapper;
using Data.Services.Contract;
using Data.Utility;
using Data.Utility.Constants;
using Data.Utility.EnumModels;
using Data.Utility.Helpers;
using Hangfire;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.IdentityModel.Tokens;
using Models;
using Models.DB.Roles;
using Models.DB.Users;
using Models.Dto;
using Models.Dto.Roles;
using Models.Dto.User;
using Models.Validation;
using Models.VM;
using Newtonsoft.Json;
using System.IdentityModel.Tokens.Jwt;
using System.Net;
using System.Runtime.CompilerServices;
using System.Security.Claims;
using System.Text;
using UAParser;

namespace TallaNo.Controllers
{
    /// <summary>
    /// Every action needs an authenticated caller unless it is marked AllowAnonymous. Eight are
    /// anonymous: register, login, verify-account, invitation-accept, forgot-password,
    /// reset-password, the login two-factor check and isEmailConfirmed. Request bodies are accepted
    /// only as JSON.
    /// </summary>
    [Route("api/auth")]
    [Consumes("application/json")]
    [Authorize]
    public class AuthController : BaseController
    {
        /// <summary>
        /// Services arrive by constructor injection; the controller keeps its own references,
        /// including those also handed to BaseController.
        /// </summary>
        private readonly IBackgroundJobClient backgroundJobClient;
        private readonly IMapper mapper;
        private readonly ITenantService tenantService;
        private readonly ISurveyService surveyService;
        private readonly IRoleService roleService;
        private readonly IEntityService entityService;
        private readonly IGoogleCloudStorageService googleCloudStorageService;
        private readonly IMessageHubService messageHub;
        private readonly IHttpContextAccessor httpContextAccessor;
        private readonly IJwtService jwtService;
        private readonly IHostEnvironment hostEnvironment;
        private readonly IEntityRequestService entityRequestService;
        private readonly IReferService referService;
        private readonly RoleManager<Role> roleManager;
        private readonly UserManager<User> userManager;
        private readonly IEmailService emailServices;
        private readonly IAuthService authService;
        private readonly IConfiguration configuration;
        private readonly ISettingService settingService;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="configuration">Instance of configurations class</param>
        /// <param name="userManager">User manager</param>
        /// <param name="roleManager">Role Manager</param>
        /// <param name="httpContextAccessor">Http Context</param>
        public AuthController(IBackgroundJobClient backgroundJobClient, IMapper mapper,
            ITenantService tenantService, ISurveyService surveyService, IRoleService roleService, IEntityService entityService,
            IGoogleCloudStorageService googleCloudStorageService,
            IMessageHubService messageHub, IHttpContextAccessor httpContextAccessor,
            IJwtService jwtService, IHostEnvironment hostEnvironment, IEntityRequestService entityRequestService,
            IReferService referService, RoleManager<Role> roleManager, UserManager<User> userManager, IEmailService emailServices, IAuthService authService, IConfiguration configuration, ISettingService settingService) : base(userManager, configuration, jwtService, settingService)
        {
            // userManager, configuration, jwtService and settingService are passed to the base
            // constructor and stored again here, so this class and BaseController work against the
            // same instances.
            this.backgroundJobClient = backgroundJobClient;
            this.mapper = mapper;
            this.tenantService = tenantService;
            this.surveyService = surveyService;
            this.roleService = roleService;
            this.entityService = entityService;
            this.googleCloudStorageService = googleCloudStorageService;
            this.messageHub = messageHub;
            this.httpContextAccessor = httpContextAccessor;
            this.jwtService = jwtService;
            this.hostEnvironment = hostEnvironment;
            this.entityRequestService = entityRequestService;
            this.referService = referService;
            this.roleManager = roleManager;
            this.userManager = userManager;
            this.emailServices = emailServices;
            this.authService = authService;
            this.configuration = configuration;
            this.settingService = settingService;
        }

        /// <summary>
        /// Register User
        /// </summary>
        /// <param name="vm">User details</param>
        /// <returns>Operation status</returns>
        [HttpPost, Route("register"), AllowAnonymous]
        public async Task<object> Register([FromBody] RegisterVM vm)
        {
            // Returns the framework's validation errors before any lookup, so nothing below runs
            // on a partial RegisterVM.
            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            // The email is also used as the UserName, so a second account for the same email is
            // refused here, before any tenant row is written.
            var isExist = await userManager.FindByEmailAsync(vm.Email);
            if (isExist != null)
            {
                return BadRequest(new ResponseModel
                {
                    StatusCode = 400,
                    Title = "Email already exist"
                });
            }

            // Coordinates arrive as strings and are parsed with decimal.TryParse under the current
            // culture. For example "51.5" and "-0.12" pass, while an empty or non-numeric value in
            // either field stops registration before the tenant is created.
            if (!decimal.TryParse(vm.Latitude, out decimal latitude) || !decimal.TryParse(vm.Longitude, out decimal longitude))
            {
                return BadRequest("Invalid address format.");
            }
            // The tenant is created before the user; if CreateAsync then fails, the tenant row
            // is removed again.
            var newTenantId =
            await tenantService.Add(new Tenant
            {
                Address = vm.OrganizationAddress,
                Name = vm.OrganizationName,
                Phone = vm.OrganizationPhone,
                CountryCode = vm.OrganizationCountryCode,
                Latitude = latitude,
                Longitude = longitude
            });
            // The registering person becomes the first user of the new tenant: active and already
            // approved, but with EmailConfirmed false, so Login refuses them until the emailed
            // link has been used.
            var user = new User
            {
                UserName = vm.Email,
                Email = vm.Email,
                FirstName = vm.FirstName,
                LastName = vm.LastName,
                CountryCode = vm.CountryCode,
                TenantId = newTenantId,
                EmailConfirmed = false,
                Status = (int)UserStatus.Active,
                SuperAdminApprovalStatus = (int)SuperAdminApprovalStatus.Approved
            };
            // CreateAsync hashes the password and runs Identity's password and user validators;
            // their errors come back in result for the failure branch below.
            var result = await userManager.CreateAsync(user, vm.Password);
            if (result.Succeeded)
            {
                // New registrants always get the Admin role, which Me later reads to report
                // UserType Admin and the admin colour.
                await userManager.AddToRoleAsync(user, RolesConstant.AdminRole);
                // Queued as a Hangfire job, so the default survey questions and the confirmation
                // email are handled outside this request. Only the user id and tenant id are
                // passed, and the job reloads the user itself.
                backgroundJobClient.Enqueue(() => SetDefaultSettingsOnRegister(user.Id, newTenantId));
                return Ok(new ResponseModel
                {
                    StatusCode = 200,
                    Title = "Please verify your email to activate your account."
                });
            }

            // Reached only when CreateAsync failed; Identity's errors are reshaped into the
            // ValidationModel that clients read.
            await tenantService.Delete(newTenantId);
            return BadRequest(new ResponseModel
            {
                StatusCode = 400,
                Title = ResponseText.RegisterFailed,
                Data = new
                {
                    ValidationModel = CustomValidationModelBinding
                        .IdentityValidationModelBinding(result)
                }
            });
        }

        /// <summary>
        /// Perform User Login
        /// </summary>
        /// <param name="vm">User Login params</param>
        /// <returns>Return login response</returns>
        [HttpPost, Route("login"), AllowAnonymous]
        public async Task<object> Login([FromBody] LoginVM vm)
        {
            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            // The checks run in a fixed order: existence, email confirmation, super-admin
            // approval, account status, lockout, then password. The caller sees only the first one
            // that fails.
            var user = await userManager.FindByEmailAsync(vm.Email);
            if (user == null)
            {
                return BadRequest(new ResponseModel
                {
                    StatusCode = 400,
                    Title = ExceptionErrors.EmailNotExists,
                    Errors = ExceptionErrors.EmailNotExists
                });
            }

            // Every login attempt from an unconfirmed account queues another confirmation email
            // with a fresh token, before the password has been checked.
            if (!user.EmailConfirmed)
            {
                backgroundJobClient.Enqueue(() => SendEmailConfirmation(user.Id));
                return BadRequest(new ResponseModel
                {
                    StatusCode = 400,
                    Title = "Please verify your email address to activate your account. A confirmation email has been resent to your email address.",
                    Errors = "Please verify your email address to activate your account. A confirmation email has been resent to your email address."
                });
            }

            // Any approval status other than Approved blocks login, whatever the account's other
            // state.
            if (user.SuperAdminApprovalStatus != (int)SuperAdminApprovalStatus.Approved)
            {
                return BadRequest(new ResponseModel
                {
                    StatusCode = 400,
                    Title = "Please verify your account from super admin to activate your account",
                    Errors = "Please verify your account from super admin to activate your account"
                });
            }

            // The message embeds the status cast to UserStatus, which prints the enum member name;
            // a number with no member prints as the number itself.
            if (user.Status != (int)UserStatus.Active)
            {
                return BadRequest(new ResponseModel
                {
                    StatusCode = 400,
                    Title = $"Your account has been {(UserStatus)user.Status}",
                    Errors = $"Your account has been {(UserStatus)user.Status}"
                });
            }

            // A locked-out account is refused before its password is checked, and each wrong
            // password counts toward lockout, as the two-factor codes do.
            if (await userManager.IsLockedOutAsync(user))
            {
                return BadRequest(new ResponseModel
                {
                    StatusCode = 400,
                    Title = "Too many failed attempts. Please try again later",
                    Errors = "Too many failed attempts. Please try again later"
                });
            }

            // CheckPasswordAsync only verifies the password and does not touch the lockout
            // counter. That is why AccessFailedAsync and ResetAccessFailedCountAsync are called
            // explicitly here.
            var isCorrect = await userManager.CheckPasswordAsync(user, vm.Password);

            if (isCorrect)
            {
                // With email two-factor on, no token is issued here. A six-digit code valid for
                // five minutes is put on the two-factor record; for example, a login at 10:00 UTC
                // gets an expiry of 10:05. The client must then call login/verify/two-factor to
                // get the JWT. The failed-attempt count stays as it is until the code is verified.
                if (user.UserTwoFactorAuth != null && user.UserTwoFactorAuth.EmailEnable)
                {
                    user.UserTwoFactorAuth.EmailOTP = GeneralHelper.GenerateRandomNumericNumbers(6);
                    user.UserTwoFactorAuth.EmailOTPExpiry = DateTime.UtcNow.AddMinutes(5);
                    // The record holding the new code and expiry is passed to the SetTwoFactorAuth
                    // job, which saves it and emails the code. Hangfire stores job arguments in
                    // serialized form, so the job works on that stored copy, not on this object.
                    backgroundJobClient.Enqueue(() => SetTwoFactorAuth(user.Id, user.UserTwoFactorAuth));
                    return Ok(new ResponseModel
                    {
                        StatusCode = 200,
                        Title = "Kindly verify the OTP for two-factor authentication",
                        Data = new { IsTwoFactorAuth = true }
                    });
                }
                // send email for new login if user is enable NotificationByEmail setting
                else if (user.NotificationByEmail)
                {
                    // Access the User-Agent header
                    var userAgent = httpContextAccessor.HttpContext.Request.Headers["User-Agent"];
                    // The header's StringValues is turned into a single string for the job
                    // argument, and the job parses it to describe the device. With two-factor on,
                    // this alert is sent after the code is verified instead.
                    backgroundJobClient.Enqueue(() => SendLoginEmail(user.Id, userAgent));
                }

                // When two-factor is off, the token comes from GetJwt in the base controller, not
                // from GenerateJwtToken below; the sign-in clears earlier failed attempts.
                await userManager.ResetAccessFailedCountAsync(user);
                return Ok(new ResponseModel
                {
                    StatusCode = 200,
                    Title = ResponseText.LoginSuccessfully,
                    Data = new
                    {
                        IsTwoFactorAuth = false,
                        Token = await GetJwt(user.Id)
                    }
                });
            }
            // Counts toward lockout. Once Identity's configured maximum is reached, the
            // IsLockedOutAsync check above refuses further attempts until the lockout ends.
            await userManager.AccessFailedAsync(user);
            return BadRequest(new ResponseModel
            {
                StatusCode = 400,
                Title = ExceptionErrors.EmailOrPasswordIsIncorrect,
                Data = new { ValidationModel = new ValidationModel { Login = new List<string> { ExceptionErrors.EmailOrPasswordIsIncorrect } } }
            });
        }

        /// <summary>
        /// Verify user's email address
        /// </summary>
        /// <param name="token">The token for verifying user's email address</param>
        /// <returns>Operation status</returns>
        [HttpPut, Route("verify-account"), AllowAnonymous]
        public async Task<IActionResult> EmailConfirmation([FromBody] AuthTokenVM token)
        {
            // A missing body binds as null and is rejected before any decryption is attempted.
            if (token == null)
            {
                return BadRequest(new ResponseModel
                {
                    StatusCode = 400,
                    Title = ExceptionErrors.TokenInValid,
                    Errors = ExceptionErrors.TokenInValid
                });
            }
            string decryptedToken = string.Empty;
            try
            {
                // Reverses SendEmailConfirmation: the link's token is JSON {Email, Token},
                // encrypted and URL-escaped, so it is unescaped and then decrypted here. Any
                // exception during decryption, for example from a truncated or altered token,
                // becomes a 400.
                decryptedToken = EncryptionHelper.Decrypt(Uri.UnescapeDataString(token.Token));
            }
            catch (Exception)
            {
                return BadRequest(new ResponseModel
                {
                    StatusCode = 400,
                    Errors = "Email confirmation token is invalid"
                });
            }

            // The decrypted text is read as ForgotPasswordTokenVM, the same shape used for reset
            // and invitation links.
            var resetModel = JsonConvert.DeserializeObject<ForgotPasswordTokenVM>(decryptedToken);
            if (resetModel == null || string.IsNullOrEmpty(resetModel.Token))
            {
                return BadRequest(new ResponseModel
                {
                    StatusCode = 400,
                    Title = ExceptionErrors.TokenInValid,
                    Errors = ExceptionErrors.TokenInValid
                });
            }

            // The user is found from the email inside the encrypted payload, not from a field the
            // caller supplies separately.
            var user = await userManager.FindByEmailAsync(resetModel.Email);

            if (user != null)
            {
                // Identity checks that the token was issued for email confirmation to this user,
                // so a password-reset token from another link fails here because its purpose
                // differs.
                var result = await userManager.ConfirmEmailAsync(user, resetModel.Token);
                if (result.Succeeded)
                {
                    return Ok(new ResponseModel
                    {
                        StatusCode = 200,
                        Title = "Email verified successfully",
                    });
                }
                return BadRequest(new ResponseModel
                {
                    StatusCode = 400,
                    Title = ResponseText.RegisterFailed,
                    Data = new { ValidationModel = CustomValidationModelBinding.IdentityValidationModelBinding(result) }
                });
            }
            return BadRequest(new ResponseModel
            {
                StatusCode = 400,
                Title = ExceptionErrors.UserNotFound,
                Errors = ExceptionErrors.UserNotFound
            });
        }

        /// <summary>
        /// Get current logged in user
        /// </summary>
        /// <returns>Current Logged in user details</returns>
        /// <response code="200">OK</response>
        /// <response code="401">Authorization Exception</response>
        [HttpGet, Route("me")]
        public async Task<object> Me()
        {
            // Loads the caller by the base controller's UserId through authService rather than
            // UserManager. Its Settings, Tenant, CoverImages and UserTwoFactorAuth are read
            // further down.
            var user = await authService.GetUser(UserId);
            if (user == null)
            {
                return BadRequest(new ResponseModel
                {
                    StatusCode = 400,
                    Title = ExceptionErrors.UserNotFound,
                    Data = null
                });
            }

            // The mapped Me object is then enriched according to the caller's first role; any
            // later roles are ignored.
            var userResult = mapper.Map<Me>(user);
            var roles = await userManager.GetRolesAsync(user);
            string userType = string.Empty;
            string roleName = string.Empty;
            if (roles != null && roles.Any())
            {
                // There are three cases: Admin, Entity, or a sub-user with a ParentId whose type
                // comes from the parent's first role. roleName stays empty for an Admin, becomes
                // the Entity role for an Entity, and takes the parent's role for a sub-user.
                // roleName then drives the location and request-label logic below.
                userType = roles.FirstOrDefault();
                if (!string.IsNullOrEmpty(userType))
                {
                    if (userType.Equals(RolesConstant.AdminRole))
                    {
                        userResult.ColorCode = ColorConstant.AdminColor;
                        userResult.UserType = new EnumStatusModel(UserTypes.Admin);
                    }
                    else if (userType.Equals(RolesConstant.EntityRole))
                    {
                        userResult.UserType = new EnumStatusModel(UserTypes.Entity);
                        roleName = RolesConstant.EntityRole;
                        // An entity with a null AdminId passes an empty string. For
                        // service-provider entities the linked entity's name is fetched and
                        // returned as a one-element array.
                        var entityDetail = await entityService.GetEntityBasicDetailsById(user.Id, user.AdminId ?? "");
                        if (entityDetail != null)
                        {
                            userResult.EntityType = entityDetail.EntityType;
                            if (entityDetail.EntityType == (int)EntityTypes.ServiceProvider)
                            {
                                userResult.LinkedEntityName = new string[] { await entityService.GetLinkedEntityNameForSP(entityDetail.EntityId) };
                            }
                        }
                    }
                    else if (!string.IsNullOrEmpty(user.ParentId))
                    {
                        // A sub-user whose parent is an Admin is reported as Employee. One whose
                        // parent is an Entity becomes EntityEmployee and takes on the parent
                        // entity's type. A missing parent or parent role leaves UserType as
                        // mapped.
                        var parentUser = await userManager.FindByIdAsync(user.ParentId);
                        if (parentUser != null)
                        {
                            var parentRoles = await userManager.GetRolesAsync(parentUser);
                            if (parentRoles != null && parentRoles.Any())
                            {
                                roleName = parentRoles.FirstOrDefault();
                                if (!string.IsNullOrEmpty(roleName))
                                {
                                    if (roleName.Equals(RolesConstant.AdminRole))
                                        userResult.UserType = new EnumStatusModel(UserTypes.Employee);
                                    else if (roleName.Equals(RolesConstant.EntityRole))
                                    {
                                        // When entityDetail is null, the null-conditional access
                                        // leaves EntityType null and skips the linked name, while
                                        // UserType is still set to EntityEmployee.
                                        var entityDetail = await entityService.GetEntityBasicDetailsById(user.ParentId, user.AdminId);
                                        userResult.EntityType = entityDetail?.EntityType;
                                        userResult.UserType = new EnumStatusModel(UserTypes.EntityEmployee);
                                        if (entityDetail?.EntityType == (int)EntityTypes.ServiceProvider)
                                        {
                                            userResult.LinkedEntityName = new string[] { await entityService.GetLinkedEntityNameForSP(user.ParentId) };
                                        }
                                    }
                                }
                            }
                        }
                    }
                    // Runs for every caller with a non-empty first role. A colour returned by the
                    // entity service overwrites the admin colour set above; a null result falls
                    // back to the admin colour.
                    var colorCode = await entityService.GetColorCodeForEntity(UserIdOrParentId);
                    userResult.ColorCode = colorCode ?? ColorConstant.AdminColor;
                    // The role looked up is the caller's own first role, not the parent's, so a
                    // sub-user gets the accesses of its own role.
                    var role = await roleService.GetByName(userType);
                    if (role != null)
                    {
                        userResult.UserRole = mapper.Map<RoleDto>(role);
                        userResult.RoleName = userResult.UserRole.Name;
                        if (userResult.UserRole?.RoleAccesses?.Any() ?? false)
                        {
                            foreach (var roleAccess in userResult.UserRole.RoleAccesses)
                            {
                                // Only the mapped DTO is relabelled. For an Admin or an Admin's
                                // employee, the SendRequests access is shown as "Received
                                // Requests"; the stored role keeps its name.
                                if (roleAccess.AccessId == (int)Accesses.SendRequests)
                                {
                                    if (userType.Equals(RolesConstant.AdminRole) || roleName.Equals(RolesConstant.AdminRole))
                                    {
                                        roleAccess.Name = "Received Requests";
                                    }
                                }
                            }
                        }
                    }
                    // Inbound counts are filled only for Admin and Entity callers. Pending
                    // requests are counted for every caller, with the flag telling the service
                    // whether the caller is an Entity.
                    if (userType.Equals(RolesConstant.AdminRole) || userType.Equals(RolesConstant.EntityRole))
                    {
                        userResult.TotalInBounds = referService.CountInBound(UserIdOrParentId);
                    }
                    userResult.TotalRequest = entityRequestService.GetTotalPendingRequest(UserIdOrParentId, userType.Equals(RolesConstant.EntityRole));
                }
            }
            // admin starts as an empty User with no Tenant, so when neither branch finds an admin,
            // the organisation block below is skipped. With AdminId set, the owning admin is
            // loaded. An Admin caller without an AdminId is its own admin, and any other caller
            // keeps the empty placeholder.
            var admin = new User();
            if (!string.IsNullOrEmpty(user.AdminId))
            {
                admin = await authService.GetUser(user.AdminId);
            }
            else
            {
                if (userType.Equals(RolesConstant.AdminRole))
                    admin = user;
            }

            if (admin != null && admin.Tenant != null)
            {
                string profileImage = string.Empty;
                if (!string.IsNullOrEmpty(admin.ProfileImage))
                {
                    // The admin's ProfileImage is turned into a signed URL by the storage service,
                    // whereas the caller's own ProfileImage further down is returned unchanged.
                    profileImage = await googleCloudStorageService.GetSignedUrlAsync(admin.ProfileImage);
                }
                else
                {
                    // Without a stored image, an avatar URL is built from the name: first and last
                    // name joined by "+", so Jane and Doe give name=Jane+Doe. If either name is
                    // null, the part of the email before "@" is used instead.
                    var text = admin.FirstName != null && admin.LastName != null
                        ? $"{admin.FirstName}+{admin.LastName}"
                        : admin?.Email?.Split("@")[0];
                    profileImage = $"https://ui-avatars.com/api/?name={text}&size=330";
                }
                userResult.Admin = new AdminDetails()
                {
                    AdminId = admin.Id,
                    AdminName = $"{admin.FirstName} {admin.LastName ?? string.Empty}",
                    OrganizationAddress = admin.Tenant.Address,
                    OrganizationName = admin.Tenant.Name,
                    AdminPhoto = profileImage,
                    Latitude = admin.Tenant.Latitude,
                    Longitude = admin.Tenant.Longitude,
                    OrganizationPhone = admin.Tenant.Phone
                };
            }

            // Location comes from the tenant for Admins and Admin employees, and from the entity's
            // address record for Entities and Entity employees. Any other caller gets an empty
            // UserLocation.
            UserLocation userLocation = new UserLocation();
            if (userType.Equals(RolesConstant.AdminRole) || roleName.Equals(RolesConstant.AdminRole))
            {
                // Copies the organisation details that the block above placed in userResult.Admin.
                userLocation.AddressLine = userResult.Admin.OrganizationAddress;
                userLocation.OrganizationPhone = userResult.Admin.OrganizationPhone;
                userLocation.OrganizationName = userResult.Admin.OrganizationName;
                userLocation.OwnerPhoto = userResult.Admin.AdminPhoto;
                userLocation.Latitude = userResult.Admin.Latitude;
                userLocation.Longitude = userResult.Admin.Longitude;
            }
            else if (userType.Equals(RolesConstant.EntityRole) || roleName.Equals(RolesConstant.EntityRole))
            {
                // An Entity uses its own id; an Entity employee uses its parent's id.
                var id = userType.Equals(RolesConstant.EntityRole) ? user.Id : user.ParentId;

                var entityDetail = await entityService.GetEntityBasicDetailsById(id);
                if (entityDetail != null)
                {
                    // Address line, latitude and longitude all come from the entity address whose
                    // Index is -1. If no address has that index, all three stay null.
                    userLocation.AddressLine = entityDetail.EntityAddresses.FirstOrDefault(x => x.Index == -1)?.AddressLine1;
                    userLocation.OrganizationPhone = entityDetail.Phone;
                    userLocation.OrganizationName = $"{entityDetail.Entity.FirstName} {entityDetail.Entity.LastName ?? string.Empty}";
                    userLocation.OwnerPhoto = userResult.Photo;
                    userLocation.Latitude = entityDetail.EntityAddresses.
                                        FirstOrDefault(x => x.Index == -1)?.Latitude;
                    userLocation.Longitude = entityDetail.EntityAddresses.
                                        FirstOrDefault(x => x.Index == -1)?.Longitude;
                    userLocation.UserAddress = await entityService.GetAllUserAddresses(entityDetail.Id);
                }
            }
            userResult.UserLocation = userLocation;

            if (user.Settings != null && user.Settings.Timezone != null)
            {
                // The stored timezone string is compared with each TimezoneData entry's Language
                // property; no match leaves TimeZone as mapped.
                var currentTimeZone = TimezoneData.Timezones.FirstOrDefault(x => x.Language.Equals(user.Settings.Timezone));
                if (currentTimeZone != null)
                    userResult.TimeZone = currentTimeZone;
            }
            if (user?.CoverImages != null)
            {
                if (user.CoverImages.Path != null)
                {
                    // A stored cover path becomes an absolute URL under ApiBaseUrl; for example,
                    // the path CoverImages/x.png gives ApiBaseUrl + "/CoverImages/x.png". Without
                    // a path the colour is used, and ImageType is copied in both cases. A user
                    // with no cover record gets a fixed default image.
                    userResult.CoverPhoto = configuration["ApiBaseUrl"] + "/" + user.CoverImages.Path;
                }
                else if (user.CoverImages.Color != null)
                {
                    userResult.CoverColor = user.CoverImages.Color;
                }
                userResult.CoverType = user.CoverImages.ImageType;
            }
            else
            {
                userResult.CoverPhoto = configuration["ApiBaseUrl"] + "/CoverImages/cover-1.png";
                userResult.CoverType = "Texture";
            }
            if (!string.IsNullOrEmpty(user.ProfileImage))
            {
                // Unlike the admin photo, the caller's own ProfileImage is returned as stored,
                // with no signed URL.
                userResult.Photo = user.ProfileImage;
            }
            else
            {
                var text = user.FirstName != null && user.LastName != null
                            ? $"{user.FirstName}+{user.LastName}"
                            : user?.Email?.Split("@")[0];
                userResult.Photo = $"https://ui-avatars.com/api/?name={text}&size=330";
            }
            // An entity's owner photo is its own photo, known only from here on.
            if (userType.Equals(RolesConstant.EntityRole) || roleName.Equals(RolesConstant.EntityRole))
                userLocation.OwnerPhoto = userResult.Photo;
            // Only the two enable flags are exposed; the OTP values on the record are not copied
            // into the response.
            var twoFactorAuth = user.UserTwoFactorAuth;
            if (twoFactorAuth != null)
            {
                userResult.EmailTwoFactorEnable = twoFactorAuth.EmailEnable;
                userResult.PhoneTwoFactorEnable = twoFactorAuth.PhoneEnable;
            }
            return Ok(new ResponseModel
            {
                StatusCode = 200,
                Title = string.Empty,
                Data = userResult
            });
        }

        /// <summary>
        /// Accept Invitation
        /// </summary>
        /// <param name="vm">Invitation Accept Params</param>
        /// <returns>Operation Status</returns>
        [HttpPost, Route("invitation-accept"), AllowAnonymous]
        public async Task<IActionResult> InvitationAccept(InvitationAcceptedVM vm)
        {
            // Invalid input returns the ModelState wrapped in a ResponseModel, whereas Register
            // and Login return it bare.
            if (!ModelState.IsValid)
            {
                return BadRequest(new ResponseModel
                {
                    StatusCode = 400,
                    Data = ModelState
                });
            }
            if (string.IsNullOrEmpty(vm.Token))
            {
                return BadRequest(new ResponseModel
                {
                    StatusCode = 400,
                    Title = ExceptionErrors.TokenInValid,
                    Errors = ExceptionErrors.TokenInValid
                });
            }
            string decryptedToken = string.Empty;
            try
            {
                // Invitation links use the same encrypted {Email, Token} payload as the other
                // email links. A failed decrypt reports the reset-password-token message.
                decryptedToken = EncryptionHelper.Decrypt(Uri.UnescapeDataString(vm.Token));
            }
            catch (Exception)
            {
                return BadRequest(new ResponseModel
                {
                    StatusCode = 400,
                    Title = ExceptionErrors.ResetPasswordTokenInValid,
                    Data = false
                });
            }

            var resetModel = JsonConvert.DeserializeObject<ForgotPasswordTokenVM>(decryptedToken);
            if (resetModel == null || string.IsNullOrEmpty(resetModel.Token))
            {
                return BadRequest(new ResponseModel
                {
                    StatusCode = 400,
                    Title = ExceptionErrors.TokenInValid,
                    Errors = ExceptionErrors.TokenInValid
                });
            }

            var user = await userManager.FindByEmailAsync(resetModel.Email);
            if (user == null)
            {
                // Unlike the other failures, this one returns the bare message text without a
                // ResponseModel.
                return BadRequest(ExceptionErrors.UserNotFound);
            }

            // Only Non_Verified accounts may accept an invitation; any other account is refused,
            // with its status name in the message.
            if (user.Status != (int)UserStatus.Non_Verified)
            {
                return BadRequest(new ResponseModel
                {
                    StatusCode = 400,
                    Title = $"Your account has been {(UserStatus)user.Status}",
                    Errors = $"Your account has been {(UserStatus)user.Status}"
                });
            }

            // The invitation carries a password-reset token, so ResetPasswordAsync both validates
            // it and sets the invitee's first password.
            var result = await userManager.ResetPasswordAsync(user, resetModel.Token, vm.Password);

            if (result.Succeeded)
            {
                // Accepting the invitation also marks the email as confirmed, because the link was
                // delivered to that address. It also makes the account active, so Login accepts
                // it.
                user.Status = (int)UserStatus.Active;
                user.EmailConfirmed = true;
                result = await userManager.UpdateAsync(user);
                if (result.Succeeded)
                {
                    // When the invitee has an owning admin, the hub is notified for that admin and
                    // for every entity id the service lists under it.
                    if (!string.IsNullOrEmpty(user.AdminId))
                    {
                        var list = await entityService.GetEntitiesIdsByOwnerIds(user.AdminId);
                        list.Add(user.AdminId);
                        await messageHub.EntityAcceptInvitation(list.ToArray());
                    }
                    return Ok(new ResponseModel
                    {
                        StatusCode = 200,
                        Title = "Password set successfully",
                        Data = true
                    });
                }
            }
            return BadRequest(new ResponseModel
            {
                StatusCode = 400,
                Title = ExceptionErrors.InvitationIsNotAccepted,
                Errors = ExceptionErrors.InvitationIsNotAccepted
            });
        }

        /// <summary>
        /// Logout from website
        /// </summary>
        /// <returns>Logout Operation Status</returns>
        [HttpPost, Route("logout")]
        public async Task<object> Logout()
        {
            // The Authorization header with its "Bearer " prefix removed is what gets
            // block-listed, so it must match the token string the caller presented.
            await jwtService.AddBlockList(Request.Headers["Authorization"].ToString().Replace("Bearer ", ""));
            return Ok(new ResponseModel { StatusCode = 200, Title = ResponseText.LogoutSuccessfully, Data = true });
        }

        /// <summary>
        /// Submit forgot password request
        /// </summary>
        /// <param name="model"> The user email</param>
        /// <returns>Success response if the email has been sent or not</returns>
        /// <response code="200">OK. A response is sent regardless of whether the email exists or not.</response>
        [HttpPost, AllowAnonymous, Route("forgot-password")]
        public async Task<object> ForgotPassword(ForgotPasswordVM model)
        {
            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            // An unknown email still gets a 200, with the user-not-found text in Title and Errors.
            var user = await userManager.FindByEmailAsync(model.Email);

            if (user == null)
            {
                return Ok(new ResponseModel
                {
                    StatusCode = 200,
                    Title = ExceptionErrors.UserNotFound,
                    Errors = ExceptionErrors.UserNotFound
                });
            }

            // Awaited inline, unlike the queued Login emails, so an exception from the email
            // service propagates out of this request.
            await SendForgotPasswordEmail(user);

            return Ok(new ResponseModel
            {
                StatusCode = 200,
                Title = string.Empty,
                Data = true
            });
        }

        /// <summary>
        /// Reset password
        /// </summary>
        /// <param name="model">The reset password information. The token is a base 64 encoded string that uses + signs.</param>
        /// <returns>Success response if the password is updated successfully or not</returns>
        /// <response code="200">OK. A response is sent regardless of whether the email exists or not.</response>
        [HttpPost, AllowAnonymous, Route("reset-password")]
        public async Task<object> ResetPassword(ResetPasswordVM model)
        {
            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            if (string.IsNullOrEmpty(model.Token))
            {
                return BadRequest(new ResponseModel
                {
                    StatusCode = 400,
                    Title = ExceptionErrors.ResetPasswordTokenInValid,
                    Data = false
                });
            }

            string decryptedToken = string.Empty;
            try
            {
                // The link built by SendForgotPasswordEmail is unescaped and decrypted here to
                // recover the email and the Identity reset token.
                decryptedToken = EncryptionHelper.Decrypt(Uri.UnescapeDataString(model.Token));
            }
            catch (Exception)
            {
                return BadRequest(new ResponseModel
                {
                    StatusCode = 400,
                    Title = ExceptionErrors.ResetPasswordTokenInValid,
                    Data = false
                });
            }
            var resetModel = JsonConvert.DeserializeObject<ForgotPasswordTokenVM>(decryptedToken);
            if (resetModel == null)
            {
                return BadRequest(new ResponseModel
                {
                    StatusCode = 400,
                    Title = ExceptionErrors.ResetPasswordTokenInValid,
                    Data = false
                });
            }

            // An unknown email returns 200 with Data true, the same Data a real success carries.
            var user = await userManager.FindByEmailAsync(resetModel.Email);
            if (user == null)
            {
                return Ok(new ResponseModel
                {
                    StatusCode = 200,
                    Title = string.Empty,
                    Data = true
                });
            }
            // Identity checks the token's purpose and the user, and runs the password validators;
            // any failure returns ResetPasswordFailed.
            var result = await userManager.ResetPasswordAsync(user, resetModel.Token, model.Password);

            if (result.Succeeded)
            {
                // If the user email is not confirmed then confirm it now
                if (!user.EmailConfirmed)
                {
                    // The email is confirmed by generating and immediately consuming a
                    // confirmation token, since the reset token reached the user's mailbox.
                    var confirmationEmailToken = await userManager.GenerateEmailConfirmationTokenAsync(user);
                    await userManager.ConfirmEmailAsync(user, confirmationEmailToken);
                }
                // A notice with a link to the login page is awaited before the 200 is returned.
                await SendResetPasswordEmail(user);
                return Ok(new ResponseModel
                {
                    StatusCode = 200,
                    Title = "Your password has been updated successfully",
                    Data = true
                });
            }

            return BadRequest(new ResponseModel
            {
                StatusCode = 400,
                Title = ExceptionErrors.ResetPasswordFailed,
                Data = false
            });
        }

        /// <summary>
        /// Generate OTP for two factor
        /// </summary>
        /// <param name="type">Two Factor Verification Type</param>
        /// <returns>Operation response</returns>
        [HttpGet, Route("generate/two-factor/{type:int}")]
        public async Task<IActionResult> GenerateTwoFactorOTP([FromRoute] int type)
        {
            // The route accepts any int, so the value is first checked against
            // TwoFactorAuthenticationTypes; a number with no enum member returns InvalidInputData.
            if (!Enum.IsDefined(typeof(TwoFactorAuthenticationTypes), type))
            {
                return BadRequest(new ResponseModel
                {
                    StatusCode = 400,
                    Title = ExceptionErrors.InvalidInputData,
                    Errors = ExceptionErrors.InvalidInputData
                });
            }
            var user = await userManager.FindByIdAsync(UserId);
            if (user != null)
            {
                // A user without a two-factor record gets a new one, which
                // AddOrUpdateTwoFactorAuth stores. The Email type sets a six-digit EmailOTP and
                // any other defined type sets PhoneOTP. Only the code is written here; no expiry
                // is set.
                var twoFactorAuth = user.UserTwoFactorAuth ?? new UserTwoFactorAuth();

                if (type == (int)TwoFactorAuthenticationTypes.Email)
                {
                    twoFactorAuth.EmailOTP = GeneralHelper.GenerateRandomNumericNumbers(6);
                }
                else
                    twoFactorAuth.PhoneOTP = GeneralHelper.GenerateRandomNumericNumbers(6);

                // A positive id means the record was saved, and it is then linked to the user
                // before the email step.
                var twoFactorId = await authService.AddOrUpdateTwoFactorAuth(twoFactorAuth);
                if (twoFactorId > 0)
                {
                    user.UserTwoFactorAuthId = twoFactorId;
                    var result = await userManager.UpdateAsync(user);
                    if (result.Succeeded)
                    {
                        // Sends the record's EmailOTP if it has one, so a phone request sends no
                        // email unless an earlier email code is still stored.
                        await SendEmailTwoFactorAuthentication(user);
                        return Ok(new ResponseModel
                        {
                            StatusCode = 200,
                            Title = "Kindly verify the OTP for two-factor authentication",
                            Data = true
                        });
                    }
                }
            }
            // A missing user, a save that returned no positive id, or a failed user update all end
            // here and are reported as UserNotFound.
            return BadRequest(new ResponseModel
            {
                StatusCode = 400,
                Title = ExceptionErrors.UserNotFound,
                Errors = ExceptionErrors.UserNotFound
            });
        }

        /// <summary>
        /// Verify OTP
        /// </summary>
        /// <param name="type">Two Factor Verification Type</param>
        /// <param name="isEnable">Enable/Disable Status</param>
        /// <returns>Operation response</returns>
        [HttpGet, Route("profile/verify/two-factor/{type:int}/{isEnable:bool}")]
        public async Task<IActionResult> VerifyTwoFactor([FromRoute] bool isEnable, [FromRoute] int type, [FromQuery] string otp)
        {
            if (!Enum.IsDefined(typeof(TwoFactorAuthenticationTypes), type))
            {
                return BadRequest(new ResponseModel
                {
                    StatusCode = 400,
                    Title = ExceptionErrors.InvalidInputData,
                    Errors = ExceptionErrors.InvalidInputData
                });
            }
            // Include loads the two-factor record in the same query, because this method reads and
            // changes it before saving.
            var user = await userManager.Users.Include(u => u.UserTwoFactorAuth)
                .FirstOrDefaultAsync(u => u.Id == UserId);
            if (user != null)
            {
                var twoFactorAuth = user.UserTwoFactorAuth;
                if (twoFactorAuth != null)
                {
                    if (type == (int)TwoFactorAuthenticationTypes.Email)
                    {
                        // The stored code must match the query value exactly, using ordinal,
                        // case-sensitive comparison. On a match the flag takes isEnable and the
                        // code is cleared, so it works only once. No expiry is checked on this
                        // path.
                        if (twoFactorAuth.EmailOTP != null && twoFactorAuth.EmailOTP.Equals(otp))
                        {
                            twoFactorAuth.EmailEnable = isEnable;
                            twoFactorAuth.EmailOTP = null;
                        }
                        else
                        {
                            return BadRequest(new ResponseModel
                            {
                                StatusCode = 400,
                                Title = "The OTP provided is invalid. Please try again",
                                Data = true
                            });
                        }
                    }
                    else
                    {
                        if (twoFactorAuth.PhoneOTP != null && twoFactorAuth.PhoneOTP.Equals(otp))
                        {
                            twoFactorAuth.PhoneEnable = isEnable;
                            twoFactorAuth.PhoneOTP = null;
                        }
                        else
                        {
                            return BadRequest(new ResponseModel
                            {
                                StatusCode = 400,
                                Title = "The OTP provided is invalid. Please try again",
                                Data = true
                            });
                        }
                    }

                    // Saves the changed record and assigns its returned id to the user before the
                    // user is updated.
                    var twoFactorId = await authService.AddOrUpdateTwoFactorAuth(twoFactorAuth);
                    user.UserTwoFactorAuthId = twoFactorId;
                    var result = await userManager.UpdateAsync(user);
                    var status = isEnable ? "enabled" : "disabled";
                    var TFtype = (TwoFactorAuthenticationTypes)type;
                    if (result.Succeeded)
                    {
                        // For the Email type the OTP was just cleared, so this sends nothing. For
                        // the phone type it sends only if an email code is still stored.
                        await SendEmailTwoFactorAuthentication(user);
                        return Ok(new ResponseModel
                        {
                            StatusCode = 200,
                            Title = $"{TFtype} two factor authentication is {status} successfully",
                            Data = true
                        });
                    }
                }
                // Reached when the user has no two-factor record, or when saving the user failed.
                return BadRequest(new ResponseModel
                {
                    StatusCode = 400,
                    Title = "Two Factor is not active",
                    Errors = "Two Factor is not active"
                });
            }
            return BadRequest(new ResponseModel
            {
                StatusCode = 400,
                Title = ExceptionErrors.UserNotFound,
                Errors = ExceptionErrors.UserNotFound
            });
        }

        /// <summary>
        /// Verify OTP On Login
        /// </summary>
        /// <param name="type">Two Factor Verification Type</param>
        /// <param name="vm">Email address and OTP</param>
        /// <returns>Operation response</returns>
        [HttpPost, Route("login/verify/two-factor/{type:int}"), AllowAnonymous]
        public async Task<IActionResult> VerifyTwoFactor([FromRoute] int type, TwoFactorAuthVM vm)
        {
            if (!Enum.IsDefined(typeof(TwoFactorAuthenticationTypes), type))
            {
                return BadRequest(new ResponseModel
                {
                    StatusCode = 400,
                    Title = ExceptionErrors.InvalidInputData,
                    Errors = ExceptionErrors.InvalidInputData
                });
            }
            var user = await userManager.FindByEmailAsync(vm.Email);
            if (user == null)
            {
                return BadRequest(new ResponseModel
                {
                    StatusCode = 400,
                    Title = ExceptionErrors.UserNotFound,
                    Errors = ExceptionErrors.UserNotFound
                });
            }
            // Shares Identity's lockout with password login: wrong codes below call
            // AccessFailedAsync, so repeated guesses lock the account for both paths.
            if (await userManager.IsLockedOutAsync(user))
            {
                return BadRequest(new ResponseModel
                {
                    StatusCode = 400,
                    Title = "Too many failed attempts. Please try again later",
                    Errors = "Too many failed attempts. Please try again later"
                });
            }
            var twoFactorAuth = user.UserTwoFactorAuth;
            if (twoFactorAuth != null)
            {
                // A requested type whose own code is empty falls through to the final else, which
                // reports the code as expired.
                if (type == (int)TwoFactorAuthenticationTypes.Email && !string.IsNullOrEmpty(twoFactorAuth.EmailOTP))
                {
                    if (twoFactorAuth.EmailOTPExpiry.HasValue)
                    {
                        // With the five-minute expiry set at login, a code issued at 10:00 UTC is
                        // refused once the time passes 10:05. The expired email code is also
                        // cleared and saved, so a later attempt finds no code.
                        if (twoFactorAuth.EmailOTPExpiry.Value < DateTime.UtcNow)
                        {
                            twoFactorAuth.EmailOTP = null;
                            await authService.AddOrUpdateTwoFactorAuth(twoFactorAuth);
                            return BadRequest(new ResponseModel
                            {
                                StatusCode = 400,
                                Title = "OTP has been expired",
                                Errors = "OTP has been expired"
                            });
                        }
                    }
                    // A wrong code counts as a failed access attempt. The code stays stored, so
                    // retries are possible until it expires or the account locks.
                    if (!twoFactorAuth.EmailOTP.Equals(vm.OTP))
                    {
                        await userManager.AccessFailedAsync(user);
                        return BadRequest(new ResponseModel
                        {
                            StatusCode = 400,
                            Title = ExceptionErrors.InvalidOTP,
                            Errors = ExceptionErrors.InvalidOTP
                        });
                    }
                }
                else if (type == (int)TwoFactorAuthenticationTypes.PhoneNumber && !string.IsNullOrEmpty(twoFactorAuth.PhoneOTP))
                {
                    // The phone branch applies the same expiry test, but leaves the stored code in
                    // place when it has expired.
                    if (twoFactorAuth.PhoneOTPExpiry.HasValue)
                    {
                        if (twoFactorAuth.PhoneOTPExpiry.Value < DateTime.UtcNow)
                        {
                            return BadRequest(new ResponseModel
                            {
                                StatusCode = 400,
                                Title = "OTP has been expired",
                                Errors = "OTP has been expired"
                            });
                        }
                    }
                    if (!twoFactorAuth.PhoneOTP.Equals(vm.OTP))
                    {
                        await userManager.AccessFailedAsync(user);
                        return BadRequest(new ResponseModel
                        {
                            StatusCode = 400,
                            Title = ExceptionErrors.InvalidOTP,
                            Errors = ExceptionErrors.InvalidOTP
                        });
                    }
                }
                else
                {
                    return BadRequest(new ResponseModel
                    {
                        StatusCode = 400,
                        Title = "OTP has been expired",
                        Errors = "OTP has been expired"
                    });
                }
                // The code just used is cleared so it works only once; the other type's code is
                // left untouched.
                if (type == (int)TwoFactorAuthenticationTypes.Email)
                {
                    twoFactorAuth.EmailOTP = null;
                }
                if (type == (int)TwoFactorAuthenticationTypes.PhoneNumber)
                {
                    twoFactorAuth.PhoneOTP = null;
                }
                // A verified second factor clears the failed-attempt count built up by earlier
                // wrong passwords or codes.
                await userManager.ResetAccessFailedCountAsync(user);
                var twoFactorId = await authService.AddOrUpdateTwoFactorAuth(twoFactorAuth);
                user.UserTwoFactorAuthId = twoFactorId;
                // Persists the cleared code, assigns the record id to the user and saves the user
                // before the token is built.
                await userManager.UpdateAsync(user);

                // send email for new login if user is enable NotificationByEmail setting
                if (user.NotificationByEmail)
                {
                    // Access the User-Agent header
                    var userAgent = httpContextAccessor.HttpContext.Request.Headers["User-Agent"];
                    // The login alert for two-factor users is queued here, after the second
                    // factor, matching the password-only path in Login.
                    backgroundJobClient.Enqueue(() => SendLoginEmail(user.Id, userAgent));
                }

                var TFtype = (TwoFactorAuthenticationTypes)type;
                // The JWT returned here is built by GenerateJwtToken, which carries role, parent
                // role, owner, timezone and tenant claims.
                return Ok(new ResponseModel
                {
                    StatusCode = 200,
                    Title = $"{TFtype} two factor authentication is verified successfully",
                    Data = await GenerateJwtToken(user)
                });

            }
            // Reached when the user has no two-factor record at all.
            return BadRequest(new ResponseModel
            {
                StatusCode = 400,
                Title = "Two Factor is not enabled",
                Errors = "Two Factor is not enabled"
            });
        }

        /// <summary>
        /// Enable Notification By Email/Mobile
        /// </summary>
        /// <param name="type">1 for Email 2 for Mobile</param>
        /// <param name="isEnable">Enable/Disable Status</param>
        /// <returns>Operation response</returns>
        [HttpGet, Route("notificationBy/{type:int}/{isEnable:bool}")]
        public async Task<IActionResult> EnableNotificationBy([FromRoute] bool isEnable, [FromRoute] int type)
        {
            // The two-factor enum also picks the notification channel: Email sets
            // NotificationByEmail, and any other defined value sets NotificationByMobile. The
            // title uses the enum member name, giving for example "Notification by Email is
            // enabled successfully".
            if (!Enum.IsDefined(typeof(TwoFactorAuthenticationTypes), type))
            {
                return BadRequest(new ResponseModel
                {
                    StatusCode = 400,
                    Title = ExceptionErrors.InvalidInputData,
                    Errors = ExceptionErrors.InvalidInputData
                });
            }
            var user = await userManager.FindByIdAsync(UserId);
            if (user != null)
            {
                if (type == (int)TwoFactorAuthenticationTypes.Email)
                {
                    user.NotificationByEmail = isEnable;
                }
                else
                {
                    user.NotificationByMobile = isEnable;
                }
                var result = await userManager.UpdateAsync(user);
                var status = isEnable ? "enabled" : "disabled";
                var TFtype = (TwoFactorAuthenticationTypes)type;
                if (result.Succeeded)
                {
                    return Ok(new ResponseModel
                    {
                        StatusCode = 200,
                        Title = $"Notification by {TFtype} is {status} successfully",
                        Data = result.Succeeded
                    });
                }
            }
            // A missing user and a failed update both return UserNotFound.
            return BadRequest(new ResponseModel
            {
                StatusCode = 400,
                Title = ExceptionErrors.UserNotFound,
                Errors = ExceptionErrors.UserNotFound
            });
        }


        /// <summary>
        /// Check is email is confirmed or not
        /// </summary>
        /// <param name="email"></param>
        /// <returns></returns>
        [HttpGet]
        [Route("isEmailConfirmed")]
        [AllowAnonymous]
        public async Task<IActionResult> IsEmailConfirmed([FromQuery] string email)
        {
            if (string.IsNullOrEmpty(email))
            {
                return BadRequest(new ResponseModel
                {
                    StatusCode = 400,
                    Errors = "Please provide email"
                });
            }

            // Unknown emails get a 400 here, unlike forgot-password.
            var user = await userManager.FindByEmailAsync(email);
            if (user == null)
                return BadRequest(new ResponseModel
                {
                    StatusCode = 400,
                    Errors = "User not found"
                });

            // Reads Identity's confirmation flag.
            var isEmailConfirmed = await userManager.IsEmailConfirmedAsync(user);

            // A Non_Verified account always reports false, even when its flag is set; this is the
            // same state InvitationAccept requires.
            isEmailConfirmed = user.Status == (int)UserStatus.Non_Verified ? false : isEmailConfirmed;

            return Ok(new ResponseModel
            {
                StatusCode = 200,
                Data = isEmailConfirmed
            });
        }

        #region Non Action
        /// <summary>
        /// Hangfire job queued by Login. It stores the two-factor record received as the job
        /// argument, updates the user, then emails the code. If the user no longer exists when the
        /// job runs, it does nothing.
        /// </summary>
        [NonAction]
        public async Task SetTwoFactorAuth(string userId, UserTwoFactorAuth userTwoFactorAuth)
        {
            var user = await userManager.FindByIdAsync(userId);
            if (user == null)
            {
                return;
            }

            await authService.AddOrUpdateTwoFactorAuth(userTwoFactorAuth);

            await userManager.UpdateAsync(user);

            // The email goes out only if the reloaded user's two-factor record holds an email
            // code.
            await SendEmailTwoFactorAuthentication(user);
        }

        /// <summary>
        /// Hangfire job queued by Register, run after the user and tenant exist. It seeds the
        /// tenant's default survey questions, then sends the first confirmation email; a user who
        /// no longer exists makes it a no-op.
        /// </summary>
        [NonAction]
        public async Task SetDefaultSettingsOnRegister(string userId, Guid newTenantId)
        {
            var user = await userManager.FindByIdAsync(userId);
            if (user == null)
            {
                return;
            }

            await surveyService.AddDefaultSurveyQuestions(newTenantId);
            await SendEmailConfirmation(user);
        }

        public async Task<string> GenerateJwtToken(User user)
        {
            // Signing and lifetime settings are read from the Jwt configuration section on every
            // call.
            var jwtKey = configuration["Jwt:Key"] ?? "";
            double expiryDays = Convert.ToDouble(configuration["Jwt:ExpireDays"]);
            string issuer = configuration["Jwt:Issuer"];
            string audience = configuration["Jwt:Audience"];
            var tokenHandler = new JwtSecurityTokenHandler();
            var key = Encoding.ASCII.GetBytes(jwtKey);
            IList<string> roles = await userManager.GetRolesAsync(user);
            // Only the first role goes into the Role claim; a user with no roles gets an empty
            // Role claim.
            var roleName = roles.Any() ? roles.FirstOrDefault() : "";
            string parentRoleName = string.Empty;

            // Users with no settings row, or no timezone in it, get a "UTC" timezone claim.
            string timezone = user.Settings?.Timezone ?? "UTC";

            // For a sub-user, the parent's first role is looked up so the token can carry it as
            // urn:ParentRoleName. No parent, or a parent without roles, leaves it empty.
            if (user.ParentId != null)
            {
                var parentUser = await userManager.FindByIdAsync(user.ParentId);
                if (parentUser != null)
                {
                    var parentRoles = await userManager.GetRolesAsync(parentUser);
                    if (parentRoles.Any())
                    {
                        var parentRole = parentRoles.FirstOrDefault();
                        if (parentRole != null)
                        {
                            parentRoleName = parentRole;
                        }
                    }
                }
            }

            // Every claim is always present: missing values become empty strings, and a null
            // TenantId becomes the text of Guid.Empty. The token is signed with HMAC-SHA256 using
            // the ASCII bytes of Jwt:Key, and stamped with the configured issuer and audience.
            SecurityTokenDescriptor tokenDescriptor = new SecurityTokenDescriptor
            {
                Subject = new ClaimsIdentity(new[]
                {
            new Claim(ClaimTypes.NameIdentifier, user.Id),
            new Claim(ClaimTypes.Email, user.Email ?? string.Empty),
            new Claim(ClaimTypes.Name, (user.FirstName + " " + (user.LastName ?? string.Empty))),
            new Claim(ClaimTypes.Role, roleName ?? string.Empty),
            new Claim("urn:User-ParentId", user.ParentId ?? string.Empty),
            new Claim("urn:OwnerId", user.AdminId ?? string.Empty),
            new Claim("urn:ParentRoleName", parentRoleName ?? string.Empty),
            new Claim("urn:Timezone", timezone),
            new Claim("urn:TenantId", (user.TenantId ?? Guid.Empty).ToString())
                }),
                Expires = DateTime.UtcNow.AddDays(expiryDays),
                SigningCredentials = new SigningCredentials(new SymmetricSecurityKey(key),
                SecurityAlgorithms.HmacSha256Signature),
                Issuer = issuer,
                Audience = audience,
            };

            // WriteToken serializes the signed token to the compact header.payload.signature
            // string returned to the client.
            var token = tokenHandler.CreateToken(tokenDescriptor);
            return tokenHandler.WriteToken(token);
        }

        /// <summary>
        /// Checks a token against the same key and issuer that GenerateJwtToken uses, enforcing
        /// lifetime with zero clock skew, and returns its claims.
        /// </summary>
        private ClaimsPrincipal ValidateToken(string token)
        {
            var jwtKey = configuration["Jwt:Key"] ?? "";
            string issuer = configuration["Jwt:Issuer"];
            var tokenHandler = new JwtSecurityTokenHandler();
            var key = Encoding.ASCII.GetBytes(jwtKey);

            var validationParameters = new TokenValidationParameters
            {
                ValidateIssuer = true,
                ValidateIssuerSigningKey = true,
                ValidateLifetime = true,
                ValidIssuer = issuer,
                IssuerSigningKey = new SymmetricSecurityKey(key),
                ClockSkew = TimeSpan.Zero // Optional: you can adjust this tolerance for expiration time
            };

            try
            {
                // Validate the token and retrieve its claims
                var principal = tokenHandler.ValidateToken(token, validationParameters, out var validatedToken);

                // Ensure the token is a JWT token
                if (validatedToken is not JwtSecurityToken jwtSecurityToken ||
                    !jwtSecurityToken.Header.Alg.Equals(SecurityAlgorithms.HmacSha256,
                        StringComparison.InvariantCultureIgnoreCase))
                {
                    throw new SecurityTokenException("Invalid token");
                }

                // Return the claims principal
                return principal;
            }
            catch (Exception ex)
            {
                // Any failure is written to the console and rethrown unchanged, so callers receive
                // the original exception.
                Console.WriteLine("Token validation failed: " + ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Builds the verify-account link. A fresh Identity confirmation token and the email are
        /// serialized as ForgotPasswordTokenVM, then encrypted and URL-escaped. The result is
        /// appended as ?token= to the verify-account page under AppBaseUrl, and EmailConfirmation
        /// reverses these steps.
        /// </summary>
        [NonAction]
        public async Task SendEmailConfirmation(User user)
        {
            var token = await userManager.GenerateEmailConfirmationTokenAsync(user);
            var encryptedToken = EncryptionHelper.Encrypt(JsonConvert.SerializeObject(new ForgotPasswordTokenVM { Email = user?.Email ?? string.Empty, Token = token }));
            var link = $"{configuration["AppBaseUrl"]}/auth/verify-account";
            var callbackUrl = link + "?token=" + Uri.EscapeDataString(encryptedToken);
            var templateModel = new Dictionary<string, string> {
                {
                    "apiUrl", configuration["ApiBaseUrl"] +"/EmailTemplates"
                },
                {
                    "userName" , (user?.FirstName ?? string.Empty) + " " + (user?.LastName ?? string.Empty)
                },
                {
                    "href" , callbackUrl
                }
            };

            // Templates are read from wwwroot/EmailTemplates under the content root; the file name
            // picks the template for this message.
            await emailServices.Send(new EmailTemplateData("Email Confirmation",
                user?.Email ?? string.Empty,
                Path.Combine(hostEnvironment.ContentRootPath, "wwwroot", "EmailTemplates"),
                "verifyaccount.html",
                templateModel),
                null);
        }

        /// <summary>
        /// Overload used by Hangfire jobs, which carry only the user id. It reloads the user and
        /// does nothing if the user no longer exists.
        /// </summary>
        [NonAction]
        public async Task SendEmailConfirmation(string userId)
        {
            var user = await userManager.FindByIdAsync(userId);
            if (user == null)
            {
                return;
            }
            await SendEmailConfirmation(user);
        }

        /// <summary>
        /// Uses the same encrypted-link scheme as the confirmation email, but with a password-reset
        /// token and the reset-password page. ResetPassword and InvitationAccept both accept this
        /// kind of token.
        /// </summary>
        private async Task SendForgotPasswordEmail(User user)
        {
            var token = await userManager.GeneratePasswordResetTokenAsync(user);
            var encryptedToken = EncryptionHelper.Encrypt(JsonConvert.SerializeObject(new ForgotPasswordTokenVM { Email = user.Email ?? string.Empty, Token = token }));
            var link = $"{configuration["AppBaseUrl"]}/auth/reset-password";
            // Escaping keeps characters such as "+" in the encrypted text intact inside the query
            // string; the receiving actions unescape before decrypting.
            var callbackUrl = link + "?token=" + (Uri.EscapeDataString(encryptedToken));
            var templateModel = new Dictionary<string, string> {
                {
                    "apiUrl", configuration["ApiBaseUrl"] +"/EmailTemplates"
                },
                {
                    "userName" , user.FirstName + " " + user.LastName
                },
                {
                    "href" , callbackUrl
                }
            };
            await emailServices.Send(new EmailTemplateData("Reset Password",
                user.Email ?? string.Empty,
                Path.Combine(hostEnvironment.ContentRootPath, "wwwroot", "EmailTemplates"),
                "reset-password.html",
                templateModel),
                null);
        }

        /// <summary>
        /// A notice after a successful reset. It carries no token, only a link to the app's login
        /// page.
        /// </summary>
        private async Task SendResetPasswordEmail(User user)
        {
            var link = $"{configuration["AppBaseUrl"]}/auth/login";
            var templateModel = new Dictionary<string, string> {
                {
                    "apiUrl", configuration["ApiBaseUrl"] +"/EmailTemplates"
                },
                {
                    "userName" , user.FirstName + " " + user.LastName
                },
                {
                    "href" , link
                }
            };
            await emailServices.Send(new EmailTemplateData("Password reset",
                user.Email ?? string.Empty,
                Path.Combine(hostEnvironment.ContentRootPath, "wwwroot", "EmailTemplates"),
                "password-reset.html",
                templateModel),
                null);
        }

        /// <summary>
        /// Sends nothing when there is no two-factor record or no email code.
        /// </summary>
        private async Task SendEmailTwoFactorAuthentication(User user)
        {
            var twoFactorAuth = user.UserTwoFactorAuth;
            if (twoFactorAuth == null || string.IsNullOrEmpty(twoFactorAuth.EmailOTP))
            {
                return;
            }
            var templateModel = new Dictionary<string, string> {
                {
                    "apiUrl", configuration["ApiBaseUrl"] +"/EmailTemplates"
                },
                {
                    "userName" , (user.FirstName + " " + user.LastName)
                },
                {
                   "otp",twoFactorAuth.EmailOTP
                }
            };
            await emailServices.Send(new EmailTemplateData("Email Two Factor Authentication OTP",
                user.Email ?? string.Empty,
                Path.Combine(hostEnvironment.ContentRootPath, "wwwroot", "EmailTemplates"),
                "twoFactor-auth.html",
                templateModel),
                null);
        }

        /// <summary>
        /// Hangfire job queued by Login and by the login two-factor check; it reloads the user by
        /// id and stops if none is found.
        /// </summary>
        [NonAction]
        public async Task SendLoginEmail(string userId, string userAgent)
        {
            var user = await userManager.FindByIdAsync(userId);
            if (user == null)
            {
                return;
            }

            // The parser supplies the browser and OS families, while the device label is decided
            // by the substring tests below.
            // A client that sends no User-Agent is described from an empty one.
            userAgent ??= string.Empty;
            // Parser.GetDefault uses UAParser's built-in pattern definitions.
            var uaParser = Parser.GetDefault();
            ClientInfo clientInfo = uaParser.Parse(userAgent);

            // Extract high-level data
            string os = clientInfo.OS.Family; // Linux, Windows, macOS
            string browser = clientInfo.UA.Family; // Chrome, Safari, Firefox
            string device = string.Empty;

            // The substring tests run in order and the first hit wins, so a string containing both
            // "iPad" and "Mobile" is labelled Mobile. Anything matching none of them is Desktop.
            if (userAgent.Contains("Mobile") || userAgent.Contains("Android") || userAgent.Contains("iPhone"))
            {
                device = "Mobile";
            }
            else if (userAgent.Contains("Tablet") || userAgent.Contains("iPad"))
            {
                device = "Tablet";
            }
            else if (userAgent.Contains("SmartTV") || userAgent.Contains("AppleTV") || userAgent.Contains("Nintendo"))
            {
                device = "TV/Gaming Console";
            }
            else
            {
                device = "Desktop";
            }

            // The login time is shown in the user's stored timezone, taken from their settings;
            // a user without a settings row gets UTC.
            var settings = await settingService.Get(user.Id);

            // loginTime is formatted as abbreviated month, two-digit day, year and 12-hour time
            // with AM/PM. The browser entry joins the browser family and OS family with a slash.
            var templateModel = new Dictionary<string, string> {
                {
                    "apiUrl", configuration["ApiBaseUrl"] +"/EmailTemplates"
                },
                {
                    "appUrl", configuration["AppBaseUrl"] ?? ""
                },
                {
                    "userName", user.FirstName + " " + user.LastName
                },
                {
                    "loginTime", TimeZoneConverter.ConvertToTimezone(DateTime.UtcNow, settings?.Timezone).ToString("MMM dd, yyyy hh:mm tt") ?? ""
                },
                {
                    "device", device ?? ""
                },
                {
                    "browser", browser + "/" + os
                },
                {
                    "ResetPasswordURL", $"{configuration["AppBaseUrl"]}/profile"
                }
            };

            // Sent to the user's own email address using the new-login.html template.
            await emailServices.Send(new EmailTemplateData("New Login Detected", user.Email ?? string.Empty, Path.Combine(hostEnvironment.ContentRootPath, "wwwroot", "EmailTemplates"), "new-login.html", templateModel), null);
        }

        #endregion
    }
}
