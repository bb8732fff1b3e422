/*
 * Serves HTTP endpoints under api/categories that let authenticated users list, read, create,
 * update and delete categories and the specialties attached to them. Each action passes the
 * caller's tenant, admin or user identity, inherited from the base controller, to the category and
 * specialty services and wraps the result in a ResponseModel with a status code. Writes run in a
 * fixed order: validate the input, check the name for duplicates, save the category, adjust its
 * specialties, and then record a notification crediting the current user. Deletes first ask the
 * category service about associated entities, and an exception from that call stops the deletion
 * with a 400 response.
 */
using System;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Data.Services.Contract;
using Data.Utility.Constants;
using Microsoft.AspNetCore.Mvc;
using Models;
using Models.DB;
using Models.Dto.CategoriesSpecialty;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Models.VM;

namespace TallaNo.Controllers
{
    /// <summary>
    /// This controller provides endpoints for managing categories and their specialties.
    /// </summary>
    /// <remarks>
    /// To use this controller, you need
    ///*   **ASP.NET Controller** with route `api/categories`.
    ///*   An authenticated user.
    /// </remarks>
    [Route("api/categories")]
    [Authorize]
    public class CategoryController : BaseController
    {
        /// <summary>
        /// Injected services: category rows go through categoryService and specialty rows through
        /// specialtyService, while notificationService records a message after each successful
        /// category add, update or delete.
        /// </summary>
        private readonly ICategoryService categoryService;
        private readonly ISpecialtyService specialtyService;
        private readonly INotificationService notificationService;
        public CategoryController(ICategoryService categoryService, ISpecialtyService specialtyService, INotificationService notificationService)
        {
            this.categoryService = categoryService;
            this.specialtyService = specialtyService;
            this.notificationService = notificationService;
        }

        /// <summary>
        /// Get KPIs
        /// </summary>
        /// <returns>List of KPIs</returns>
        [HttpGet("kpis")]
        public async Task<IActionResult> GetKPIs()
        {
            // KPIs are scoped by AdminId and UserIdOrParentId, not by TenantId as the other
            // category reads are.
            var resp = await this.categoryService.GetKPIs(AdminId, UserIdOrParentId);
            return Ok(new ResponseModel(200, resp));
        }

        /// <summary>
        /// Get all categories in dropdown
        /// </summary>
        /// <returns>List of categories with basic selective values</returns>
        [HttpGet("ddl")]
        public async Task<ActionResult> GetAllCategories()
        {
            // The dropdown list returns every category of the tenant with no search, filter or
            // paging.
            var response = await categoryService.GetAllVM(this.TenantId);
            return Ok(new ResponseModel()
            {
                StatusCode = StatusCodes.Status200OK,
                Data = response
            });
        }

        /// <summary>
        /// Get all Categories
        /// </summary>
        /// <param name="searchTerm">Search by Categoryname</param>
        /// <param name="filterBy">Filter By Category status - (Default: 1)</param>
        /// <param name="pageNo">default is 1</param>
        /// <param name="pageSize">default is 10</param>
        /// <returns>List of Categories based on search and filter</returns>
        [HttpGet]
        [Route("")]
        public async Task<ActionResult> GetAllCategories(string searchTerm, int filterBy = 1, int pageNo = 1, int pageSize = 10)
        {
            // Query values are packed into a SearchPage; a bare GET api/categories?searchTerm=x
            // searches with filterBy 1, page 1 and page size 10, and the caller's Timezone is
            // passed along.
            var response = await this.categoryService.GetAll(this.TenantId, new SearchPage
            {
                FilterBy = filterBy,
                CurrentPage = pageNo,
                SearchTerm = searchTerm,
                PageSize = pageSize,
            }, Timezone);

            return Ok(new ResponseModel()
            {
                StatusCode = StatusCodes.Status200OK,
                Data = response
            });
        }

        /// <summary>
        /// Get Categories By Id
        /// </summary>
        /// <param name="id">Category Id</param>
        /// <returns>Category details</returns>
        [HttpGet]
        [Route("{id:int}")]
        public async Task<ActionResult> GetCategory(int id)
        {
            // The result is returned as a 200 with whatever the service gives back, because no
            // null or not-found check is made here.
            var response = await this.categoryService.Get(id, this.TenantId);

            return Ok(new ResponseModel()
            {
                StatusCode = StatusCodes.Status200OK,
                Data = response
            });
        }

        /// <summary>
        /// Add
        /// </summary>
        /// <param name="vm">Category Request object</param>
        /// <returns>true value if added successfully</returns>
        [HttpPost]
        [Route("")]
        public async Task<ActionResult> Add(CategoriesVM vm)
        {
            // Any exception thrown below, including one from a service, is turned into a 400 by
            // the catch, with the exception message in Errors.
            try
            {
                if (!this.ModelState.IsValid)
                {
                    return BadRequest(new ResponseModel()
                    {
                        StatusCode = StatusCodes.Status400BadRequest,
                        Title = ExceptionErrors.InvalidInputData,
                        Data = this.ModelState
                    });
                }

                // A category must be created with at least one specialty, so a missing or empty
                // list returns 400 before anything is written.
                if (vm.Specialties is null || !vm.Specialties.Any())
                {
                    return BadRequest(new ResponseModel()
                    {
                        StatusCode = StatusCodes.Status400BadRequest,
                        Title = ExceptionErrors.SpecialtyAtLatestOne,
                        Errors = ExceptionErrors.SpecialtyAtLatestOne
                    });
                }

                // Only an exception thrown by the duplicate check can stop the add here, and the
                // catch below then reports it.
                categoryService.CheckDuplicate(TenantId, vm.Name);
                // The category is saved under the tenant and creating user, and the returned id is
                // what links the new specialties to it.
                var catId = await categoryService.Add(new CategoryDto
                {
                    Name = vm.Name,
                    Color = vm.Color,
                }, TenantId, UserId);

                if (vm.Specialties is not null && vm.Specialties.Any())
                {
                    // The specialties are stored under the new category id with AdminId as the
                    // owner id.
                    await specialtyService.AddRange(vm.Specialties, catId, this.AdminId);
                }

                // The notification is written only after both saves, and its text matches the
                // title of the response.
                await notificationService.Add(new Notification { Message = $"Category {vm.Name} is successfully added", NotifyById = UserId });
                return Ok(new ResponseModel()
                {
                    StatusCode = StatusCodes.Status200OK,
                    Title = $"Category {vm.Name} is successfully added",
                    Data = true
                });
            }
            catch (Exception ex)
            {
                return BadRequest(new ResponseModel()
                {
                    StatusCode = StatusCodes.Status400BadRequest,
                    Errors = ex.Message,
                });
            }
        }

        /// <summary>
        /// Update By Id
        /// </summary>
        /// <param name="id">Category Id</param>
        /// <param name="vm">Category Request object</param>
        /// <returns>true value if updated successfully</returns>
        [HttpPut]
        [Route("{id:int}")]
        public async Task<ActionResult> Update(int id, CategoriesVM vm)
        {
            try
            {
                // The route id must be positive as well as the model valid; otherwise the
                // ModelState is returned as Data.
                if (id <= 0 || !this.ModelState.IsValid)
                {
                    return BadRequest(new ResponseModel()
                    {
                        StatusCode = StatusCodes.Status400BadRequest,
                        Title = ExceptionErrors.InvalidInputData,
                        Data = this.ModelState
                    });
                }

                if (vm.Specialties is null || !vm.Specialties.Any())
                {
                    return BadRequest(new ResponseModel()
                    {
                        StatusCode = StatusCodes.Status400BadRequest,
                        Title = ExceptionErrors.SpecialtyAtLatestOne,
                        Errors = ExceptionErrors.SpecialtyAtLatestOne
                    });
                }

                // The duplicate check receives the category's own id along with the name.
                categoryService.CheckDuplicate(TenantId, vm.Name, id);
                // Update reports success as a bool, and false takes the else branch below without
                // touching specialties.
                var response = await categoryService.Update(new CategoryDto { Name = vm.Name, Color = vm.Color, Id = id }, TenantId);

                if (response)
                {
                    if (vm.Specialties is not null && vm.Specialties.Any())
                    {
                        // Specialties are synced by id: incoming items with a positive Id count as
                        // kept, items with a null or 0 Id as new, and stored ones whose ids are
                        // not kept are removed. Example: stored ids 3, 4, 5 and incoming {3}, {5},
                        // {null} delete 4 and add one new specialty.
                        var already = await specialtyService.GetAllByCategoryId(id, this.AdminId);
                        var updatedSpecialties = vm.Specialties.Where(x => x.Id > 0).ToArray();
                        var oldIds = updatedSpecialties.Select(x => x.Id).ToArray();

                        if (already is not null && already.Any())
                        {
                            var removeSpec = already.Where(x => !oldIds.Contains(x.Id)).ToList();
                            try
                            {
                                // The ids being removed are checked before any are deleted; if the
                                // service throws, the request ends with a 400 carrying its message
                                // and no specialty is removed, though the category itself has
                                // already been updated.
                                await categoryService.GetSpecialtiesToAllAssociatedEntities(removeSpec.Select(x => x.Id).ToArray());

                            }
                            catch (Exception ex)
                            {
                                return BadRequest(new ResponseModel()
                                {
                                    StatusCode = StatusCodes.Status400BadRequest,
                                    Title = ex.Message,
                                    Errors = ex.Message
                                });
                            }
                            // Removals go one by one, each with the category id and AdminId.
                            foreach (var spec in removeSpec)
                            {
                                await specialtyService.Delete(spec.Id, id, this.AdminId);
                            }
                        }
                        // Only null or 0 ids are added, so an item with a negative Id is neither
                        // kept nor added.
                        var specialties = vm.Specialties.Where(x => x.Id is null or 0).ToArray();
                        if (specialties.Any())
                        {
                            await specialtyService.AddRange(specialties, id, this.AdminId);
                        }
                    }
                    // The notification is recorded only when the category update returned true.
                    await notificationService.Add(new Notification { Message = $"Category {vm.Name} is successfully updated", NotifyById = UserId });
                }
                else
                {
                    // A category that is not the tenant's is not updated, and nothing else changes.
                    return BadRequest(new ResponseModel()
                    {
                        StatusCode = StatusCodes.Status400BadRequest,
                        Title = ExceptionErrors.CategoryNotFound,
                        Errors = ExceptionErrors.CategoryNotFound
                    });
                }
                return Ok(new ResponseModel()
                {
                    StatusCode = StatusCodes.Status200OK,
                    Title = $"Category {vm.Name} is successfully updated",
                    Data = true
                });
            }
            catch (Exception ex)
            {
                return BadRequest(new ResponseModel()
                {
                    StatusCode = StatusCodes.Status400BadRequest,
                    Errors = ex.Message,
                });
            }
        }

        /// <summary>
        /// Delete Category By Id
        /// </summary>
        /// <param name="id">Category Id</param>
        /// <returns>true value if deleted successfully</returns>
        [HttpDelete]
        [Route("{id:int}")]
        public async Task<ActionResult> DeleteCategory(int id)
        {
            if (id <= 0)
            {
                return BadRequest(new ResponseModel()
                {
                    StatusCode = StatusCodes.Status400BadRequest,
                    Title = ExceptionErrors.InvalidInputData,
                    Data = this.ModelState
                });
            }

            // The name starts empty and is filled by the associated-entities check, which both
            // guards the delete and supplies the name used in the messages.
            var categoryName = string.Empty;
            try
            {
                categoryName = await categoryService.GetCategoryToAllAssociatedEntities(id);

            }
            catch (Exception ex)
            {
                // The exception message is placed in both Title and Errors, and the delete is not
                // attempted.
                return BadRequest(new ResponseModel()
                {
                    StatusCode = StatusCodes.Status400BadRequest,
                    Errors = ex.Message,
                    Title = ex.Message,
                });
            }

            // Delete returns a bool: true sends the notification and a 200, while false gives a
            // 400 with DeleteFailed.
            var res = await categoryService.Delete(id, this.TenantId);
            if (res)
            {
                await notificationService.Add(new Notification { Message = $"Category {categoryName} is successfully deleted", NotifyById = UserId });
                return Ok(new ResponseModel()
                {
                    StatusCode = StatusCodes.Status200OK,
                    Title = $"Category {categoryName} is successfully deleted",
                    Data = res
                });
            }
            return BadRequest(new ResponseModel()
            {
                StatusCode = StatusCodes.Status400BadRequest,
                Title = ExceptionErrors.DeleteFailed
            });
        }

        /// <summary>
        /// Removes one specialty from a category; both route ids must be positive. The response is
        /// a 200 with the service's result as Data, so callers read Data to learn whether anything
        /// was deleted.
        /// </summary>
        [HttpDelete]
        [Route("{id:int}/specialties/{specialtyId:int}")]
        public async Task<ActionResult> DeleteSpecialty(int id, int specialtyId)
        {
            if (id <= 0 || specialtyId <= 0)
            {
                return BadRequest(new ResponseModel()
                {
                    StatusCode = StatusCodes.Status400BadRequest,
                    Title = ExceptionErrors.InvalidInputData,
                    Data = this.ModelState
                });
            }

            // AdminId is passed here, as in the specialty removals done by Update.
            var res = await specialtyService.Delete(specialtyId, id, this.AdminId);

            return Ok(new ResponseModel()
            {
                StatusCode = StatusCodes.Status200OK,
                Title = ResponseText.DeletedSuccessfully,
                Data = res
            });
        }
    }
}
