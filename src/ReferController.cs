/*
 * Exposes the referral API: creating referrals of a customer to one or more entities,
 * re-initiating a referral group, listing inbound and outbound referrals with KPIs, changing a
 * referral's status and assigning a service provider. Each action validates its input, calls
 * IReferService for the database work and answers with a ResponseModel. Notifications, trail
 * entries, live hub pushes and emails are not sent inside the request; they run as Hangfire jobs
 * on the NonAction methods below. The 24-hour follow-up, the 72-hour expiry check and the
 * completion survey email are Hangfire jobs scheduled for later. Values from the current user,
 * such as UserId, AdminId and UserName, are passed to each job as arguments, so a job does not
 * read them from a request.
 */
using Data.Services.Contract;
using Data.Utility.Constants;
using Data.Utility.EnumModels;
using Data.Utility.Helpers;
using Hangfire;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Models;
using Models.Dto;
using Models.Dto.Clients;
using Models.DB;
using Models.DB.Customers;
using Models.VM;
using Newtonsoft.Json;
using System.Linq;
using System.Net;
using System.Text;

namespace TallaNo.Controllers
{
    [Route("api/refers")]
    [Authorize]
    public class ReferController : BaseController
    {
        /// <summary>
        /// Injected services. The Hangfire client only queues work; the actual sending is done
        /// later through the notification, trail, hub and email services held here.
        /// </summary>
        private readonly IBackgroundJobClient backgroundJobClient;
        private readonly IReferService referralService;
        private readonly IGoogleCloudStorageService googleCloudStorageService;
        private readonly IEmailService emailService;
        private readonly ITrailService trailService;
        private readonly IMessageHubService messageHub;
        private readonly IEntityService entityService;
        private readonly ICustomerService customerService;
        private readonly INotificationService notificationService;
        private readonly IConfiguration configuration;
        private readonly IHostEnvironment hostEnvironment;
        private readonly IImageConverter imageConverter;

        /// <summary>
        /// Stores each injected dependency. The NonAction job methods use these fields too, so
        /// every service they need must be injected through this constructor.
        /// </summary>
        public ReferController(
            IBackgroundJobClient backgroundJobClient,
            IReferService referralService,
            IGoogleCloudStorageService googleCloudStorageService,
            IEmailService emailService,
            ITrailService trailService,
            IMessageHubService messageHub,
            IEntityService entityService,
            ICustomerService customerService,
            INotificationService notificationService,
            IConfiguration configuration,
            IHostEnvironment hostEnvironment,
            IImageConverter imageConverter)
        {
            this.backgroundJobClient = backgroundJobClient;
            this.referralService = referralService;
            this.googleCloudStorageService = googleCloudStorageService;
            this.emailService = emailService;
            this.trailService = trailService;
            this.messageHub = messageHub;
            this.entityService = entityService;
            this.customerService = customerService;
            this.notificationService = notificationService;
            this.configuration = configuration;
            this.hostEnvironment = hostEnvironment;
            this.imageConverter = imageConverter;
        }

        //refers/inbound/kpis
        [HttpGet]
        [Route("inbound/kpis")]
        public IActionResult ReferralInboundKPIs()
        {
            // The KPI figures are scoped to UserIdOrParentId rather than UserId, so the same
            // figures are returned for each user resolved to the same value.
            var data = referralService.GetInboundKPIs(UserIdOrParentId);
            return Ok(new ResponseModel(200, data));
        }

        //refers/outbound/kpis
        [HttpGet]
        [Route("outbound/kpis")]
        public IActionResult ReferralOutboundKPIs()
        {
            // Same scoping as the inbound KPIs, using the outbound figures.
            var data = referralService.GetOutboundKPIs(UserIdOrParentId);
            return Ok(new ResponseModel(200, data));
        }

        /// <summary>
        /// Returns every BoundStatus value wrapped in an EnumStatusModel, so a client can build its
        /// status filter from the server's enum rather than a hard-coded copy.
        /// </summary>
        [HttpGet]
        [Route("all/status")]
        public IActionResult GetAllStatus()
        {
            List<EnumStatusModel> list = new List<EnumStatusModel>();
            // Enum.GetValues returns the values ordered by their underlying number, so the list
            // comes out in that order.
            var statusValues = new List<BoundStatus>((BoundStatus[])Enum.GetValues(typeof(BoundStatus)));

            foreach (BoundStatus status in statusValues)
            {
                list.Add(new EnumStatusModel(status));
            }
            return Ok(new ResponseModel { StatusCode = 200, Data = list });
        }

        //refers/entity-to-customer
        [HttpPost]
        [Route("entity-to-customer")]
        public async Task<IActionResult> Refer(CustomerReferVM vm)
        {
            // Any exception thrown by the lookups or by the service is turned into a 400 whose
            // title is the exception message.
            try
            {
                // Model validation runs first, so no customer lookup or insert happens for
                // malformed input.
                if (!ModelState.IsValid)
                {
                    return BadRequest(new ResponseModel
                    {
                        StatusCode = 400,
                        Data = ModelState,
                        Title = ExceptionErrors.InvalidInputData
                    });
                }
                // The customer is loaded here both to check that it exists and to hand it to the
                // notification job, which uses its name.
                var customer = await customerService.Get(vm.CustomerId);
                if (customer == null)
                {
                    return BadRequest(new ResponseModel
                    {
                        StatusCode = 400,
                        Data = ModelState,
                        Title = $"Customer not found"
                    });
                }
                // Add returns whether anything was saved, the group that groups this customer's
                // referrals, whether the group holds a single referral and that referral's id.
                var (isSaved, groupId, isSingle, referralId) = await referralService.Add(vm, UserIdOrParentId, UserId, TenantId);
                if (isSaved)
                {
                    // The notification job runs as soon as a worker picks it up; the controller
                    // properties passed here are evaluated now and stored as job arguments.
                    backgroundJobClient.Enqueue(() => SendNotificationAfterCreate(groupId, customer, vm, AdminId, UserId, UserName));
                    // The follow-up for the group is checked 24 hours after creation, whatever the
                    // number of referrals in it.
                    backgroundJobClient.Schedule(() => SendFirstReferralRequestExceed24Hours(groupId), DateTime.UtcNow.AddHours(24));
                    // The 72-hour expiry is only scheduled for a single-referral group, because
                    // referralId identifies just one referral.
                    if (isSingle)
                        backgroundJobClient.Schedule(() => ExpiredReferralRequestExceed72Hours(referralId), DateTime.UtcNow.AddHours(72));
                    return Ok(new ResponseModel
                    {
                        StatusCode = 200,
                        Title = $"Referred {customer?.FirstName} {customer?.LastName} successfully"
                    });
                }
                // A false save result yields the same 400 as invalid input.
                return BadRequest(new ResponseModel
                {
                    StatusCode = 400,
                    Data = ModelState,
                    Title = ExceptionErrors.InvalidInputData
                });
            }
            catch (Exception ex)
            {
                return BadRequest(new ResponseModel
                {
                    StatusCode = 400,
                    Title = ex.Message
                });
            }
        }

        //refers/reinitiate
        [HttpGet]
        [Route("reinitiate")]
        public async Task<IActionResult> Reinitiate([FromQuery] Guid referralGroupId)
        {
            // Exceptions from the service calls become a 400 carrying the exception message.
            try
            {
                // The service builds a new referral request from the existing group for the admin;
                // null means there is nothing to rebuild, which is answered with 200 and a message
                // rather than an error.
                var vm = await referralService.Reinitiate(referralGroupId, AdminId);
                if (vm == null)
                {
                    return Ok(new ResponseModel
                    {
                        StatusCode = 200,
                        Title = $"There is no details with this referral"
                    });
                }
                // The customer is looked up again from the rebuilt request, so a customer removed
                // since the original referral stops the reinitiation.
                var customer = await customerService.Get(vm.CustomerId);
                if (customer == null)
                {
                    return BadRequest(new ResponseModel
                    {
                        StatusCode = 400,
                        Data = ModelState,
                        Title = $"Customer not found"
                    });
                }
                // The rebuilt request goes through the same Add path as a fresh referral and gets
                // a new group id.
                var (isSaved, groupId, isSingle, referralId) = await referralService.Add(vm, UserIdOrParentId, UserId, TenantId);
                if (isSaved)
                {
                    // The old group is marked as re-initiated only after the new one is saved, so
                    // a failed save leaves the old group unchanged.
                    await referralService.MarkDoneReinitiated(referralGroupId);

                    // Same job set as for a new referral, keyed on the new group id and referral
                    // id.
                    backgroundJobClient.Enqueue(() => SendNotificationAfterCreate(groupId, customer, vm, AdminId, UserId, UserName));
                    backgroundJobClient.Schedule(() => SendFirstReferralRequestExceed24Hours(groupId), DateTime.UtcNow.AddHours(24));
                    if (isSingle)
                        backgroundJobClient.Schedule(() => ExpiredReferralRequestExceed72Hours(referralId), DateTime.UtcNow.AddHours(72));

                    return Ok(new ResponseModel
                    {
                        StatusCode = 200,
                        Title = $"This referral re-initiate successfully"
                    });
                }
                // A false save result gives the generic invalid-input 400.
                return BadRequest(new ResponseModel
                {
                    StatusCode = 400,
                    Data = ModelState,
                    Title = ExceptionErrors.InvalidInputData
                });
            }
            catch (Exception ex)
            {
                return BadRequest(new ResponseModel
                {
                    StatusCode = 400,
                    Title = ex.Message
                });
            }
        }

        //refers/outbound
        [HttpGet]
        [Route("outbound")]
        public async Task<IActionResult> Outbound(string searchTerm, int filterBy = 1, int pageNo = 1, int pageSize = 10, string customerId = null)
        {
            // customerId is optional; an empty value means no customer filter. A malformed
            // non-empty value makes Guid.Parse throw, and this action has no catch around it.
            var data = await referralService.GetAllOutBound(
                userId: UserIdOrParentId,
                adminId: AdminId,
                page: new SearchPage { FilterBy = filterBy, CurrentPage = pageNo, SearchTerm = searchTerm, PageSize = pageSize },
                timezone: Timezone,
                customerId: !string.IsNullOrEmpty(customerId) ? Guid.Parse(customerId) : (Guid?)null);
            // The paged result is returned as-is inside the response model.
            return Ok(new ResponseModel
            {
                StatusCode = 200,
                Data = data
            });
        }

        //refers/inbound
        [HttpGet]
        [Route("inbound")]
        public async Task<IActionResult> Inbound(string searchTerm, int filterBy = 1, int pageNo = 1, int pageSize = 10)
        {
            // Same paging model as Outbound but without a customer filter; filterBy defaults to 1,
            // page 1 and 10 rows.
            var data = await referralService.GetAllInBound(
                userId: UserIdOrParentId,
                adminId: AdminId,
                page: new SearchPage { FilterBy = filterBy, CurrentPage = pageNo, SearchTerm = searchTerm, PageSize = pageSize },
                timezone: Timezone);
            // The data from the service is wrapped with status 200.
            return Ok(new ResponseModel
            {
                StatusCode = 200,
                Data = data
            });
        }

        //refers/changeStatus/id
        [HttpPatch]
        [Route("changeStatus/{id:long}")]
        public async Task<IActionResult> ChangeStatus(IOBoundStatusVM vm)
        {
            // Zero is rejected for both fields. The referral id is taken from the body's Id, not
            // from the route's id segment.
            if (vm.Status == 0 || vm.Id == 0)
            {
                return BadRequest(new ResponseModel { StatusCode = 400, Errors = ExceptionErrors.InvalidInputData });
            }
            // The current record is needed both for the duplicate-status check and for the names
            // used in the trail text.
            var referralBound = await referralService.Get(vm.Id);
            if (referralBound == null)
            {
                // An unknown referral id gives a 400 with DataNotFound rather than a 404.
                return BadRequest(new ResponseModel
                {
                    StatusCode = 400,
                    Errors = ExceptionErrors.DataNotFound
                });
            }
            // Only Accepted, Rejected and Cancelled refuse to be set twice; the other statuses can
            // be set again to the value they already have.
            if ((vm.Status == (int)BoundStatus.Accepted || vm.Status == (int)BoundStatus.Rejected || vm.Status == (int)BoundStatus.Cancelled) && referralBound.Status == vm.Status)
            {
                // The error text uses the enum name, for example "Request already Rejected".
                return BadRequest(new ResponseModel { StatusCode = 400, Errors = $"Request already {(BoundStatus)vm.Status}" });
            }
            // groupId and result are declared outside the try so the tuple assignment inside can
            // fill them.
            Guid groupId = Guid.Empty;
            bool result = false;
            // The service's own exceptions are reported as a 400 with the message, before any job
            // is queued.
            try
            {
                (result, groupId) = await referralService.ChangeStatus(vm, UserIdOrParentId);
            }
            catch (Exception ex)
            {
                // An exception here ends the action, so neither the trail job nor the scheduled
                // jobs below are created.
                return BadRequest(new ResponseModel
                {
                    StatusCode = 400,
                    Errors = ex.Message
                });
            }
            // newStatus stays 0 and the title and comments stay empty if vm.Status matches none of
            // the branches below.
            int newStatus = 0;
            string title = string.Empty;
            string comments = string.Empty;
            string notes = string.Empty;
            // A null middle name becomes an empty string, so the name can contain a double space,
            // for example "Ann  Lee".
            string name = $"{referralBound?.Customer?.FirstName} {referralBound?.Customer?.MiddleName ?? string.Empty} {referralBound?.Customer?.LastName ?? string.Empty}";
            // org is the name of the entity the referral was sent to, used as the subject of each
            // trail comment.
            string org = referralBound?.ReferTo?.FirstName + " " + (referralBound?.ReferTo?.LastName ?? string.Empty);
            // Each branch sets the trail title and comment for one status; only Accepted and
            // Completed also schedule follow-up jobs.
            if (vm.Status == (int)BoundStatus.Accepted)
            {
                // Accepting schedules a check that runs 72 hours later against this referral's id.
                title = "Service Accepted";
                comments = $"{org} has accepted the referred customer, {name}.";
                newStatus = (int)BoundStatus.Accepted;

                // After 72 Hours expired refer
                backgroundJobClient.Schedule(() => ExpiredReferralRequestExceed72Hours(vm.Id), DateTime.UtcNow.AddHours(72));
            }
            else if (vm.Status == (int)BoundStatus.Rejected)
            {
                // Only the rejection branch copies the caller's notes into the trail.
                title = "Service Rejected";
                comments = $"{org} has rejected the referred customer, {name}.";
                // A missing RejectionNotes value is stored as an empty string rather than null.
                notes = vm?.RejectionNotes ?? string.Empty;
                newStatus = (int)BoundStatus.Rejected;
            }
            else if (vm.Status == (int)BoundStatus.Completed)
            {
                // Completing schedules the survey email three days later; TenantId is captured now
                // because the job receives it as an argument.
                title = "Service Completed";
                comments = $"{org} has successfully completed the new service for {name}.";
                newStatus = (int)BoundStatus.Completed;

                // After 3 days SendReferCompleteEmail
                backgroundJobClient.Schedule(() => SendReferCompleteEmail(vm.Id, TenantId), DateTime.UtcNow.AddDays(3));
            }
            else if (vm.Status == (int)BoundStatus.Contacted)
            {
                // Contacted, like the non-responsive, not-booked and not-completed branches that
                // follow, only sets text and status.
                title = "Service Contacted";
                comments = $"The new customer, {name}, has been contacted by {org}.";
                newStatus = (int)BoundStatus.Contacted;
            }
            else if (vm.Status == (int)BoundStatus.ServiceNonResponsive)
            {
                // Records that the entity could not reach the customer; no job is scheduled.
                title = "Non Responsive Customer Service";
                comments = $"{org} is unable to proceed with the new service for {name} due to a lack of response from the customer.";
                newStatus = (int)BoundStatus.ServiceNonResponsive;
            }
            else if (vm.Status == (int)BoundStatus.ServiceNotBooked)
            {
                // Records that the service was not booked; no job is scheduled.
                title = "Service Not Booked";
                comments = $"{org} has not booked the new service for {name}.";
                newStatus = (int)BoundStatus.ServiceNotBooked;
            }
            else if (vm.Status == (int)BoundStatus.ServiceNotCompleted)
            {
                // Records that the service was not completed; no job is scheduled.
                title = "Service Not Completed";
                comments = $"{org} has not completed the new service for {name}.";
                newStatus = (int)BoundStatus.ServiceNotCompleted;
            }
            else if (vm.Status == (int)BoundStatus.Cancelled)
            {
                // Cancelled is one of the three statuses guarded against being repeated above.
                title = "Service Canceled";
                comments = $"{org} has canceled the referred customer, {name}.";
                newStatus = (int)BoundStatus.Cancelled;
            }
            else if (vm.Status == (int)BoundStatus.Expired)
            {
                // Sets the trail text for an expiry requested through this endpoint.
                title = "Service Expired";
                comments = $"{org} has expired the referred customer, {name}.";
                newStatus = (int)BoundStatus.Expired;
            }
            else if (vm.Status == (int)BoundStatus.Requested)
            {
                // Sets the trail text for moving the referral back to Requested.
                title = "Service Requested";
                comments = $"{org} has requested the referred customer, {name}.";
                newStatus = (int)BoundStatus.Requested;
            }
            else if (vm.Status == (int)BoundStatus.Booked)
            {
                // Sets the trail text for a booked service.
                title = "Service Booked";
                comments = $"{org} has booked the new service for {name}.";
                newStatus = (int)BoundStatus.Booked;
            }

            // The trail is built now from the record loaded before the change, so it carries the
            // referrer and target ids as they were then; the job receives it as a serialized
            // argument.
            var newTrail = new Trail
            {
                CustomerId = referralBound.CustomerId,
                Title = title,
                Type = (int)TrailType.ReferAction,
                ReferById = referralBound.ReferById,
                ReferToId = referralBound.ReferToId,
                Notes = notes,
                Comments = comments,
                Status = newStatus
            };
            // Both trail entries, the stored notification and the live push to the referrer all
            // happen in this job, after the response is sent, and only for a saved change.
            if (result)
                backgroundJobClient.Enqueue(() => SendNotificationAfterStatusChange(newTrail, referralBound.CustomerId, referralBound.ReferById, vm, UserId, UserName));
            // The response reflects only the service's result; the trail and notifications are
            // still pending in the background at this point.
            return (result) ? Ok(new ResponseModel { StatusCode = 200, Title = $"Refer has been {(BoundStatus)vm.Status} successfully" }) : BadRequest(new ResponseModel { StatusCode = 400, Title = ExceptionErrors.SomethingGoesWrong });
        }

        //refers/assign/sp
        [HttpPatch]
        [Route("assign/sp")]
        public async Task<IActionResult> SetAssignServiceProvider(IOBoundAssignServiceProviderVM vm)
        {
            // Exceptions from the assignment are returned as a 400 with the message in Errors.
            try
            {
                // The service receives the user, admin and user name; its boolean result alone
                // decides between 200 and 400.
                var result = await referralService.SetAssignServiceProvider(vm, UserIdOrParentId, AdminId, UserName);
                return (result) ? Ok(new ResponseModel { StatusCode = 200, Title = "Service Provider is successfully assigned" }) : BadRequest(new ResponseModel { StatusCode = 400, Title = ExceptionErrors.SomethingGoesWrong });
            }
            catch (Exception ex)
            {
                return BadRequest(new ResponseModel { StatusCode = 400, Errors = ex.Message });
            }
        }

        /// <summary>
        /// Runs as a Hangfire job queued by ChangeStatus, so it has no request context and relies
        /// only on its arguments.
        /// </summary>
        [NonAction]
        public async Task SendNotificationAfterStatusChange(Trail newTrail, Guid CustomerId, string ReferById, IOBoundStatusVM vm, string userId, string username)
        {
            // The status is cast back to the enum so its name appears in the notification text.
            var status = (BoundStatus)vm.Status;

            // First trail: the referral action with the per-status title and comment chosen in
            // ChangeStatus.
            await trailService.Add(newTrail);

            // Second trail: a customer-level entry recording who changed the status, using the
            // first trail's title as the new status text.
            await trailService.Add(new Trail
            {
                Title = "Customer referral status has changed",
                CustomerId = CustomerId,
                Notes = "",
                Comments = $"{username} has changed status to {newTrail.Title}",
                ChangedById = userId,
                Type = (int)TrailType.CustomerAction,
                Status = (int)TrailStatus.StatusChange
            });
            // The stored notification goes to the referrer, the party that created the referral.
            await notificationService.Add(new Models.DB.Notification
            {
                Message = $"Refer has been {status} successfully",
                NotifyById = userId,
                NotifyToId = ReferById
            });
            // The live push uses the same recipient; OnChangeRequestStatus then signals that
            // recipient that a request status changed.
            await messageHub.SendNotification(new string[] { ReferById }, $"{username} {status} your referral");
            await messageHub.OnChangeRequestStatus(new string[] { ReferById });
        }

        /// <summary>
        /// Runs as a background job after a referral group is saved, from both Refer and
        /// Reinitiate.
        /// </summary>
        [NonAction]
        public async Task SendNotificationAfterCreate(Guid groupId, CustomerDto customer, CustomerReferVM vm, string adminId, string userId, string username)
        {
            // The admin's own id is filtered out so the admin gets no "referred you" message. A
            // null address list leaves entitiesIds null.
            var entitiesIds = vm.EntitiesIdAddress?.Select(x => x.Id).Where(x => !x.Equals(adminId)).ToArray();
            var entities = await entityService.GetEntitiesByIds(entitiesIds);
            // Two notifications are stored per entity: one for the sender with no recipient id,
            // and one addressed to the entity.
            foreach (var item in entities)
            {
                await notificationService.Add(new Models.DB.Notification
                {
                    Message = $"Referred {customer?.FirstName ?? string.Empty} {customer?.LastName ?? string.Empty} to {item?.Entity?.FirstName ?? string.Empty} {item?.Entity?.LastName ?? string.Empty} successfully",
                    NotifyById = userId
                });
                await notificationService.Add(new Models.DB.Notification
                {
                    Message = $"{username} referred you customer {customer?.FirstName ?? string.Empty} {customer?.LastName ?? string.Empty}",
                    NotifyToId = item?.EntityId ?? string.Empty,
                    NotifyById = userId
                });
            }
            // One live message is pushed to all remaining entity ids at once, after the stored
            // notifications.
            var message = $"{username} referred you customer {customer?.FirstName ?? string.Empty} {customer?.LastName ?? string.Empty}";
            await messageHub.SendNotification(entitiesIds, message);
            // The emails for the group are sent last, in the same job.
            await SendReferEmail(groupId, adminId, username);
        }

        /// <summary>
        /// Job target scheduled 24 hours after a group is created; the check and any reminder are
        /// done by the service.
        /// </summary>
        [NonAction]
        public async Task SendFirstReferralRequestExceed24Hours(Guid groupId)
        {
            await referralService.SendFirstReferralRequestExceed24Hours(groupId);
        }

        /// <summary>
        /// Job target scheduled 72 hours after a single-referral group is created or a referral is
        /// accepted; the service decides whether it expires.
        /// </summary>
        [NonAction]
        public async Task ExpiredReferralRequestExceed72Hours(long referralId)
        {
            await referralService.ExpiredReferralRequestExceed72Hours(referralId);
        }

        /// <summary>
        /// Sends one summary email to the customer listing every provider in the group, then one
        /// request email to each provider. Nothing is sent when the service finds no details.
        /// </summary>
        [NonAction]
        public async Task SendReferEmail(Guid groupId, string adminId, string username)
        {
            var detail = await referralService.GetCustomerReferralsDetails(groupId, adminId);
            if (detail != null)
            {
                // The provider count is turned into a string because template parameters are all
                // strings.
                var entityCount = detail.ReferralUsers.Count().ToString();

                var sb = new StringBuilder();
                // Select pairs each provider with a 1-based position, shown as the number in the
                // list.
                foreach (var (val, i) in detail.ReferralUsers.Select((val, i) => (val, i + 1)))
                {
                    // Every value placed into the HTML is HTML-encoded, including the image
                    // address and name used in attributes.
                    var avatar = WebUtility.HtmlEncode(val.Entity?.ProfileImage ?? string.Empty);
                    var entityName = WebUtility.HtmlEncode($"{val.Entity?.FirstName ?? string.Empty} {val.Entity?.LastName ?? string.Empty}");
                    // Specialty names are joined with ", "; a provider with no specialties gets an
                    // empty string.
                    var specialties = WebUtility.HtmlEncode(val.EntitySpecialties.Count() > 0 ? string.Join(", ", val.EntitySpecialties.Select(s => string.Join(", ", new List<string> { s.Specialty?.Name ?? "" }))) : "");
                    // Initials come from the first letters of the first and last name. Example:
                    // "mary" and "lee" give "ML".
                    var initials = $"{val.Entity?.FirstName?.FirstOrDefault()}{val.Entity?.LastName?.FirstOrDefault()}".Trim().ToUpper();
                    // With only one letter, it is taken from up to two words of the first name.
                    // Example: "Mary Ann" with no last name gives "MA".
                    if (initials.Length == 1 && !string.IsNullOrEmpty(val.Entity?.FirstName))
                    {
                        // If last name or surname not available then get initials from the first name
                        initials = string.Concat(val.Entity.FirstName.Split(' ').Take(2).Select(n => n.FirstOrDefault())).Trim().ToUpper();
                    }
                    // Each provider becomes a link card to the public network page for this group;
                    // the initials block is shown when the image fails to load.
                    sb.Append($@"
                    <a href=""{configuration["AppBaseUrl"]}/public/network?groupId={groupId}"" style=""text-decoration: none;"" target=""_blank"">
                    <div class=""provider"">
                        <div class=""provider-number"">{i}</div>
                        <div class=""provider-image"">
                            <img height=""20px"" width=""20px"" style=""border-radius: 50%;"" src=""{avatar}"" alt=""{entityName}""
                                    onerror =""this.style.display='none'; this.nextElementSibling.style.display='block';"" >
                            <div class=""initials"" style=""display: none;"">
                                {WebUtility.HtmlEncode(initials)}
                            </div>
                        </div>
                        <div class=""provider-info"">
                            <strong>{entityName}</strong>
                            <span style=""font-size: 14px; font-weight: 400;"">{specialties}</span>
                        </div>
                    </div>
                    </a>
                ");
                }
                // Lower-case keys carry the customer's details and the provider list; the
                // upper-case keys are passed with empty values.
                Dictionary<string, string> parameters = new Dictionary<string, string>
                    {
                        { "clientName", WebUtility.HtmlEncode($"{detail?.Customer?.FirstName ?? string.Empty} {detail?.Customer?.LastName ?? string.Empty}") },
                        { "apiUrl", $"{configuration["ApiBaseUrl"]}/EmailTemplates" },
                        { "referByName", WebUtility.HtmlEncode(username ?? string.Empty) },
                        { "clientContactNo", WebUtility.HtmlEncode(detail?.Customer?.Phone ?? string.Empty)},
                        { "clientEmail", WebUtility.HtmlEncode(detail?.Customer?.Email ?? string.Empty) },
                        { "comments", WebUtility.HtmlEncode(detail?.CustomerNotes ?? string.Empty) },
                        { "referrals", sb.ToString() },
                        { "entityCount", entityCount },
                        { "viewDetailsHref", $"{configuration["AppBaseUrl"]}/public/network?groupId={groupId}" },
                        { "NEW_ENTITY", string.Empty },
                        { "REFERRING_REQUEST", string.Empty },
                        { "HELLO_CLIENT", string.Empty },
                        { "REFER_SEND_TO_CUSTOMER_INFO", string.Empty },
                        { "REFER_TO", string.Empty },
                        { "CUSTOMER_NAME", string.Empty },
                        { "CONTACT_NO", string.Empty },
                        { "EMAIL", string.Empty },
                        { "COMMENTS", string.Empty },
                        { "VIEW_DETAILS", string.Empty },
                    };
                // A missing or zero preferred language falls back to English. The language chosen
                // here is also used for every provider email below.
                string lang = GeneralHelper.GetLanguageCode(detail?.Customer?.PreferredLanguage == null || detail?.Customer?.PreferredLanguage == 0 ? PreferredLanguage.English : (PreferredLanguage)detail.Customer.PreferredLanguage);
                // The summary goes to the customer's email, or an empty address if none is set.
                await emailService.Send(new EmailTemplateData("ENTITY_REFERRING_REQUEST_SUBJECT", detail.Customer?.Email ?? string.Empty, Path.Combine(hostEnvironment.ContentRootPath, "wwwroot", "EmailTemplates"), "referring-request.html", parameters), lang);

                // Then every provider in the group gets its own request email.
                foreach (var referralUser in detail.ReferralUsers)
                {
                    // Each provider's parameters hold the customer's contact details and the
                    // customer's language name; notes and interest are sent empty.
                    Dictionary<string, string> entityParameters = new Dictionary<string, string>
                    {
                        { "userNameTo", WebUtility.HtmlEncode($"{referralUser?.Entity?.FirstName} {referralUser?.Entity?.LastName}") },
                        { "userNameFrom", WebUtility.HtmlEncode(username ?? string.Empty) },
                        { "customerName", WebUtility.HtmlEncode($"{detail?.Customer?.FirstName ?? string.Empty} {detail?.Customer?.LastName ?? string.Empty}") },
                        { "phone", WebUtility.HtmlEncode(detail?.Customer?.Phone ?? string.Empty) },
                        { "email", WebUtility.HtmlEncode(detail?.Customer?.Email ?? string.Empty) },
                        { "language", detail?.Customer?.PreferredLanguage == null ? string.Empty : Enum.GetName(typeof(PreferredLanguage), detail.Customer.PreferredLanguage) ?? ""},
                        { "notes", string.Empty },
                        { "interest", string.Empty },
                        { "href", $"{configuration["AppBaseUrl"]}/public/network?groupId={groupId}" }
                    };
                    // Every provider gets the same group link that the customer email uses.
                    await emailService.Send(new EmailTemplateData("New_Referral_Request_Subject", referralUser?.Entity?.Email ?? string.Empty, Path.Combine(hostEnvironment.ContentRootPath, "wwwroot", "EmailTemplates"), "referring-request-to-entity.html", entityParameters), lang);
                }
            }
        }

        /// <summary>
        /// Runs three days after a referral is marked completed and emails the customer a survey
        /// link; it does nothing if the service returns no details.
        /// </summary>
        [NonAction]
        public async Task SendReferCompleteEmail(long Id, Guid tenantId)
        {
            var detail = await referralService.GetCustomerReferralsCompleted(Id);
            if (detail != null)
            {
                // The token is the JSON of customer id, entity id and tenant id, encrypted, so the
                // survey page can identify the referral without other query values.
                var token = EncryptionHelper.Encrypt(JsonConvert.SerializeObject(new CustomerSurveyTokenVM
                {
                    CustomerId = detail.CustomerId,
                    UserEntityId = detail.UserEntityId,
                    TenantId = tenantId
                }));
                // EscapeDataString keeps the encrypted token intact when used as a query value.
                var url = $"{configuration["AppBaseUrl"]}/customer-survey?token={Uri.EscapeDataString(token)}";
                // Only the user name is HTML-encoded; the survey link is inserted as built above.
                Dictionary<string, string> parameters = new Dictionary<string, string>
                    {
                        { "apiUrl", $"{configuration["ApiBaseUrl"]}/EmailTemplates" },
                        { "userName", WebUtility.HtmlEncode(detail.CustomerName ?? string.Empty)},
                        { "href", url },
                        { "SURVEY", string.Empty },
                        { "HELLO_USERNAME", string.Empty },
                        { "THANKS_FOR_CHOOSING_SERVICES", string.Empty },
                        { "REFER_COMPLETE_MSG1", string.Empty },
                        { "REFER_COMPLETE_MSG2", string.Empty },
                        { "CLICK_START_TO_SURVEY", string.Empty },
                        { "START_SURVEY", string.Empty },
                        { "REFER_COMPLETE_MSG3", string.Empty },
                    };
                // Same language fallback as the referral emails: null or zero means English.
                var lang = GeneralHelper.GetLanguageCode(detail.CustomerLanguage == null || detail.CustomerLanguage == 0 ? PreferredLanguage.English : (PreferredLanguage)detail.CustomerLanguage);
                // Sent to the customer's email from the completed referral record.
                await emailService.Send(new EmailTemplateData("ENTITY_REFER_COMPLETE", detail.CustomerEmail, Path.Combine(hostEnvironment.ContentRootPath, "wwwroot", "EmailTemplates"), "refer-complete.html", parameters), lang);
            }
        }

        #region Private Method
        /// <summary>
        /// Builds HTML for a five-star display: filled stars for the rating, gray stars for the
        /// rest. Example: rating 3 gives three filled stars, then i = 3 and 4 give two gray stars;
        /// a rating of 5 or more adds no gray stars.
        /// </summary>
        private string GenerateStarRating(double rating)
        {
            StringBuilder stars = new StringBuilder();
            // The loop runs while i is below the rating, so a fractional rating rounds the filled
            // stars up: 3.5 gives four.
            for (int i = 0; i < rating; i++)
            {
                stars.Append("<div style='margin-left: 2px' class='star'></div>");
            }
            // The counter starts at the rating itself, so the gray stars fill the gap up to 5 from
            // that value.
            for (double i = rating; i < 5; i++)
            {
                stars.Append("<div style='margin-left: 2px' class='gray-star'></div>");
            }
            return stars.ToString();
        }
        #endregion

    }
}
