/*
 * Exposes authorized note endpoints under api/notes for two kinds of target, entities and
 * customers, each with an add action and a paged read action. Every action first checks its input
 * and that the target exists for the caller, then hands storage or the query to the notes service.
 * Each reply is wrapped in a ResponseModel: a 400 with an ExceptionErrors text when a check fails,
 * and a 200 otherwise. Entity notes resolve a numeric entity id through the entity service before
 * anything is written, while customer notes are checked through the trail service. Reading private
 * entity notes also requires a role check.
 */
using Data.Services;
using Data.Services.Contract;
using Data.Utility.Constants;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Hosting;
using Models;
using Models.VM;

namespace TallaNo.Controllers
{
    [Route("api/notes")]
    [Authorize]
    public class NotesController : BaseController
    {
        private readonly INotesService notesService;
        private readonly ICustomerService customerService;
        private readonly IEntityService entityService;
        private readonly ITrailService trailService;

        /// <summary>
        /// Used only by the entity read action, to load the caller and their roles for the
        /// private-note check.
        /// </summary>
        private readonly Microsoft.AspNetCore.Identity.UserManager<Models.DB.Users.User> userManager;

        public NotesController(INotesService notesService, ICustomerService customerService, IEntityService entityService, ITrailService trailService, Microsoft.AspNetCore.Identity.UserManager<Models.DB.Users.User> userManager)
        {
            this.notesService = notesService;
            this.customerService = customerService;
            this.entityService = entityService;
            this.trailService = trailService;
            this.userManager = userManager;
        }

        [HttpPost]
        [Route("entity")]
        public async Task<IActionResult> Add(NotesEntityVM vm)
        {
            if (!ModelState.IsValid)
                return BadRequest(new ResponseModel { StatusCode = 400, Title = ExceptionErrors.InvalidInputData, Data = ModelState });

            // Maps the requested entity id to its stored numeric id, looked up together with
            // AdminId. A null result means no match, so the request ends with UserNotFound before
            // anything is written.
            long? entityId = entityService.GetUserEntityId(vm.EntityId, AdminId);

            if (entityId == null)
                return BadRequest(new ResponseModel { StatusCode = 400, Title = ExceptionErrors.UserNotFound, Errors = ExceptionErrors.UserNotFound });

            // The entity overload of AddNotes takes the resolved id along with both
            // UserIdOrParentId and UserId. A false return becomes the generic SomethingGoesWrong
            // 400.
            bool result = await notesService.AddNotes(vm, UserIdOrParentId, entityId.Value, UserId);

            if (!result)
                return BadRequest(new ResponseModel { StatusCode = 400, Title = ExceptionErrors.SomethingGoesWrong });

            // The raw NoteType integer is cast to the enum for the title. A value with no matching
            // member prints as the bare number instead of a name.
            return Ok(new ResponseModel { StatusCode = 200, Title = $"{(NoteType)vm.NoteType} notes successfully added" });
        }

        [HttpGet]
        [Route("entity/{entityId}/{noteType}")]
        public async Task<IActionResult> Get([FromRoute] string entityId, [FromRoute] int noteType, int pageNo = 1, int pageSize = 5)
        {
            // entityId is bound as text here, so it is compared with the string form of the empty
            // GUID. Any other text goes on to the existence check.
            if (Guid.Empty.ToString().Equals(entityId))
                return BadRequest(new ResponseModel { StatusCode = 400, Errors = ExceptionErrors.CustomerIsRequired, Title = ExceptionErrors.CustomerIsRequired });

            if (!entityService.IsExistEntity(entityId, AdminId))
                return BadRequest(new ResponseModel { StatusCode = 400, Errors = ExceptionErrors.UserNotFound, Title = ExceptionErrors.UserNotFound });

            // Only private notes need the role check; every other note type goes straight to the
            // query.
            if (noteType == (int)NoteType.Private)
            {
                var user = await userManager.FindByIdAsync(UserId);

                if (user == null)
                    return Unauthorized(new ResponseModel { StatusCode = 401, Errors = ExceptionErrors.Unauthorized });

                var role = await userManager.GetRolesAsync(user);

                // A caller who holds the entity role is refused private notes with a 400. A user
                // with no roles at all passes this check.
                if (role.Any(x => x.Equals(RolesConstant.EntityRole)))
                    return BadRequest(new ResponseModel { StatusCode = 400, Errors = "You have no rights to access private notes" });
            }

            // Paging defaults to page 1 with 5 notes per page on this route. The caller's Timezone
            // is passed to the service along with the paging values.
            var result = await notesService.GetAllNotesByEntityId(entityId, UserIdOrParentId, noteType, new SearchPage { CurrentPage = pageNo, PageSize = pageSize }, Timezone);
            return Ok(new ResponseModel { StatusCode = 200, Data = result });
        }

        [HttpPost]
        [Route("customer")]
        public async Task<IActionResult> Add(NotesCustomerVM vm)
        {
            if (!ModelState.IsValid)
                return BadRequest(new ResponseModel { StatusCode = 400, Title = ExceptionErrors.InvalidInputData, Data = ModelState });

            // Customer notes need no entity lookup; CheckCustomer must return true for this
            // customer and UserIdOrParentId before the note is added.
            var customerExists = trailService.CheckCustomer(vm.CustomerId, UserIdOrParentId);
            if (!customerExists)
                return BadRequest(new ResponseModel { StatusCode = 400, Title = ExceptionErrors.UserNotFound, Errors = ExceptionErrors.UserNotFound });

            // This overload of AddNotes takes no entity id, only the view model and the two user
            // ids.
            bool result = await notesService.AddNotes(vm, UserIdOrParentId, UserId);

            if (!result)
                return BadRequest(new ResponseModel { StatusCode = 400, Title = ExceptionErrors.SomethingGoesWrong });

            return Ok(new ResponseModel { StatusCode = 200, Title = $"{(NoteType)vm.NoteType} notes successfully added" });
        }

        [HttpGet]
        [Route("customer/{customerId}/{noteType}")]
        public async Task<IActionResult> Get([FromRoute] Guid customerId, [FromRoute] int noteType, int pageNo = 1, int pageSize = 10)
        {
            // customerId is bound as a Guid on this route, so the empty GUID stands for a missing
            // customer.
            if (Guid.Empty.Equals(customerId))
                return BadRequest(new ResponseModel { StatusCode = 400, Errors = ExceptionErrors.CustomerIsRequired, Title = ExceptionErrors.CustomerIsRequired });

            // Admins skip the customer check entirely. IsAdmin is also passed on to the query, and
            // the default page size here is 10 rather than 5.
            if (!IsAdmin && !trailService.CheckCustomer(customerId, UserIdOrParentId))
                return BadRequest(new ResponseModel { StatusCode = 400, Errors = ExceptionErrors.UserNotFound, Title = ExceptionErrors.UserNotFound });

            var result = await notesService.GetAllNotesByCustomerId(customerId, UserIdOrParentId, noteType, IsAdmin, new SearchPage { CurrentPage = pageNo, PageSize = pageSize }, Timezone);
            return Ok(new ResponseModel { StatusCode = 200, Data = result });
        }

    }
}
