/*
 * Gathers the fixed values shared across the program: role names, a colour, user-facing message
 * texts, allowed image extensions, numeric enums, and two lists built at run time. The message
 * classes hold plain compile-time string constants. TimezoneData builds its list from the
 * platform's time zone list, and RoleAccesses builds its list from the Accesses enum. Most enums
 * start at 1, so an int left at its default of 0 matches no named member.
 */
namespace Data.Utility.Constants
{
    public static class RolesConstant
    {
        public const string AdminRole = "Admin";
        public const string EntityRole = "Entity";
    }

    public static class ColorConstant
    {
        /// <summary>
        /// A six-digit hex colour string.
        /// </summary>
        public const string AdminColor = "#1E3A8A";
    }

    public static class ResponseText
    {
        public const string RegisterFailed = "Registration failed";
        public const string LoginSuccessfully = "Login successfully";
        public const string LogoutSuccessfully = "Logout successfully";
        public const string UpdatedSuccessfully = "Updated successfully";
        public const string MarkAllAsReadSuccessfully = "All notifications are marked as read";
        public const string DeletedSuccessfully = "Deleted successfully";
    }

    public static class ExceptionErrors
    {
        public const string EmailNotExists = "Email does not exist";
        public const string EmailOrPasswordIsIncorrect = "Email or password is incorrect";
        public const string TokenInValid = "Token is invalid";
        public const string UserNotFound = "User not found";
        public const string ResetPasswordTokenInValid = "Reset password token is invalid";
        public const string InvitationIsNotAccepted = "Invitation is not accepted";
        public const string ResetPasswordFailed = "Reset password failed";
        public const string InvalidInputData = "Invalid input data";
        public const string InvalidOTP = "Invalid OTP";
        public const string ProfileUpdateFailed = "Profile update failed";
        public const string PhotoIsRequired = "Photo is required";
        public const string RoleAlreadyExist = "Role already exist";
        public const string AddingDataHasBeenFailed = "Adding data has been failed";
        public const string UpdatingDataHasBeenFailed = "Updating data has been failed";
        public const string DeletingDataHasBeenFailed = "Deleting data has been failed";
        public const string CategoryNotFound = "Category not found";
        public const string InvalidEntityType = "Invalid entity type";
        public const string EntityIsNotAdded = "Entity is not added";
        public const string InvalidRole = "Invalid role";
        public const string SomethingGoesWrong = "Something goes wrong";
        public const string CustomerIsRequired = "Customer is required";
        public const string Unauthorized = "Unauthorized";
        public const string GenderInvalid = "Gender is invalid";
        public const string DataNotFound = "Data not found";
        public const string SpecialtyAtLatestOne = "At least one specialty is required";
        public const string DeleteFailed = "Delete failed";
    }

    public static class AllowedFileExtensions
    {
        /// <summary>
        /// Entries are lower-case and include the leading dot, so an extension compared against
        /// them has to be in that same form.
        /// </summary>
        public static readonly string[] ImageExtensions = { ".jpg", ".jpeg", ".png", ".gif", ".webp" };
    }

    /// <summary>
    /// Active and enabled both equal 1, so a stored 1 maps back to either name, and Enum.ToString
    /// may return either one. Pending is 2, disabled 3 and Non_Verified 4.
    /// </summary>
    public enum UserStatus { Active = 1, enabled = 1, Pending = 2, disabled = 3, Non_Verified = 4 }
    public enum SuperAdminApprovalStatus { Pending = 1, Approved = 2, Rejected = 3 }
    public enum RequestApprovalStatus { Pending = 1, Accepted = 2, Rejected = 3 }
    public enum TwoFactorAuthenticationTypes { Email = 1, PhoneNumber = 2 }
    public enum UserTypes { Admin = 1, Entity = 2, Employee = 3, EntityEmployee = 4 }
    /// <summary>
    /// These values, 1 to 6, become the Id fields that RoleAccesses hands out.
    /// </summary>
    public enum Accesses { Dashboard = 1, Customers = 2, SendRequests = 3, Directory = 4, Categories = 5, Settings = 6 }
    public enum EntityTypes { ServiceProvider = 1, LocalService = 2 }
    public enum BoundType { InBound = 1, OutBound = 2 }
    /// <summary>
    /// Only Requested has an explicit number; the rest count up from it. Accepted is 2, Completed
    /// 5, Expired 10 and Booked 11. Inserting a member anywhere before the end renumbers every
    /// member after it.
    /// </summary>
    public enum BoundStatus { Requested = 1, Accepted, Rejected, Cancelled, Completed, Contacted, ServiceNonResponsive, ServiceNotBooked, ServiceNotCompleted, Expired, Booked }
    public enum NoteTypes { User = 1 }
    public enum NoteType { Public = 1, Private = 2 }
    public enum Gender { Male = 1, Female = 2, Other = 3 }
    public enum TrailType { ReferAction = 1, CustomerAction = 2 }
    /// <summary>
    /// Holds a single member whose value, 3, is the next number after TrailType's CustomerAction.
    /// </summary>
    public enum TrailTypeEnum { Note = 3 }
    public enum TrailStatus { UpdateReferral = 1, StatusChange = 2 }
    public enum PreferredLanguage { English = 1 }

    public class TimezoneItem
    {
        public string Language { get; set; }
        public string DisplayName { get; set; }
    }

    /// <summary>
    /// Built once, when the class is first used. Each system time zone becomes an item, then a UTC
    /// item is appended. Grouping by Language keeps only the first item per id, so if the system
    /// list already has an entry with id UTC, that entry wins over the appended one. ToList fixes
    /// the result, so later reads do not query the system again.
    /// </summary>
    public static class TimezoneData
    {
        // Language holds the IANA id, which TimeZoneConverter resolves on this platform.
        public static readonly IEnumerable<TimezoneItem> Timezones = TimeZoneInfo.GetSystemTimeZones()
            .Select(x => new TimezoneItem { Language = x.Id, DisplayName = x.DisplayName })
            .Append(new TimezoneItem { Language = "UTC", DisplayName = "(UTC) Coordinated Universal Time" })
            .GroupBy(x => x.Language).Select(x => x.First()).ToList();
    }

    /// <summary>
    /// Each Accesses member becomes an item whose Id is its number and whose Name is its enum name,
    /// except SendRequests, which gets a space. For example, Categories yields Id 5 with Name
    /// Categories, and SendRequests yields Id 3 with Name Send Requests.
    /// </summary>
    public static class RoleAccesses
    {
        // A new list on each read, so a caller that renames items changes only its own copy.
        public static IEnumerable<Models.Dto.RoleAccessesList> RoleAccessList => Enum.GetValues<Accesses>()
            .Select(x => new Models.Dto.RoleAccessesList { Id = (int)x, Name = x == Accesses.SendRequests ? "Send Requests" : x.ToString() }).ToList();
    }
}
