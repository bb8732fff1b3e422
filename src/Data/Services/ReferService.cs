/*
 * Manages customer referrals between entities: creating them in groups, counting and paging them
 * for the referring and receiving sides, changing their status, assigning a service provider, and
 * timed reminder and expiry checks. All methods share one AppDbContext. Add writes one Requested
 * referral per chosen entity under a fresh GroupId, and most later calls work on that group or on
 * single referral ids. Reinitiate rebuilds the input for a new Add from a group's referrals, and
 * MarkDoneReinitiated flags the group so it is not picked up again. The 24-hour and 72-hour
 * methods recheck the stored state themselves, so they do nothing once a referral has moved on.
 */
using Data.Services.Contract;
using Data.Utility.Constants;
using Microsoft.EntityFrameworkCore;
using Models;
using Models.DB;
using Models.Dto.Clients;
using Models.VM;

namespace Data.Services
{
    public class ReferService : IReferService
    {
        /// <summary>
        /// Statuses that the 72-hour expiry may still turn into Expired.
        /// </summary>
        private static readonly int[] Open = { (int)BoundStatus.Requested, (int)BoundStatus.Accepted };
        private readonly AppDbContext db;
        private readonly INotificationService notificationService;
        private readonly IMessageHubService messageHub;

        public ReferService(AppDbContext db, INotificationService notificationService, IMessageHubService messageHub)
        {
            this.db = db;
            this.notificationService = notificationService;
            this.messageHub = messageHub;
        }

        /// <summary>
        /// Counts every referral sent to the owner, whatever its status.
        /// </summary>
        public int CountInBound(string ownerId) => db.Referrals.Count(x => x.ReferToId == ownerId);

        /// <summary>
        /// BoundType.InBound matches the receiving side; any other value matches the referring
        /// side.
        /// </summary>
        public int CountIOBoundsOfEntity(string entityId, BoundType type) =>
            db.Referrals.Count(x => type == BoundType.InBound ? x.ReferToId == entityId : x.ReferById == entityId);

        /// <summary>
        /// Date bounds are inclusive, and a null bound leaves that side open. The grouping runs in
        /// the query, then every BoundStatus name gets a key, with zero when no rows have it. For
        /// example, 3 Requested and 1 Rejected rows give Total 4, Requested 3, Rejected 1 and 0 for
        /// the rest. A stored status matching no enum value counts only toward Total.
        /// </summary>
        private static object CountsByStatus(IQueryable<Referral> referrals, DateTime? from, DateTime? to)
        {
            var counts = referrals.Where(x => (from == null || x.CreatedAt >= from) && (to == null || x.CreatedAt <= to))
                .GroupBy(x => x.Status).Select(x => new { Status = x.Key, Count = x.Count() }).ToList();
            var figures = new Dictionary<string, int> { ["Total"] = counts.Sum(x => x.Count) };
            foreach (var status in Enum.GetValues<BoundStatus>())
                figures[status.ToString()] = counts.Where(x => x.Status == (int)status).Sum(x => x.Count);
            return figures;
        }

        /// <summary>
        /// Inbound means referrals sent to the given id; outbound means referrals made by it.
        /// </summary>
        public object GetInboundKPIs(string userIdOrParentId, DateTime? from = null, DateTime? to = null) =>
            CountsByStatus(db.Referrals.Where(x => x.ReferToId == userIdOrParentId), from, to);

        public object GetOutboundKPIs(string userIdOrParentId, DateTime? from = null, DateTime? to = null) =>
            CountsByStatus(db.Referrals.Where(x => x.ReferById == userIdOrParentId), from, to);

        // One referral per entity named, all under a new group id; the entities must be in the tenant.
        public async Task<(bool isSaved, Guid groupId, bool isSingle, long referralId)> Add(CustomerReferVM vm, string userIdOrParentId, string userId, Guid tenantId)
        {
            // Distinct makes a repeated entity id produce one referral, and a null list is treated
            // as empty.
            var ids = vm.EntitiesIdAddress?.Select(x => x.Id).Distinct().ToList() ?? new List<string>();
            if (!ids.Any()) throw new InvalidOperationException("Choose at least one entity to refer to");
            var entities = await db.UserEntities.Where(x => ids.Contains(x.EntityId) && x.TenantId == tenantId).ToListAsync();
            // Entities are looked up by EntityId within the tenant; when the row count differs
            // from the number of distinct ids, nothing is added.
            if (entities.Count != ids.Count) throw new InvalidOperationException("Entity not found");
            var groupId = Guid.NewGuid();
            var referrals = entities.Select(x => new Referral
            {
                GroupId = groupId,
                CustomerId = vm.CustomerId,
                ReferById = userIdOrParentId,
                ReferToId = x.EntityId,
                UserEntityId = x.Id,
                Status = (int)BoundStatus.Requested,
                CustomerNotes = vm.Notes,
                TenantId = tenantId
            }).ToList();
            db.Referrals.AddRange(referrals);
            var saved = await db.SaveChangesAsync() > 0;
            // The first referral's Id is read after SaveChangesAsync, so it holds the key from the
            // save; isSingle is true only when one entity was chosen.
            return (saved, groupId, referrals.Count == 1, referrals[0].Id);
        }

        /// <summary>
        /// Limits a group to referrals made by the admin or by a user whose AdminId is the admin.
        /// </summary>
        private IQueryable<Referral> Group(Guid groupId, string adminId) =>
            db.Referrals.Where(x => x.GroupId == groupId && (x.ReferById == adminId || x.ReferBy.AdminId == adminId));

        public async Task<CustomerReferVM> Reinitiate(Guid referralGroupId, string adminId)
        {
            // Referrals already reinitiated are skipped, so this returns null once
            // MarkDoneReinitiated has run or when the admin cannot see the group. Customer and
            // notes come from the first row, which Add wrote the same as the rest.
            var referrals = await Group(referralGroupId, adminId).Where(x => !x.IsReinitiated).ToListAsync();
            return referrals.Any() ? new CustomerReferVM
            {
                CustomerId = referrals[0].CustomerId,
                Notes = referrals[0].CustomerNotes,
                EntitiesIdAddress = referrals.Select(x => new EntityIdAddressVM { Id = x.ReferToId }).ToList()
            } : null;
        }

        /// <summary>
        /// A bulk update in the database that bypasses the change tracker and applies no admin
        /// filter.
        /// </summary>
        public Task MarkDoneReinitiated(Guid referralGroupId) =>
            db.Referrals.Where(x => x.GroupId == referralGroupId).ExecuteUpdateAsync(s => s.SetProperty(x => x.IsReinitiated, true));

        private static async Task<object> Page(IQueryable<Referral> referrals, SearchPage page, string timezone)
        {
            // Lowercasing both the term and the concatenated names makes the match
            // case-insensitive; a null term skips the filter.
            var term = page.SearchTerm?.ToLower();
            referrals = referrals.Where(x => term == null || (x.Customer.FirstName + " " + x.Customer.LastName).ToLower().Contains(term)
                || (x.ReferTo.FirstName + " " + x.ReferTo.LastName).ToLower().Contains(term));
            // FilterBy 2 lists the oldest first; any other value the newest.
            referrals = page.FilterBy == 2 ? referrals.OrderBy(x => x.CreatedAt) : referrals.OrderByDescending(x => x.CreatedAt);
            // Only the projected fields are read; after paging, each row's timestamps are shifted
            // into the caller's timezone with InZone.
            return await referrals.Select(x => new
            {
                x.Id, x.GroupId, x.Status, x.CustomerId,
                CustomerName = x.Customer.FirstName + " " + x.Customer.LastName,
                ReferById = x.ReferById,
                ReferByName = x.ReferBy.FirstName + " " + x.ReferBy.LastName,
                x.ReferToId,
                ReferToName = x.ReferTo.FirstName + " " + x.ReferTo.LastName,
                x.AssignedServiceProviderId, x.CustomerNotes, x.RejectionNotes, x.IsReinitiated, x.CreatedAt, x.UpdatedAt
            }).ToPageAsync(page, x => x with { CreatedAt = x.CreatedAt.InZone(timezone), UpdatedAt = x.UpdatedAt.InZone(timezone) });
        }

        /// <summary>
        /// A null customerId lists the user's outbound referrals for all customers.
        /// </summary>
        public Task<object> GetAllOutBound(string userId, string adminId, SearchPage page, string timezone, Guid? customerId) =>
            Page(db.Referrals.Where(x => x.ReferById == userId && (customerId == null || x.CustomerId == customerId)), page, timezone);

        /// <summary>
        /// Inbound also covers referrals assigned to the user as service provider.
        /// </summary>
        public Task<object> GetAllInBound(string userId, string adminId, SearchPage page, string timezone) =>
            Page(db.Referrals.Where(x => x.ReferToId == userId || x.AssignedServiceProviderId == userId), page, timezone);

        /// <summary>
        /// Looks up by primary key and yields null when no row matches.
        /// </summary>
        public async Task<Referral> Get(long id) => await db.Referrals.FindAsync(id);

        // Only the two sides of a referral (and its assigned service provider) may change it.
        public async Task<(bool, Guid)> ChangeStatus(IOBoundStatusVM vm, string userIdOrParentId)
        {
            // The lookup combines the id with the access rule, so a referral the caller may not
            // touch reads as not found.
            var referral = await db.Referrals.FirstOrDefaultAsync(x => x.Id == vm.Id
                && (x.ReferToId == userIdOrParentId || x.ReferById == userIdOrParentId || x.AssignedServiceProviderId == userIdOrParentId))
                ?? throw new InvalidOperationException("Referral not found");
            referral.Status = vm.Status;
            // Rejection notes are written only for Rejected; other statuses keep any earlier
            // notes.
            if (vm.Status == (int)BoundStatus.Rejected) referral.RejectionNotes = vm.RejectionNotes;
            referral.UpdatedAt = DateTime.UtcNow;
            // The GroupId is returned alongside the save result so the caller can act on the whole
            // group.
            return (await db.SaveChangesAsync() > 0, referral.GroupId);
        }

        public async Task<bool> SetAssignServiceProvider(IOBoundAssignServiceProviderVM vm, string userIdOrParentId, string adminId, string userName)
        {
            // Only the receiving side may assign, and a miss returns false rather than throwing.
            var referral = await db.Referrals.FirstOrDefaultAsync(x => x.Id == vm.ReferralId && x.ReferToId == userIdOrParentId);
            if (referral == null) return false;
            // The provider must be a ServiceProvider entity under the same admin.
            if (!await db.UserEntities.AnyAsync(x => x.EntityId == vm.ServiceProviderId && x.AdminId == adminId && x.EntityType == (int)EntityTypes.ServiceProvider))
                throw new InvalidOperationException("Service provider not found");
            referral.AssignedServiceProviderId = vm.ServiceProviderId;
            referral.UpdatedAt = DateTime.UtcNow;
            // The assignment is saved before any notification is sent, so a notification failure
            // does not undo it.
            await db.SaveChangesAsync();
            var message = $"{userName} assigned you the referral of customer {referral.Customer.FirstName} {referral.Customer.LastName}";
            await notificationService.Add(new Notification { Message = message, NotifyById = userIdOrParentId, NotifyToId = vm.ServiceProviderId });
            await messageHub.SendNotification(new[] { vm.ServiceProviderId }, message);
            return true;
        }

        // A reminder goes to every entity of the group while none of them has answered.
        public async Task SendFirstReferralRequestExceed24Hours(Guid groupId)
        {
            // Reinitiated referrals are ignored so that a replaced group does not trigger
            // reminders.
            var referrals = await db.Referrals.Where(x => x.GroupId == groupId && !x.IsReinitiated).ToListAsync();
            // One answer anywhere stops all reminders; for example, in a group of three with one
            // Accepted, no one is reminded.
            if (!referrals.Any() || referrals.Any(x => x.Status != (int)BoundStatus.Requested)) return;
            foreach (var referral in referrals)
            {
                var message = $"Reminder: the referral of customer {referral.Customer.FirstName} {referral.Customer.LastName} is waiting for your answer";
                await notificationService.Add(new Notification { Message = message, NotifyById = referral.ReferById, NotifyToId = referral.ReferToId });
                await messageHub.SendNotification(new[] { referral.ReferToId }, message);
            }
        }

        // Expires a referral still requested or accepted 72 hours after its last change.
        public async Task ExpiredReferralRequestExceed72Hours(long referralId)
        {
            var referral = await db.Referrals.FindAsync(referralId);
            // UpdatedAt later than now minus 72 hours means the referral is not stale yet. For
            // example, one changed 70 hours ago is left alone, while one changed 73 hours ago and
            // still Accepted becomes Expired.
            if (referral == null || !Open.Contains(referral.Status) || referral.UpdatedAt > DateTime.UtcNow.AddHours(-72)) return;
            referral.Status = (int)BoundStatus.Expired;
            referral.UpdatedAt = DateTime.UtcNow;
            await db.SaveChangesAsync();
        }

        public async Task<ReferralDetailDto> GetCustomerReferralsDetails(Guid groupId, string adminId)
        {
            // Ordering by Id makes the first row the earliest inserted, and that row supplies the
            // customer and notes; null means the group is not visible to this admin.
            var referrals = await Group(groupId, adminId).OrderBy(x => x.Id).ToListAsync();
            if (!referrals.Any()) return null;
            var customer = referrals[0].Customer;
            return new ReferralDetailDto
            {
                Customer = new CustomerDto { Id = customer.Id, FirstName = customer.FirstName, LastName = customer.LastName, Email = customer.Email, Phone = customer.Phone, PreferredLanguage = customer.PreferredLanguage },
                CustomerNotes = referrals[0].CustomerNotes,
                ReferralUsers = referrals.Select(x => x.UserEntity).ToList()
            };
        }

        public async Task<ReferralCompletedDto> GetCustomerReferralsCompleted(long id)
        {
            // Only a Completed referral yields details; any other status, or a missing id, gives
            // null.
            var referral = await db.Referrals.FirstOrDefaultAsync(x => x.Id == id && x.Status == (int)BoundStatus.Completed);
            return referral == null ? null : new ReferralCompletedDto
            {
                CustomerId = referral.CustomerId,
                UserEntityId = referral.UserEntityId,
                CustomerName = $"{referral.Customer.FirstName} {referral.Customer.LastName}",
                CustomerLanguage = referral.Customer.PreferredLanguage,
                CustomerEmail = referral.Customer.Email
            };
        }
    }
}
