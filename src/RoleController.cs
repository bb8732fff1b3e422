/*
 * Exposes role management under api/roles for signed-in users: the access list, a dropdown list, a
 * paged search, and adding, updating and deleting roles. Every role lookup and change is passed
 * UserIdOrParentId, so results and edits are scoped to the caller or their parent account. Write
 * actions check the body first and then call the role service. A false result from the service
 * becomes a 400 response, and a success becomes a 200 with a message naming the role.
 */
using Autofac.Features.Metadata;
using Data.Services.Contract;
using Data.Utility;
using Hangfire;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Localization;
using Models;
using Models.DB;
using Models.DB.Roles;
using Models.DB.Users;
using Models.Dto;
using Models.Dto.Roles;
using Models.VM;
using RoleAccessesList = Models.Dto.RoleAccessesList;

namespace TallaNo.Controllers
{
    [Route("api/roles")]
    [Authorize]
    public class RoleController : BaseController
    {
        /// <summary>
        /// The role service does the data work; the Identity role manager is used only in
        /// DeleteRole, to load the role before it is removed.
        /// </summary>
        private readonly IRoleService roleService;
        private readonly RoleManager<Role> roleManager;

        public RoleController(IRoleService roleService, RoleManager<Role> roleManager)
        {
            this.roleService = roleService;
            this.roleManager = roleManager;
        }

        [HttpGet]
        [Route("access")]
        public IActionResult GetRoleAccesses()
        {
            // Works on the shared access list from Constants. For callers who are not admins, the
            // entries for sending requests and the directory are given the labels My Referrals and
            // Network Directory before the list is returned.
            var roleAccessList = Constants.RoleAccesses.RoleAccessList;

            if(!IsAdmin)
            {
                foreach (var item in roleAccessList)
                {
                    if (item.Id == (int)Constants.Accesses.SendRequests)
                        item.Name = "My Referrals";

                    if (item.Id == (int)Constants.Accesses.Directory)
                        item.Name = "Network Directory";
                }
            }

            return Ok(new ResponseModel { StatusCode = StatusCodes.Status200OK, Data = roleAccessList});
        }


        [HttpGet]
        [Route("ddl")]
        public async Task<IActionResult> GetAllRoleList()
        {
            // Unpaged list for dropdowns, scoped to the caller or parent account.
            var data = await roleService.GetAll(UserIdOrParentId);
            return Ok(new ResponseModel { StatusCode = StatusCodes.Status200OK, Data = data });
        }

        [HttpGet]
        [Route("")]
        public async Task<IActionResult> GetAll(string searchTerm, int filterBy = 1, int currentPage = 1, int pageSize = 10)
        {
            // The query values go into a SearchPage. The defaults give page 1 of 10 rows with
            // filter 1, and the caller's Timezone is also passed to the service.
            var data = await roleService.GetAll(UserIdOrParentId, new SearchPage() { FilterBy = filterBy, CurrentPage = currentPage, SearchTerm = searchTerm, PageSize = pageSize }, Timezone);
            return Ok(new ResponseModel { StatusCode = StatusCodes.Status200OK, Data = data });
        }

        [HttpPost]
        [Route("")]
        public async Task<IActionResult> AddRole([FromBody] RoleVM role)
        {
            // IsNullOrWhiteSpace already covers null and empty, so any blank or space-only name is
            // rejected here.
            if (string.IsNullOrEmpty(role.Name) || string.IsNullOrWhiteSpace(role.Name))
            {
                return BadRequest(new ResponseModel { StatusCode = StatusCodes.Status400BadRequest, Title = Constants.ExceptionErrors.InvalidInputData });
            }

            // A null RoleAccess is let through, and only a list that is present but empty is
            // rejected. For example, sending [] gives a 400, while leaving the field out does not.
            if(role.RoleAccess != null && !role.RoleAccess.Any())
            {
                return BadRequest(new ResponseModel { StatusCode = StatusCodes.Status400BadRequest, Title = "PLease select access for role"});
            }

            // The name must be unique within the owner's scope. The check runs before adding, so a
            // duplicate returns RoleAlreadyExist and never reaches AddRole.
            bool isExist = roleService.IsExist(role.Name, UserIdOrParentId);
            if (isExist)
            {
                return BadRequest(new ResponseModel { StatusCode = StatusCodes.Status400BadRequest, Title = Constants.ExceptionErrors.RoleAlreadyExist });
            }


            bool success = await roleService.AddRole(role, UserIdOrParentId);

            // The failure signal here is a false result from the service, not an exception.
            if (!success)
            {
                return BadRequest(new ResponseModel { StatusCode = StatusCodes.Status400BadRequest, Title = Constants.ExceptionErrors.AddingDataHasBeenFailed });
            }

            return Ok(new ResponseModel
            {
                StatusCode = StatusCodes.Status200OK,
                Title = "Role " + role.Name + " successfully added"
            });
        }


        [HttpPut]
        [Route("{id}")]
        public async Task<IActionResult> UpdateRole([FromBody] RoleVM role, [FromRoute] string id)
        {
            if (string.IsNullOrEmpty(role.Name) || string.IsNullOrWhiteSpace(role.Name))
            {
                return BadRequest(new ResponseModel { StatusCode = StatusCodes.Status400BadRequest, 
                    Title = Constants.ExceptionErrors.InvalidInputData, 
                    Errors =  Constants.ExceptionErrors.InvalidInputData });
            }

            // Same access rule as AddRole: null passes and an empty list is rejected.
            if (role.RoleAccess != null && !role.RoleAccess.Any())
            {
                return BadRequest(new ResponseModel { StatusCode = StatusCodes.Status400BadRequest, Title = "PLease select access for role" });
            }

            // The id from the route replaces any Id sent in the body, so the route decides which
            // role is updated.
            role.Id = id;
            bool success = await roleService.UpdateRole(role, UserIdOrParentId);

            if (!success)
            {
                return BadRequest(new ResponseModel
                {
                    StatusCode = StatusCodes.Status400BadRequest,
                    Title = Constants.ExceptionErrors.UpdatingDataHasBeenFailed,
                    Errors = Constants.ExceptionErrors.UpdatingDataHasBeenFailed
                });
            }

            return Ok(new ResponseModel
            {
                StatusCode = StatusCodes.Status200OK,
                Title = "Role " + role.Name + " successfully updated"
            });
        }


        [HttpDelete]
        [Route("{id}")]
        public async Task<IActionResult> DeleteRole(string id)
        {
            if (string.IsNullOrEmpty(id) || string.IsNullOrWhiteSpace(id))
            {
                return BadRequest(new ResponseModel { StatusCode = StatusCodes.Status400BadRequest, Title = Constants.ExceptionErrors.InvalidInputData });
            }

            // The role is looked up first, so an unknown id gets Role not found. This also keeps
            // its DisplayName available for the success message after deletion.
            var role = await roleManager.FindByIdAsync(id);
            if(role == null)
            {
                return BadRequest(new ResponseModel { StatusCode = StatusCodes.Status400BadRequest, Title = "Role not found" });
            }


            bool success = await roleService.DeleteRole(id, UserIdOrParentId);

            if (!success)
            {
                return BadRequest(new ResponseModel
                {
                    StatusCode = StatusCodes.Status400BadRequest,
                    Title = Constants.ExceptionErrors.DeletingDataHasBeenFailed,
                    Errors = Constants.ExceptionErrors.DeletingDataHasBeenFailed
                });
            }

            return Ok(new ResponseModel
            {
                StatusCode = StatusCodes.Status200OK,
                Title = "Role " + role.DisplayName + " successfully deleted"
            });
        }

    }
}
