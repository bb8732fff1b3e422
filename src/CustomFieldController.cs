/*
 * Exposes HTTP endpoints under api/customField that define custom fields, choose which of them
 * show as table columns, and read or write their values for customers (Guid ids) and other
 * entities (string ids). Each action passes its route, query and body data to the injected
 * ICustomFieldService and wraps the result in a ResponseModel whose StatusCode matches the HTTP
 * status, except for Delete's conflict reply. Field-definition and display-field calls pass
 * UserIdOrParentId from BaseController, while value calls pass only the record id. Every write
 * action turns a false service result into 400, and Add, Update and Delete also catch exceptions.
 */
using Data.Services.Contract;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Models;
using Models.Dto.CustomFields;
using Models.VM;

namespace TallaNo.Controllers
{
    /// <summary>
    /// [Authorize] covers every action below. The route constraints (:int, :guid, :long) mean a
    /// segment that does not parse as that type does not select the action at all.
    /// </summary>
    [Route("api/customField")]
    [Authorize]
    public class CustomFieldController : BaseController
    {
        /// <summary>
        /// The only dependency, supplied through the constructor; every action delegates its work
        /// to it.
        /// </summary>
        private readonly ICustomFieldService customFieldService;

        public CustomFieldController(ICustomFieldService customFieldService)
        {
            this.customFieldService = customFieldService;
        }

        /// <summary>
        /// Returns the display-field setup for one targetType and puts the service result in Data
        /// unchanged, with no null or empty check.
        /// </summary>
        [HttpGet]
        [Route("display-fields/{targetType:int}")]
        public async Task<IActionResult> GetCustomerActiveFieldsForTable([FromRoute] int targetType)
        {
            var fields = await customFieldService.GetCustomFieldForTableDisplayField(UserIdOrParentId, targetType);
            return Ok(new ResponseModel()
            {
                StatusCode = 200,
                Data = fields
            });
        }

        /// <summary>
        /// Shares its route with the GET above and differs only by verb; the body is an array of
        /// display-field dtos that is handed to the service as is.
        /// </summary>
        [HttpPost]
        [Route("display-fields/{targetType:int}")]
        public async Task<IActionResult> AddCustomerActiveFieldsForTable([FromRoute] int targetType, [FromBody] CustomFieldTableDisplayFieldsDto[] dto)
        {
            // The service reports only a bool, so the reason for a failure never reaches the
            // client; the 400 message goes in Title rather than Errors.
            bool isAdded = await customFieldService.AddDisplayFieldsCustomFields(UserIdOrParentId, targetType, dto);
            return !isAdded
                ? BadRequest(new ResponseModel()
                {
                    StatusCode = 400,
                    Title = "Sorry,error occur during updating display fields, Please try again later"
                })
                : Ok(new ResponseModel()
                {
                    StatusCode = 200,
                    Title = "Update display fields successfully"
                });
        }

        [HttpGet]
        [Route("customer/{id:guid}")]
        public async Task<IActionResult> GetCustomerCustomFields([FromRoute] Guid id)
        {
            // Reads values by customer id alone; no owner id is passed.
            var fields = await customFieldService.GetAllCustomerFieldWithValues(id);
            return Ok(new ResponseModel()
            {
                StatusCode = 200,
                Data = fields
            });
        }

        [HttpPost]
        [Route("customer/{id:guid}")]
        public async Task<IActionResult> AddCustomerCustomFields(CustomerCustomFieldVM vm, [FromRoute] Guid id)
        {
            var isSuccess = false;
            // The service is called only when the list has at least one input; for a null or empty
            // list isSuccess stays false.
            if (vm.CustomFieldsInputs?.Any() == true)
            {
                isSuccess = await customFieldService.AddCustomFieldInputsForCustomer(vm.CustomFieldsInputs, id);
            }

            // For a null list, ?.Any() yields null and null != false is true, so the reply is 400.
            // For an empty list, Any() is false, the condition is false, and the reply is 200
            // although nothing was saved. A non-empty list gets 400 or 200 depending on the
            // service result.
            return !isSuccess && vm.CustomFieldsInputs?.Any() != false
                ? BadRequest(new ResponseModel()
                    { StatusCode = 400, Errors = "Sorry, the adding of the custom field values failed. Please try again." })
                : Ok(new ResponseModel()
                {
                    StatusCode = 200,
                    Title = "Custom field Values has been successfully added."
                });
        }

        [HttpPut]
        [Route("customer/{id:guid}")]
        public async Task<IActionResult> UpdateCustomerCustomFields(CustomerCustomFieldVM vm, [FromRoute] Guid id)
        {
            var isSuccess = false;
            if (vm.CustomFieldsInputs?.Any() == true)
            {
                // Same null, empty and non-empty outcomes as the add action above, using the
                // update method of the service.
                isSuccess = await customFieldService.UpdateCustomFieldInputsForCustomer(vm.CustomFieldsInputs, id);
            }

            return !isSuccess && vm.CustomFieldsInputs?.Any() != false
                ? BadRequest(new ResponseModel()
                    { StatusCode = 400, Errors = "Sorry, the updating of the custom field values failed. Please try again." })
                : Ok(new ResponseModel()
                {
                    StatusCode = 200,
                    Title = "Custom field Values has been successfully updated."
                });
        }

        /// <summary>
        /// The id is a plain string with no route constraint, so any single segment matches.
        /// </summary>
        [HttpGet]
        [Route("entity/{id}")]
        public async Task<IActionResult> GetEntityCustomFields([FromRoute] string id)
        {
            var fields = await customFieldService.GetAllEntityFieldWithValues(id);
            return Ok(new ResponseModel()
            {
                StatusCode = 200,
                Data = fields
            });
        }


        [HttpPost]
        [Route("entity/{id}")]
        public async Task<IActionResult> AddEntityCustomFields(CustomerCustomFieldVM vm, [FromRoute] string id)
        {
            var isSuccess = false;
            if (vm.CustomFieldsInputs?.Any() == true)
            {
                // Same input rule as the customer version, but the id is passed on as a string.
                isSuccess = await customFieldService.AddCustomFieldInputsForEntity(vm.CustomFieldsInputs, id);
            }

            return !isSuccess && vm.CustomFieldsInputs?.Any() != false
                ? BadRequest(new ResponseModel()
                    { StatusCode = 400, Errors = "Sorry, the adding of the custom field values failed. Please try again." })
                : Ok(new ResponseModel()
                {
                    StatusCode = 200,
                    Title = "Custom field Values has been successfully added."
                });
        }

        [HttpPut]
        [Route("entity/{id}")]
        public async Task<IActionResult> UpdateEntityCustomFields(CustomerCustomFieldVM vm, [FromRoute] string id)
        {
            var isSuccess = false;
            if (vm.CustomFieldsInputs?.Any() == true)
            {
                // Same outcomes as UpdateCustomerCustomFields, with the string entity id.
                isSuccess = await customFieldService.UpdateCustomFieldInputsForEntity(vm.CustomFieldsInputs, id);
            }

            return !isSuccess && vm.CustomFieldsInputs?.Any() != false
                ? BadRequest(new ResponseModel()
                    { StatusCode = 400, Errors = "Sorry, the updating of the custom field values failed. Please try again." })
                : Ok(new ResponseModel()
                {
                    StatusCode = 200,
                    Title = "Custom field Values has been successfully updated."
                });
        }

        [HttpGet]
        [Route("active/list/{targetType:int}")]
        public async Task<IActionResult> GetAllActiveForAdding([FromRoute] int targetType)
        {
            // Feeds the list of fields offered when adding values; the service's GetAll takes
            // UserIdOrParentId and targetType.
            var data = await customFieldService.GetAll(UserIdOrParentId, targetType);
            return Ok(new ResponseModel()
            {
                StatusCode = 200,
                Data = data
            });
        }

        [HttpPost]
        [Route("new")]
        public async Task<IActionResult> Add(CustomFieldVM vm)
        {
            try
            {
                // CheckDuplicate is called synchronously and its return value is discarded; only
                // an exception from it stops the add, and the catch below returns that exception's
                // message.
                customFieldService.CheckDuplicate(vm.Name, vm.TargetType, UserIdOrParentId);
                // Runs only when the duplicate check completed without throwing.
                var isSuccess = await customFieldService.Add(vm, UserIdOrParentId);
                return !isSuccess
                    ? BadRequest(new ResponseModel()
                        { StatusCode = 400, Errors = "Sorry, the addition of the custom field failed. Please try again." })
                    : Ok(new ResponseModel()
                    {
                        StatusCode = 200,
                        Title = "Custom field has been successfully added."
                    });
            }
            catch (Exception ex)
            {
                // An exception from either the check or Add becomes a 400 with ex.Message in
                // Errors.
                return BadRequest(new ResponseModel()
                    { StatusCode = 400, Errors = ex.Message });
            }
        }

        [HttpPut]
        [Route("update/{id:long}")]
        public async Task<IActionResult> Update([FromRoute] long id, CustomFieldUpdateVM vm)
        {
            try
            {
                // The route id is also passed to the check. vm.TargetType is used only here,
                // because Update below receives just Name, IsRequired, the id and
                // UserIdOrParentId.
                customFieldService.CheckDuplicate(vm.Name, vm.TargetType, UserIdOrParentId, id);
                var isSuccess = await customFieldService.Update(vm.Name, vm.IsRequired, id, UserIdOrParentId);
                return !isSuccess
                    ? BadRequest(new ResponseModel()
                        { StatusCode = 400, Errors = "Sorry, the updating of the custom field failed. Please try again." })
                    : Ok(new ResponseModel()
                    {
                        StatusCode = 200,
                        Title = "Custom field has been successfully updated."
                    });
            }
            catch (Exception ex)
            {
                return BadRequest(new ResponseModel()
                    { StatusCode = 400, Errors = ex.Message });
            }
        }

        /// <summary>
        /// forcefully is read from the query string and is false when omitted.
        /// </summary>
        [HttpDelete]
        [Route("{id:long}")]
        public async Task<IActionResult> Delete([FromRoute] long id, [FromQuery] bool forcefully = false)
        {
            var isSuccess = false;
            try
            {
                isSuccess = await customFieldService.Delete(id, UserIdOrParentId, forcefully);
            }
            catch (Exception ex)
            {
                // An exception returns HTTP 200 with StatusCode 409 and the message in the body,
                // so a client must read the body's StatusCode. A plain false result instead gives
                // a real 400 below.
                return Ok(new ResponseModel
                {
                    StatusCode = 409,
                    Errors = ex.Message
                });
            }

            return !isSuccess
                ? BadRequest(new ResponseModel()
                    { StatusCode = 400, Errors = "Sorry, the delete of the custom field failed. Please try again." })
                : Ok(new ResponseModel()
                {
                    StatusCode = 200,
                    Title = "Custom field has been successfully deleted."
                });
        }

        [HttpGet]
        [Route("all/{targetType:int}")]
        public async Task<IActionResult> GetAll([FromRoute] int targetType)
        {
            // Listing variant, served by GetAllForListing rather than GetAll.
            var data = await customFieldService.GetAllForListing(UserIdOrParentId, targetType);
            return Ok(new ResponseModel()
            {
                StatusCode = 200,
                Data = data
            });
        }

        [HttpPatch]
        [Route("make_active")]
        public async Task<IActionResult> MakeActive(CustomFieldActiveVM vm)
        {
            // The whole view model is passed to the service, together with UserIdOrParentId.
            var isSuccess = await customFieldService.MakeActive(vm, UserIdOrParentId);
            return !isSuccess
                ? BadRequest(new ResponseModel()
                    { StatusCode = 400, Errors = "Sorry, the updating of the custom field failed. Please try again." })
                : Ok(new ResponseModel()
                {
                    StatusCode = 200,
                    Title = "Custom field has been successfully updated."
                });
        }
    }
}
