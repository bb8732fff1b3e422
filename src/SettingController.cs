/*
 * Reads and saves the caller's time zone setting under api/settings. Saving checks the value
 * against a fixed list, then adds or updates the stored setting depending on whether one exists.
 * On success it issues a fresh JWT and blocks the token used for the request, so the client has to
 * switch to the token returned in Data.
 */
using Data.Services.Contract;
using Data.Utility;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Models.DB.Users;
using Models.Dto;
using Models.VM;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace TallaNo.Controllers
{
    [Route("api/settings")]
    [Authorize]
    public class SettingController : BaseController
    {
        private readonly ISettingService settingService;

        private readonly UserManager<User> userManager;
        private readonly IJwtService jwtService;
        public SettingController(ISettingService settingService, UserManager<User> userManager, IJwtService jwtService, SignInManager<User> signInManager, Microsoft.Extensions.Configuration.IConfiguration configuration)
            : base(userManager, configuration, jwtService, settingService)
        {
            this.settingService = settingService;
            this.userManager = userManager;
            this.jwtService = jwtService;
        }


        [HttpGet]
        [Route("")]
        public async Task<IActionResult> Get()
        {
            var data = await settingService.Get(UserIdOrParentId);
            // Returns only the Timezone string, or null when no setting is stored.
            return Ok(new ResponseModel { StatusCode = StatusCodes.Status200OK, Data = data?.Timezone });
        }


        [HttpPost]
        [Route("")]
        public async Task<IActionResult> Add(SettingsDto settingsDto)
        {
            if (string.IsNullOrEmpty(settingsDto.Timezone))
            {
                return BadRequest(new ResponseModel { StatusCode = StatusCodes.Status400BadRequest, Errors = Constants.ExceptionErrors.InvalidInputData });
            }

            // The value must exactly match the Language field of a known entry, and Equals here is
            // case-sensitive.
            var timezone = Constants.TimezoneData.Timezones.FirstOrDefault(x => x.Language.Equals(settingsDto.Timezone));
            if(timezone == null) return BadRequest(new ResponseModel { StatusCode = StatusCodes.Status400BadRequest, Errors = "Timezone is invalid" });

            var updated = false;
            // Acts as an upsert: Add when nothing is stored for this owner, Update otherwise.
            var data = await settingService.Get(UserIdOrParentId);
            if (data == null)
            {
                updated = await settingService.Add(settingsDto.Timezone, UserIdOrParentId);
            }
            else
            {
                updated = await settingService.Update(settingsDto.Timezone, UserIdOrParentId);
            }

            if (updated)
            {
                // The new token is built from UserId, while the setting itself is stored under
                // UserIdOrParentId.
                string jwtToken = await GetJwt(UserId);
                if (jwtToken != null)
                {
                    // Strips the Bearer prefix and blocks the current token only once a
                    // replacement exists. A failed save or a null token falls through to the 400
                    // below.
                    await jwtService.AddBlockList(Request.Headers["Authorization"].ToString().Replace("Bearer ", ""));
                    return Ok(new ResponseModel { StatusCode = StatusCodes.Status200OK, Title = Constants.ResponseText.UpdatedSuccessfully, Data = jwtToken });
                }
            }

            return BadRequest(new ResponseModel { StatusCode = StatusCodes.Status400BadRequest, Errors = "Setting update failed" });
        }
    }
}
