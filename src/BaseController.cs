/*
 * Base API controller that reads the caller's identity from the request's claims and builds new
 * access tokens from stored user data. Each claim property reads User again on every access. When
 * a claim is absent, it returns an empty string or Guid.Empty. GetJwt and UpdateClaim use the
 * injected user manager, configuration, token and setting services. Only the four-argument
 * constructor sets these services. UpdateClaim writes claims to the store, and a later GetJwt call
 * issues a token built from stored user data.
 */
using Data.Services.Contract;
using Data.Utility;
using Microsoft.AspNetCore.Cors;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using System.Security.Claims;
using RolesConstant = Data.Utility.Constants.RolesConstant;

namespace TallaNo.Controllers
{
    [EnableCors("AllowAllOrigin")]
    [ApiController]
    public class BaseController : ControllerBase
    {
        private readonly UserManager<Models.DB.Users.User> userManager;
        private readonly IConfiguration configuration;
        private readonly IJwtService jwtService;
        private readonly ISettingService settingService;
        /// <summary>
        /// This constructor leaves all four services null, so only the claim-reading properties can
        /// be used with it.
        /// </summary>
        public BaseController()
        {

        }
        public BaseController(UserManager<Models.DB.Users.User> userManager, IConfiguration configuration, IJwtService jwtService, ISettingService settingService)
        {
            this.userManager = userManager;
            this.configuration = configuration;
            this.jwtService = jwtService;
            this.settingService = settingService;
        }

        /// <summary>
        /// Entity and admin users resolve to their own id. Any other role, including a missing role
        /// claim, resolves to the urn:User-ParentId claim, or an empty string if that claim is
        /// absent.
        /// </summary>
        protected string UserIdOrParentId
        {
            get
            {
                if (User.FindFirst(ClaimTypes.Role)?.Value == RolesConstant.EntityRole || User.FindFirst(ClaimTypes.Role)?.Value == RolesConstant.AdminRole)
                {

                    return User.FindFirst(ClaimTypes.NameIdentifier)?.Value ?? "";
                }
                else
                {
                    return User.FindFirst("urn:User-ParentId")?.Value ?? "";
                }
            }
        }
        protected string RoleName => User.FindFirst(ClaimTypes.Role)?.Value ?? "";

        protected string ParentRoleName => User.FindFirst("urn:ParentRoleName")?.Value ?? "";
        /// <summary>
        /// Entity is chosen when either the user's own role or the parent's role is Entity.
        /// Everything else maps to Admin, so a user with an empty role and an empty parent role is
        /// reported as AdminRole.
        /// </summary>
        protected string CurrentRole
        {
            get
            {
                if (!RoleName.Equals(RolesConstant.EntityRole) && !ParentRoleName.Equals(RolesConstant.EntityRole))

                {
                    return RolesConstant.AdminRole;
                }
                else
                {
                    return RolesConstant.EntityRole;
                }
            }
        }
        /// <summary>
        /// Unlike CurrentRole, this needs a literal admin match on the user's own role or the
        /// parent role. A user with no role claims gets false here while CurrentRole reports Admin.
        /// </summary>
        protected bool IsAdmin
        {
            get
            {
                return RoleName.Equals(RolesConstant.AdminRole) || ParentRoleName.Equals(RolesConstant.AdminRole);

            }
        }


        protected string UserId => User.FindFirst(ClaimTypes.NameIdentifier)?.Value ?? "";
        protected string UserName => User.FindFirst(ClaimTypes.Name)?.Value ?? "";

        protected Guid TenantId
        {
            get
            {
                // Only a missing claim maps to Guid.Empty. A present value that is not a valid
                // Guid makes Guid.Parse throw FormatException.
                if (User.FindFirst("urn:TenantId")?.Value == null)
                {
                    return Guid.Empty;
                }

                return Guid.Parse(User.FindFirst("urn:TenantId").Value);
            }
        }


        protected string AdminId
        {
            get
            {

                // Admins resolve to their own id. Other users get the urn:OwnerId claim value, or
                // an empty string if that claim is absent.
                if (User.FindFirst(ClaimTypes.Role)?.Value == RolesConstant.AdminRole)
                {

                    return User.FindFirst(ClaimTypes.NameIdentifier)?.Value ?? "";
                }
                else
                {
                    return User.FindFirst("urn:OwnerId")?.Value ?? "";
                }
            }
        }

        protected string Timezone => User.FindFirst("urn:Timezone")?.Value ?? "";

        /// <summary>
        /// Builds a fresh access token from stored user, role and setting data, so claim changes
        /// take effect only after the caller re-issues it. A user that no longer exists gets null.
        /// </summary>
        protected async Task<string> GetJwt(string userId)
        {
            var user = await userManager.FindByIdAsync(userId);
            if (user == null)
                return null;

            var userSetting = await settingService.Get(userId);

            var jwtKey = configuration["Jwt:Key"] ?? string.Empty;
            // A missing setting converts to 0 days. Non-numeric text makes Convert.ToInt32 throw
            // FormatException.
            var expiryDays = Convert.ToInt32(configuration["Jwt:ExpireDays"]);
            var issuer = configuration["Jwt:Issuer"] ?? string.Empty;
            var audience = configuration["Jwt:Audience"] ?? string.Empty;

            var roles = await userManager.GetRolesAsync(user);
            // Only one role goes into the token, the first one GetRolesAsync returns. Any further
            // roles are dropped.
            var roleName = roles?.Any() == true ? roles.FirstOrDefault() : string.Empty;
            var parentRoleName = string.Empty;
            // Falls back to "UTC" when the user has no setting record or the stored timezone is
            // null.
            var timezone = userSetting?.Timezone ?? "UTC";

            var tenantId = user.TenantId ?? Guid.Empty;

            #region Get Parent Role

            // If ParentId names a user that can no longer be found, parentRoleName stays empty
            // instead of failing the call.
            if (user.ParentId != null && await userManager.FindByIdAsync(user.ParentId) is { } parent)
            {

                var parentRoles = await userManager.GetRolesAsync(parent);

                if (parentRoles.Any())
                {
                    var roleResult = parentRoles.FirstOrDefault();
                    if (roleResult != null)
                    {
                        parentRoleName = roleResult;
                    }
                }
            }
            #endregion

            // UserName joins the first and last names with a space. A null LastName with FirstName
            // "Ann" gives "Ann ".
            var jwtDetails = new Models.Dto.JwtToken
            {
                Audience = audience,
                ExpiryDays = expiryDays,
                Issuer = issuer,
                JwtKey = jwtKey,
                RoleName = roleName,
                ParentRoleName = parentRoleName,
                Timezone = timezone,
                OwnerId = user.AdminId ?? string.Empty,
                ParentId = user.ParentId ?? string.Empty,
                UserEmail = user.Email ?? string.Empty,
                UserId = user.Id ?? string.Empty,
                UserName = user.FirstName + " " + user.LastName,
                NotificationByEmail = user.NotificationByEmail,
                NotificationByPhone = user.NotificationByMobile,
                TenantId = tenantId
            };
            return jwtService.GenerateJwtToken(jwtDetails);
        }

        protected async Task<bool> UpdateClaim(string key, string value, string valueType = null)
        {
            var user = await userManager.FindByIdAsync(UserId);
            // The claim to remove is taken from the current request's principal, so removal
            // matches the type and value carried in the caller's token.
            var claim = User.Claims.FirstOrDefault(c => c.Type == key);
            if (claim != null)
            {
                await userManager.RemoveClaimAsync(user, claim);
            }
            var newClaim = new Claim(key, value);
            if (!string.IsNullOrEmpty(valueType))
            {
                newClaim = new Claim(key, value, valueType);
            }

            // The caller's current token keeps the old value until a new one is issued through
            // GetJwt.
            await userManager.AddClaimAsync(user, newClaim);

            return true;
        }
    }
}
