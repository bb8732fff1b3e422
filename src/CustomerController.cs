/*
 * Exposes authorized endpoints under api/customers to list, inspect, create, update and delete
 * customers, and to page through one customer's surveys. Each action delegates to injected
 * services, passing UserIdOrParentId and, for listings, a SearchPage plus the Timezone from
 * BaseController. Detail, GetSurveys and Update first call customerService.Get with
 * UserIdOrParentId and reply 400 when it returns null, before calling any other service. A
 * successful create, update or delete then adds a Notification, and update also adds a Trail
 * entry, only after the customer change has returned.
 */
using AutoMapper;
using Data.Services.Contract;
using Data.Utility;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore.Query.Internal;
using Models;
using Models.DB;
using Models.DB.Customers;
using Models.Dto.Clients;
using Models.VM;

namespace TallaNo.Controllers
{
    [Route("api/customers")]
    [Authorize]
    public class CustomerController : BaseController
    {
        private readonly ICustomerService customerService;
        private readonly ICustomFieldService customFieldService;
        private readonly IGoogleCloudStorageService googleCloudStorageService;
        private readonly INotificationService notificationService;
        private readonly IAttachmentService attachmentService;
        private readonly IConfiguration configuration;
        private readonly IHostEnvironment hostEnvironment;
        private readonly ISurveyService surveyService;
        private readonly ITrailService trailService;

        public CustomerController(ICustomerService customerService,
            ICustomFieldService customFieldService,
            IGoogleCloudStorageService googleCloudStorageService,
            INotificationService notificationService,
            IAttachmentService attachmentService,
            IConfiguration configuration,
            IHostEnvironment hostEnvironment,
            ISurveyService surveyService,
            ITrailService trailService)
        {
            this.customerService = customerService;
            this.customFieldService = customFieldService;
            this.googleCloudStorageService = googleCloudStorageService;
            this.notificationService = notificationService;
            this.attachmentService = attachmentService;
            this.configuration = configuration;
            this.hostEnvironment = hostEnvironment;
            this.surveyService = surveyService;
            this.trailService = trailService;
        }

        /// <summary>
        /// The parameters have no binding attributes and the route template has no placeholders for
        /// them, so customerId, surveyType and the paging values come from the query string.
        /// </summary>
        [HttpGet]
        [Route("surveys")]
        public async Task<object> GetSurveys(Guid customerId,int surveyType, int pageNo = 1, int pageSize = 10)
        {
            // The existence check uses UserIdOrParentId, while the survey query below uses only
            // customerId.
            var customer = await customerService.Get(customerId, UserIdOrParentId);
            if (customer == null)
            {
                return BadRequest(new ResponseModel()
                {
                    StatusCode = 400,
                    Title = Constants.ExceptionErrors.UserNotFound
                });
            }

            // pageNo and pageSize default to 1 and 10 when absent.
            var customerSurveys = await surveyService.GetSurveysByCustomer(customerId,surveyType, new SearchPage()
            {
                CurrentPage = pageNo,
                PageSize = pageSize
            }, Timezone);
            return Ok(new ResponseModel()
            {
                StatusCode = 200,
                Data = customerSurveys
            });
        }

        [HttpGet("kpis")]
        public async Task<ActionResult> GetCustomerKPIs()
        {
            // Takes no input other than UserIdOrParentId.
            var customerUserStats = await customerService.GetCustomerKPIs(UserIdOrParentId);
            return Ok(new ResponseModel()
            {
                StatusCode = 200,
                Data = customerUserStats
            });

        }

        [HttpGet]
        [Route("{id}")]
        public async Task<IActionResult> Detail(Guid id)
        {
            // Details below receives only the id, so this Get call is the only step that involves
            // UserIdOrParentId in the read.
            var existingObject = await customerService.Get(id, UserIdOrParentId);
            if (existingObject == null)
            {
                return BadRequest(new ResponseModel()
                {
                    StatusCode = 400,
                    Title = Constants.ExceptionErrors.UserNotFound
                });
            }

            var data = await customerService.Details(id);
            return Ok(new ResponseModel()
            {
                StatusCode = 200,
                Data = data
            });

        }

        [HttpGet]
        [Route("all")]
        public async Task<object> GetAll(string searchTerm, int filterBy = 1, int pageNo = 1, int pageSize = 10)
        {
            // filterBy defaults to 1, and searchTerm is null when the query omits it. Both go into
            // the SearchPage as they are.
            var data = await customerService.GetAll(UserIdOrParentId, new SearchPage()
            {
                FilterBy = filterBy,
                CurrentPage = pageNo,
                SearchTerm = searchTerm,
                PageSize = pageSize
            }, Timezone);
            return Ok(new ResponseModel()
            {
                StatusCode = 200,
                Data = data
            });

        }

        [HttpGet]
        [Route("table/all")]
        public async Task<object> GetAllWithCustomField(string searchTerm, int filterBy = 1, int pageNo = 1, int pageSize = 10)
        {
            // Same paging inputs as GetAll, but served by GetAllWithCustomField.
            var data = await customerService.GetAllWithCustomField(UserIdOrParentId, new SearchPage()
            {
                FilterBy = filterBy,
                CurrentPage = pageNo,
                SearchTerm = searchTerm,
                PageSize = pageSize
            }, Timezone);
            return Ok(new ResponseModel()
            {
                StatusCode = 200,
                Data = data
            });

        }

        /// <summary>
        /// [FromForm] binds the customer from form fields rather than a JSON body.
        /// </summary>
        [HttpPost]
        [Route("")]
        public async Task<IActionResult> Add([FromForm] CustomerVM vm)
        {
            if (ModelState.IsValid)
            {
                // A missing or zero gender becomes Constants.Gender.Other before validation.
                if (vm.Gender == null || vm.Gender == 0)
                {
                    vm.Gender = (int)Constants.Gender.Other;
                }

                // After the defaulting above, Gender is non-null here. Any remaining value that
                // Constants.Gender does not define returns 400 before anything is saved.
                if (vm.Gender != null && Enum.IsDefined(typeof(Constants.Gender), vm.Gender) == false)
                    return BadRequest(new ResponseModel()
                    {
                        StatusCode = 400,
                        Title = Constants.ExceptionErrors.GenderInvalid
                    });
                // The service receives both UserIdOrParentId and UserId, and its return value is
                // sent back as Data.id.
                var data = await customerService.Add(vm, UserIdOrParentId, UserId);
                // Runs only after Add has returned, so an exception from Add leaves no
                // notification.
                await notificationService.Add(new Notification
                {
                    Message = $"New customer {vm.FirstName} {vm.LastName} is successfully added",
                    NotifyById = UserId
                });
                return Ok(new ResponseModel()
                {
                    StatusCode = 200,
                    Data = new { id = data },
                    Title = $"New customer {vm.FirstName} {vm.LastName} is successfully added"
                });

            }
            return BadRequest(new ResponseModel()
            {
                StatusCode = 400,
                Data = ModelState
            });
        }

        [HttpPut]
        [Route("{id:guid}")]
        public async Task<IActionResult> Update([FromRoute] Guid id, [FromForm] CustomerVM vm)
        {
            // Order matters: model validation, then the empty-id check, then the lookup, then the
            // gender check. Each step returns 400 before any write happens.
            if (!ModelState.IsValid)
            {
                return BadRequest(new ResponseModel()
                {
                    StatusCode = 400,
                    Data = ModelState
                });
            }

            if (id == Guid.Empty)
            {
                return BadRequest(new ResponseModel()
                {
                    StatusCode = 400,
                    Title = Constants.ExceptionErrors.InvalidInputData
                });
            }


            var existingObject = await customerService.Get(id, UserIdOrParentId);
            if (existingObject == null)
            {
                return BadRequest(new ResponseModel()
                {
                    StatusCode = 400,
                    Title = Constants.ExceptionErrors.UserNotFound
                });
            }

            // Unlike Add, nothing is defaulted here. A null Gender skips the check, and 0 passes
            // only if Constants.Gender defines it.
            if (vm.Gender != null && Enum.IsDefined(typeof(Constants.Gender), vm.Gender) == false)
                return BadRequest(new ResponseModel()
                {
                    StatusCode = 400,
                    Title = Constants.ExceptionErrors.GenderInvalid
                });

            // The result is not inspected; the reply carries the literal true, so a failure shows
            // only as an exception.
            var data = await customerService.Update(id, vm, UserIdOrParentId);

            await notificationService.Add(new Notification
            {
                Message = $"Customer {vm.FirstName} {vm.LastName} is successfully updated",
                NotifyById = UserId
            });
            // The Trail entry is tied to this customer id and to UserId. It uses Note as its type
            // and UpdateReferral as its status.
            await trailService.Add(new Trail
            {
                Title = "Customer profile has updated",
                CustomerId = id,
                Notes = "",
                Comments = UserName + " has update profile",
                ChangedById = UserId,
                Type = (int)Constants.TrailTypeEnum.Note,
                Status = (int)Constants.TrailStatus.UpdateReferral
            });
            return Ok(new ResponseModel()
            {
                StatusCode = 200,
                Data = true,
                Title = $"Customer {vm.FirstName} {vm.LastName} is successfully updated"
            });
        }

        [HttpDelete]
        [Route("{id}")]
        public async Task<IActionResult> Delete([FromRoute] Guid id)
        {

            // Unlike Update, there is no Get lookup first; only Guid.Empty is rejected up front.
            if (Guid.Empty.Equals(id))
            {
                return BadRequest(new ResponseModel()
                {
                    StatusCode = 400,
                    Title = Constants.ExceptionErrors.InvalidInputData
                });
            }
            // A non-empty string means success and is used as the customer's name in both
            // messages; null or empty means failure.
            string data = await customerService.Delete(id, UserIdOrParentId);
            if (!string.IsNullOrEmpty(data))
            {
                await notificationService.Add(new Notification
                {
                    Message = $"Customer " + data + " is successfully deleted",
                    NotifyById = UserId
                });
                return Ok(new ResponseModel()
                {
                    StatusCode = 200,
                    Title = "Customer " + data + " is successfully deleted"
                });
            }

            // The same failure constant is placed in both Title and Errors.
            return BadRequest(new ResponseModel()
            {
                StatusCode = 400,
                Title = Constants.ExceptionErrors.DeletingDataHasBeenFailed,
                Errors = Constants.ExceptionErrors.DeletingDataHasBeenFailed
            });
        }
    }
}
