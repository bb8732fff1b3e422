/*
 * Serves survey endpoints under api/survey. These cover tenant-scoped listing, detail and KPI
 * reads of customer surveys, plus listing, reading, adding, updating and deleting surveys. Most
 * actions pass TenantId and the caller's Timezone to the survey service and wrap its result in a
 * 200 ResponseModel. Two actions allow anonymous access: submitting a customer survey, and listing
 * surveys, where a query token is used in place of the tenant when no user is signed in. The add
 * and update actions turn any exception into a 400 that carries the exception message.
 */
using Data.Services.Contract;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Models;
using Models.Dto.Surveys;
using Models.VM;
using System;
using System.Threading.Tasks;

namespace TallaNo.Controllers
{
    [Route("api/survey")]
    [Authorize]
    public class SurveyController : BaseController
    {
        private readonly ISurveyService surveyService;
        public SurveyController(ISurveyService surveyService)
        {
            this.surveyService = surveyService;
        }


        [HttpGet("customer-surveys")]
        public async Task<ActionResult> GetCustomerSurveys(string searchTerm, int pageNo = 1, int pageSize = 10)
        {
            // pageNo maps to CurrentPage, and the defaults give page 1 with 10 rows; FilterBy is
            // left unset.
            var data = await surveyService.GetCustomerSurveys(TenantId, new Models.SearchPage
            {
                SearchTerm = searchTerm,
                CurrentPage = pageNo,
                PageSize = pageSize
            }, Timezone);
            
            return Ok(new ResponseModel
            {
                StatusCode = StatusCodes.Status200OK,
                Data = data
            });
        }

        /// <summary>
        /// Because of the long route constraint, a non-numeric id does not match this action.
        /// </summary>
        [HttpGet("customer-survey/{id:long}")]
        public async Task<ActionResult> GetCustomerSurvey(long Id)
        {
            var data = await surveyService.GetCustomerSurvey(Id, TenantId, Timezone);
            
            return Ok(new ResponseModel
            {
                StatusCode = StatusCodes.Status200OK,
                Data = data
            });
        }


        /// <summary>
        /// kpis cannot match customer-survey/{id:long} because of the long constraint, so the two
        /// routes do not clash.
        /// </summary>
        [HttpGet("customer-survey/kpis")]
        public async Task<ActionResult> GetCustomerSurveyKPIs()
        {
            var data = await surveyService.GetCustomerSurveyKPIs(TenantId);
            
            return Ok(new ResponseModel
            {
                StatusCode = StatusCodes.Status200OK,
                Data = data
            });
        }

        /// <summary>
        /// Open to callers who are not signed in. No tenant id is passed from here, so the service
        /// receives only the submitted model.
        /// </summary>
        [HttpPost("add/customer-survey")]
        [AllowAnonymous]
        public async Task<ActionResult> AddCustomerSurvey(CustomerSurveyVM vm)
        {
            try
            {
                await surveyService.AddCustomerSurvey(vm);
                return Ok(new ResponseModel { StatusCode = StatusCodes.Status200OK, Title = "Customer survey is successfully added", Data = true });
            }
            catch (Exception ex)
            {
                // Any exception from the service becomes a 400 whose Errors text is the exception
                // message.
                return BadRequest(new ResponseModel { StatusCode = StatusCodes.Status400BadRequest, Errors = ex.Message });
            }
        }


        [HttpGet("all")]
        [AllowAnonymous]
        public async Task<ActionResult> GetAll([FromQuery]int surveyType, [FromQuery] string token)
        {
            // Works out what identifies the tenant. A signed-in caller's TenantId comes first,
            // then a non-empty token query value, and otherwise an empty string; the variable is
            // typed object so it can hold either kind.
            object tenantIdOrToken = string.Empty;

            if (HttpContext?.User?.Identity?.IsAuthenticated ?? false)
            {
                tenantIdOrToken = TenantId;
            } else if(!string.IsNullOrEmpty(token))
            {
                tenantIdOrToken = token;
            }

            var data = await surveyService.GetAll(surveyType, tenantIdOrToken, Timezone);

            return Ok(new ResponseModel
            {
                StatusCode = StatusCodes.Status200OK,
                Data = data
            });
        }

        [HttpGet]
        [Route("{Id:long}")]
        public async Task<ActionResult> Get(long Id)
        {
            var data = await surveyService.Get(Id, TenantId, Timezone);

            return Ok(new ResponseModel
            {
                StatusCode = StatusCodes.Status200OK,
                Data = data
            });
        }

        [HttpDelete]
        [Route("{Id:long}")]
        public async Task<ActionResult> Delete(long Id)
        {
            // Returns 200 once Delete completes; unlike add and update, exceptions are not caught
            // here.
            await surveyService.Delete(Id, TenantId);

            return Ok(new ResponseModel
            {
                StatusCode = StatusCodes.Status200OK,
                Title = "Survey deleted successfully"
            });
        }

        [HttpPost]
        public async Task<ActionResult> Add(SurveyDto vm)
        {
            try
            {
                await surveyService.Add(vm, TenantId);
                return Ok(new ResponseModel { StatusCode = StatusCodes.Status200OK, Title = "Survey " + vm.Title + " is successfully added", Data = true });
            }
            catch (Exception ex)
            {
                return BadRequest(new ResponseModel { StatusCode = StatusCodes.Status400BadRequest, Errors = ex.Message });
            }
        }

        [HttpPut]
        [Route("{Id:long}")]
        public async Task<ActionResult> Update(long Id, SurveyDto vm)
        {
            try
            {
                // The Id comes from the route and the survey data from the request, and both go to
                // the service together with TenantId.
                await surveyService.Update(Id, vm, TenantId);
                return Ok(new ResponseModel { StatusCode = StatusCodes.Status200OK, Title = "Survey " + vm.Title + " is successfully updated", Data = true });
            }
            catch (Exception ex)
            {
                return BadRequest(new ResponseModel { StatusCode = StatusCodes.Status400BadRequest, Errors = ex.Message });
            }
        }
    }
}
