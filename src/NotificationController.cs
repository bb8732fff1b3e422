/*
 * Serves the caller's notifications and a mark-all-read action under api/notifications. Listing
 * fetches one page from the notification service, then rewrites the ProfileImage of each
 * notification's sender and recipient in place. A stored image path is replaced with a signed
 * storage URL. A missing image is replaced with an avatar URL built from the person's name or
 * email. The whole search result is then returned.
 */
using Data.Services.Contract;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Models;
using Models.Dto;
using Models.Dto.User;

namespace TallaNo.Controllers
{
    [Route("api/notifications")]
    [Authorize]
    public class NotificationController : BaseController
    {
        private readonly INotificationService notificationService;
        private readonly IGoogleCloudStorageService googleCloudStorageService;
        private readonly IConfiguration configuration;

        public NotificationController(INotificationService notificationService, IGoogleCloudStorageService googleCloudStorageService, IConfiguration configuration)
        {
            this.notificationService = notificationService;
            this.googleCloudStorageService = googleCloudStorageService;
            this.configuration = configuration;
        }

        [HttpGet]
        [Route("")]
        public async Task<IActionResult> GetAllUnread(int filter = 0, int pageNo = 1, int pageSize = 10)
        {
            var searchResult = await notificationService.GetAll(UserIdOrParentId, Timezone, new SearchPage { FilterBy = filter, CurrentPage = pageNo, PageSize = pageSize });
            if (searchResult.Data != null)
            {
                // Data is cast to List<NotificationDto>, so the service must fill it with exactly
                // that type; any other type throws InvalidCastException here.
                foreach (var data in (List<NotificationDto>)searchResult.Data)
                {
                    if (data.NotifyBy != null)
                    {
                        if (!String.IsNullOrEmpty(data.NotifyBy.ProfileImage))
                            data.NotifyBy.ProfileImage = await googleCloudStorageService.GetSignedUrlAsync(data.NotifyBy.ProfileImage, false, 30);
                        else
                        {
                            // When both names are present, for example Ana and Lee, the name
                            // becomes Ana+Lee, with the plus acting as a space in the query
                            // string. Otherwise the part of the email before @ is used, and with
                            // no email the name is left empty.
                            string fullName = data.NotifyBy.FirstName != null && data.NotifyBy.LastName != null
                                ? data.NotifyBy.FirstName + "+" + data.NotifyBy.LastName
                                : data.NotifyBy?.Email?.Split("@")[0];
                            data.NotifyBy.ProfileImage = "https://ui-avatars.com/api/?name=" + fullName + "&size=330";
                        }
                    }
                    if (data.NotifyTo != null)
                    {
                        if (!String.IsNullOrEmpty(data.NotifyTo.ProfileImage))
                            data.NotifyTo.ProfileImage = await googleCloudStorageService.GetSignedUrlAsync(data.NotifyTo.ProfileImage, false, 30);
                        else
                        {
                            // The recipient gets the same treatment as the sender: a signed URL
                            // when an image path is stored, otherwise a name-based avatar URL.
                            string fullName = data.NotifyTo.FirstName != null && data.NotifyTo.LastName != null
                                ? data.NotifyTo.FirstName + "+" + data.NotifyTo.LastName
                                : data.NotifyTo?.Email?.Split("@")[0];
                            data.NotifyTo.ProfileImage = "https://ui-avatars.com/api/?name=" + fullName + "&size=330";
                        }
                    }
                }
            }
            return Ok(new ResponseModel { StatusCode = 200, Data = searchResult });
        }

        [HttpGet]
        [Route("markAllUnread")]
        public async Task<IActionResult> MarkAllUnread()
        {
            // Marks the notifications for UserIdOrParentId as read. The returned value is not
            // inspected, so the reply is a 200 whatever the service returns.
            var result = await notificationService.MarkAllAsRead(UserIdOrParentId);
            return Ok(new ResponseModel
            {
                StatusCode = 200,
                Title = Data.Utility.Constants.ResponseText.MarkAllAsReadSuccessfully
            });

        }
    }
}
