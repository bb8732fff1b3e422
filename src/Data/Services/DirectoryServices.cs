/*
 * Serves the directory side of the program: categories and their specialties, entities, entity
 * requests, location counts, notes and custom fields. An entity is a user account linked through a
 * UserEntity row to an admin and an owner, with its addresses and specialties. Each service uses
 * AppDbContext directly, and reads are scoped by the tenant, admin or owner ids the caller passes.
 * Several lists are projected in the query and paged through ToPageAsync, with CreatedAt converted
 * to the caller's timezone. Entity addresses arrive as a JSON string that SetAddresses turns into
 * address and specialty rows. CustomFieldService holds per-owner field definitions for customers
 * or entities, and SaveValues inserts or overwrites their values.
 */
using Data.Services.Contract;
using Data.Utility.Constants;
using Microsoft.EntityFrameworkCore;
using Models;
using Models.DB;
using Models.Dto;
using Models.Dto.CategoriesSpecialty;
using Models.Dto.CustomFields;
using Models.VM;
using Newtonsoft.Json;

namespace Data.Services
{
    public class CategoryService : ICategoryService
    {
        private readonly AppDbContext db;
        public CategoryService(AppDbContext db) => this.db = db;

        /// <summary>
        /// Counts categories created by either given id within the optional inclusive date range.
        /// TotalSpecialties counts the specialties of those categories, so the date range applies
        /// to the categories and not to their specialties.
        /// </summary>
        public async Task<object> GetKPIs(string adminId, string userIdOrParentId, DateTime? from = null, DateTime? to = null)
        {
            var categories = db.Categories.Where(x => (x.CreatedById == adminId || x.CreatedById == userIdOrParentId)
                && (from == null || x.CreatedAt >= from) && (to == null || x.CreatedAt <= to));
            return new
            {
                TotalCategories = await categories.CountAsync(),
                TotalSpecialties = await db.Specialties.CountAsync(s => categories.Any(c => c.Id == s.CategoryId))
            };
        }

        /// <summary>
        /// An unpaged list of the tenant's categories, sorted by name, each with its specialties.
        /// </summary>
        public async Task<object> GetAllVM(Guid tenantId) =>
            await db.Categories.Where(x => x.TenantId == tenantId).OrderBy(x => x.Name)
                .Select(x => new { x.Id, x.Name, x.Color, Specialties = x.Specialties.Select(s => new { s.Id, s.Name }).ToList() }).ToListAsync();

        /// <summary>
        /// Paged and newest first. Specialties are gathered in the query projection, and the page
        /// mapping only converts CreatedAt.
        /// </summary>
        public async Task<object> GetAll(Guid tenantId, SearchPage page, string timezone) =>
            await db.Categories.Where(x => x.TenantId == tenantId && (string.IsNullOrEmpty(page.SearchTerm) || x.Name.ToLower().Contains(page.SearchTerm.ToLower())))
                .OrderByDescending(x => x.CreatedAt)
                .Select(x => new { x.Id, x.Name, x.Color, x.CreatedAt, Specialties = x.Specialties.Select(s => new { s.Id, s.Name }).ToList() })
                .ToPageAsync(page, x => new { x.Id, x.Name, x.Color, CreatedAt = x.CreatedAt.InZone(timezone), x.Specialties });

        public async Task<object> Get(int id, Guid tenantId) =>
            await db.Categories.Where(x => x.Id == id && x.TenantId == tenantId)
                .Select(x => new { x.Id, x.Name, x.Color, Specialties = x.Specialties.Select(s => new { s.Id, s.Name }).ToList() }).FirstOrDefaultAsync();

        /// <summary>
        /// A synchronous check that compares trimmed, lower-cased names within the tenant. It skips
        /// the category with the given id, so an update can keep its own name. For example, an
        /// existing "Dental" blocks " dental " under any other id.
        /// </summary>
        public void CheckDuplicate(Guid tenantId, string name, int id = 0)
        {
            if (db.Categories.Any(x => x.TenantId == tenantId && x.Id != id && x.Name.ToLower() == name.Trim().ToLower()))
                throw new InvalidOperationException($"Category {name} already exist");
        }

        public async Task<int> Add(CategoryDto dto, Guid tenantId, string userId)
        {
            // The name is trimmed, matching the form CheckDuplicate compares. The id read after
            // the save is the stored row's key.
            var category = new Category { Name = dto.Name.Trim(), Color = dto.Color, TenantId = tenantId, CreatedById = userId };
            db.Categories.Add(category);
            await db.SaveChangesAsync();
            return category.Id;
        }

        public async Task<bool> Update(CategoryDto dto, Guid tenantId)
        {
            var category = await db.Categories.FirstOrDefaultAsync(x => x.Id == dto.Id && x.TenantId == tenantId);
            if (category == null) return false;
            // The new name is trimmed, and the colour is copied as sent.
            category.Name = dto.Name.Trim();
            category.Color = dto.Color;
            await db.SaveChangesAsync();
            return true;
        }

        /// <summary>
        /// Throws an error naming every specialty in the list that any entity uses, each name once.
        /// It returns normally when none is in use.
        /// </summary>
        public async Task GetSpecialtiesToAllAssociatedEntities(int[] specialtyIds)
        {
            var used = await db.EntitySpecialties.Where(x => specialtyIds.Contains(x.SpecialtyId)).Select(x => x.Specialty.Name).Distinct().ToListAsync();
            if (used.Any())
                throw new InvalidOperationException($"Specialty {string.Join(", ", used)} is associated with entities");
        }

        public async Task<string> GetCategoryToAllAssociatedEntities(int id)
        {
            // Looks the category up by key. It throws if the category is missing or if any entity
            // row points at it; otherwise it returns the name.
            var category = await db.Categories.FindAsync(id) ?? throw new InvalidOperationException(ExceptionErrors.CategoryNotFound);
            if (await db.UserEntities.AnyAsync(x => x.CategoryId == id))
                throw new InvalidOperationException($"Category {category.Name} is associated with entities");
            return category.Name;
        }

        /// <summary>
        /// False when no category of this tenant matches. The specialties are removed together with
        /// the category in the same save.
        /// </summary>
        public async Task<bool> Delete(int id, Guid tenantId)
        {
            var category = await db.Categories.FirstOrDefaultAsync(x => x.Id == id && x.TenantId == tenantId);
            if (category == null) return false;
            db.Specialties.RemoveRange(category.Specialties);
            db.Categories.Remove(category);
            return await db.SaveChangesAsync() > 0;
        }
    }

    public class SpecialtyService : ISpecialtyService
    {
        private readonly AppDbContext db;
        public SpecialtyService(AppDbContext db) => this.db = db;

        public async Task AddRange(IEnumerable<SpecialtyVM> specialties, int categoryId, string adminId)
        {
            // Every specialty is stored under the category with a single save, its name exactly as
            // sent.
            db.Specialties.AddRange(specialties.Select(x => new Specialty { CategoryId = categoryId, Name = x.Name, AdminId = adminId }));
            await db.SaveChangesAsync();
        }

        /// <summary>
        /// Filters by admin as well as by category, so specialties added by another admin are left
        /// out.
        /// </summary>
        public async Task<IEnumerable<Specialty>> GetAllByCategoryId(int categoryId, string adminId) =>
            await db.Specialties.Where(x => x.CategoryId == categoryId && x.AdminId == adminId).ToListAsync();

        public async Task<bool> Delete(long specialtyId, int categoryId, string adminId)
        {
            // Id, category and admin must all match; otherwise the result is false.
            var specialty = await db.Specialties.FirstOrDefaultAsync(x => x.Id == specialtyId && x.CategoryId == categoryId && x.AdminId == adminId);
            if (specialty == null) return false;
            db.Specialties.Remove(specialty);
            return await db.SaveChangesAsync() > 0;
        }
    }

    public class EntityService : IEntityService
    {
        private readonly AppDbContext db;
        public EntityService(AppDbContext db) => this.db = db;

        /// <summary>
        /// EntityType 1 reads as "Service Provider"; any other value reads as the LocalService enum
        /// name.
        /// </summary>
        private static string TypeName(int entityType) => entityType == 1 ? "Service Provider" : EntityTypes.LocalService.ToString();

        /// <summary>
        /// A row is visible to a user who is either its admin or its owner. from and to are
        /// inclusive and skipped when null. GetKPIs, GetMapKPIs, GetAllForDDL and
        /// GetEntitiesIdsByOwnerIds start from this query.
        /// </summary>
        private IQueryable<UserEntity> Visible(string userId, DateTime? from, DateTime? to) =>
            db.UserEntities.Where(x => (x.AdminId == userId || x.OwnerId == userId) && (from == null || x.CreatedAt >= from) && (to == null || x.CreatedAt <= to));

        public object GetKPIs(int entityType, string userId, DateTime? from = null, DateTime? to = null)
        {
            // Runs synchronously, grouping the linked users' statuses in a single query.
            var counts = Visible(userId, from, to).Where(x => x.EntityType == entityType)
                .GroupBy(x => x.Entity.Status).Select(x => new { Status = x.Key, Count = x.Count() }).ToList();
            int Of(UserStatus status) => counts.Where(x => x.Status == (int)status).Sum(x => x.Count);
            // Total sums every group, so statuses outside the four named ones count only toward
            // Total. Invited counts Non_Verified users.
            return new { Total = counts.Sum(x => x.Count), Active = Of(UserStatus.Active), Invited = Of(UserStatus.Non_Verified), Pending = Of(UserStatus.Pending), Disabled = Of(UserStatus.disabled) };
        }

        /// <summary>
        /// Three separate counts over the same visible rows. Locations counts the addresses of
        /// every visible entity, whatever its type.
        /// </summary>
        public async Task<object> GetMapKPIs(string userId, DateTime? from = null, DateTime? to = null)
        {
            var entities = Visible(userId, from, to);
            return new
            {
                ServiceProviders = await entities.CountAsync(x => x.EntityType == (int)EntityTypes.ServiceProvider),
                LocalServices = await entities.CountAsync(x => x.EntityType == (int)EntityTypes.LocalService),
                Locations = await entities.SelectMany(x => x.EntityAddresses).CountAsync()
            };
        }

        /// <summary>
        /// isEntity true lists local services and false lists service providers, sorted by first
        /// name, each with its addresses.
        /// </summary>
        public object GetAllForDDL(string userId, bool isEntity) =>
            Visible(userId, null, null).Where(x => x.EntityType == (int)(isEntity ? EntityTypes.LocalService : EntityTypes.ServiceProvider))
                .OrderBy(x => x.Entity.FirstName)
                .Select(x => new { Id = x.EntityId, Name = x.Entity.FirstName + " " + x.Entity.LastName, x.EntityType, Addresses = x.EntityAddresses.Select(a => new { a.Id, a.AddressLine1 }).ToList() })
                .ToList();

        /// <summary>
        /// Requires both admin and owner to match, and returns service providers only.
        /// </summary>
        public object GetSPDDLForEntity(string adminId, string userIdOrParentId) =>
            db.UserEntities.Where(x => x.AdminId == adminId && x.OwnerId == userIdOrParentId && x.EntityType == (int)EntityTypes.ServiceProvider)
                .Select(x => new { Id = x.EntityId, Name = x.Entity.FirstName + " " + x.Entity.LastName }).ToList();

        public async Task<EntityDetailDto> GetAllDetailsByEntityId(string entityId, string adminId)
        {
            // Null when there is no row. Addresses are loaded by a second query through
            // GetAllUserAddresses.
            var row = await db.UserEntities.FirstOrDefaultAsync(x => x.EntityId == entityId && x.AdminId == adminId);
            return row == null ? null : new EntityDetailDto
            {
                Id = row.Id,
                EntityId = row.EntityId,
                FirstName = row.Entity.FirstName,
                LastName = row.Entity.LastName,
                Email = row.Entity.Email,
                Phone = row.Phone,
                ProfileImage = row.Entity.ProfileImage,
                ColorCode = row.ColorCode,
                EntityType = row.EntityType,
                Status = row.Entity.Status,
                CategoryId = row.CategoryId,
                CategoryName = row.Category.Name,
                Addresses = await GetAllUserAddresses(row.Id)
            };
        }

        // A map narrows the list by search term, category, type and a latitude/longitude box.
        public async Task<object> MapListing(string userId, bool isEntityRole, string userIdOrParentId, MapSearchPage search) =>
            await db.UserEntities.Where(x => isEntityRole ? x.OwnerId == userIdOrParentId : x.AdminId == userId)
                .Where(x => string.IsNullOrEmpty(search.SearchTerm) || (x.Entity.FirstName + " " + x.Entity.LastName).ToLower().Contains(search.SearchTerm.ToLower()))
                .Where(x => search.CategoryId == null || x.CategoryId == search.CategoryId)
                .Where(x => search.EntityType == null || x.EntityType == search.EntityType)
                .Where(x => search.MinLatitude == null || x.EntityAddresses.Any(a => a.Latitude >= search.MinLatitude && a.Latitude <= search.MaxLatitude
                    && a.Longitude >= search.MinLongitude && a.Longitude <= search.MaxLongitude))
                .Select(x => new
                {
                    Id = x.EntityId,
                    Name = x.Entity.FirstName + " " + x.Entity.LastName,
                    x.EntityType,
                    x.ColorCode,
                    CategoryName = x.Category.Name,
                    Addresses = x.EntityAddresses.Select(a => new { a.Id, a.AddressLine1, a.Latitude, a.Longitude, a.Index }).ToList()
                }).ToListAsync();

        /// <summary>
        /// isAssigned narrows the list to rows owned by userIdOrParentId. An entityType of 0 and a
        /// null status skip those filters. The term is matched, lower-cased, against first name,
        /// last name and email joined with spaces.
        /// </summary>
        public async Task<object> TableListing(string adminId, string timezone, bool isAssigned, string userIdOrParentId, SearchPage page, int entityType, UserStatus? status) =>
            await db.UserEntities.Where(x => x.AdminId == adminId && (!isAssigned || x.OwnerId == userIdOrParentId)
                    && (entityType == 0 || x.EntityType == entityType) && (status == null || x.Entity.Status == (int)status))
                .Where(x => string.IsNullOrEmpty(page.SearchTerm) || (x.Entity.FirstName + " " + x.Entity.LastName + " " + x.Entity.Email).ToLower().Contains(page.SearchTerm.ToLower()))
                .OrderByDescending(x => x.CreatedAt)
                .Select(x => new { Id = x.EntityId, x.Entity.FirstName, x.Entity.LastName, x.Entity.Email, x.Phone, x.EntityType, x.Entity.Status, CategoryName = x.Category.Name, x.ColorCode, x.CreatedAt })
                .ToPageAsync(page, x => x with { CreatedAt = x.CreatedAt.InZone(timezone) });

        /// <summary>
        /// The linked user id for a row id, or null when there is no such row.
        /// </summary>
        public string GetUserEntityIdById(long userEntityId) => db.UserEntities.Where(x => x.Id == userEntityId).Select(x => x.EntityId).FirstOrDefault();

        public async Task<long> Add(EntityVM vm, string entityAddresses, string ownerId, string newUserId, string createdById)
        {
            // newUserId must name a stored user, because the new row takes that user's admin id
            // and tenant id. A user without a tenant gives Guid.Empty.
            var user = await db.Users.FindAsync(newUserId);
            var row = new UserEntity
            {
                EntityId = newUserId,
                AdminId = user.AdminId,
                OwnerId = ownerId,
                TenantId = user.TenantId ?? Guid.Empty,
                EntityType = vm.EntityType,
                CategoryId = vm.CategoryId,
                Phone = vm.Phone,
                ColorCode = vm.ColorCode,
                CreatedById = createdById
            };
            // Addresses and specialties are attached before the single save, so they are stored
            // together with the row.
            SetAddresses(row, entityAddresses);
            db.UserEntities.Add(row);
            await db.SaveChangesAsync();
            return row.Id;
        }

        private static void SetAddresses(UserEntity row, string entityAddresses)
        {
            // Null or empty JSON yields no addresses. Each specialty id becomes one
            // EntitySpecialty linked to both the address and the row. For example, two addresses
            // with specialty ids [3] and [3, 4] give three EntitySpecialty rows.
            foreach (var vm in JsonConvert.DeserializeObject<UserAddressVM[]>(entityAddresses ?? "") ?? Array.Empty<UserAddressVM>())
            {
                var address = new EntityAddress { AddressLine1 = vm.AddressLine1, Latitude = vm.Latitude, Longitude = vm.Longitude, Index = vm.Index };
                foreach (var specialtyId in vm.SpecialtyIds ?? new List<int>())
                {
                    var specialty = new EntitySpecialty { SpecialtyId = specialtyId };
                    address.Specialties.Add(specialty);
                    row.EntitySpecialties.Add(specialty);
                }
                row.EntityAddresses.Add(address);
            }
        }

        // Addresses are rewritten only when the form sends them.
        public async Task<(bool, string)> Update(EntityVM vm, string entityAddresses, string adminId, string userId)
        {
            // The row is found by its linked user id and admin. If none matches, the method
            // returns false with the not-found message.
            var row = await db.UserEntities.FirstOrDefaultAsync(x => x.EntityId == userId && x.AdminId == adminId);
            if (row == null) return (false, ExceptionErrors.UserNotFound);
            row.EntityType = vm.EntityType;
            row.CategoryId = vm.CategoryId;
            row.Phone = vm.Phone;
            row.ColorCode = vm.ColorCode;
            if (!string.IsNullOrEmpty(entityAddresses))
            {
                // The old specialty and address rows are removed and the collections replaced
                // before rebuilding, so one save deletes the old set and inserts the new one.
                db.EntitySpecialties.RemoveRange(row.EntitySpecialties);
                db.EntityAddresses.RemoveRange(row.EntityAddresses);
                row.EntitySpecialties = new List<EntitySpecialty>();
                row.EntityAddresses = new List<EntityAddress>();
                SetAddresses(row, entityAddresses);
            }
            await db.SaveChangesAsync();
            // On success the string is the type's display name for the caller's message.
            return (true, TypeName(row.EntityType));
        }

        /// <summary>
        /// Throws when no row of this admin matches, so Delete and ChangeStatus need no null check
        /// of their own.
        /// </summary>
        private async Task<UserEntity> Owned(string entityId, string adminId) =>
            await db.UserEntities.FirstOrDefaultAsync(x => x.EntityId == entityId && x.AdminId == adminId)
                ?? throw new InvalidOperationException("Entity not found");

        /// <summary>
        /// Removes the linked user account as well as the row, in one save, and returns the type
        /// name.
        /// </summary>
        public async Task<string> Delete(string entityId, string adminId)
        {
            var row = await Owned(entityId, adminId);
            db.Users.Remove(row.Entity);
            db.UserEntities.Remove(row);
            await db.SaveChangesAsync();
            return TypeName(row.EntityType);
        }

        /// <summary>
        /// The status is set on the linked user, not on the UserEntity row.
        /// </summary>
        public async Task<string> ChangeStatus(string entityId, string adminId, int status)
        {
            var row = await Owned(entityId, adminId);
            row.Entity.Status = status;
            await db.SaveChangesAsync();
            return TypeName(row.EntityType);
        }

        /// <summary>
        /// A null adminId skips the admin filter.
        /// </summary>
        public async Task<EntityBasicDto> GetEntityBasicDetailsById(string entityId, string adminId = null)
        {
            var row = await db.UserEntities.FirstOrDefaultAsync(x => x.EntityId == entityId && (adminId == null || x.AdminId == adminId));
            return row == null ? null : new EntityBasicDto
            {
                Id = row.Id,
                EntityId = row.EntityId,
                EntityType = row.EntityType,
                Phone = row.Phone,
                Entity = row.Entity,
                EntityAddresses = await GetAllUserAddresses(row.Id)
            };
        }

        /// <summary>
        /// Returns the same list as GetAllUserAddresses.
        /// </summary>
        public Task<List<EntityAddressDto>> GetEntityAddressesNSpecialities(long userEntityId) => GetAllUserAddresses(userEntityId);

        /// <summary>
        /// Sorted by Index. Each address lists the names of its specialties.
        /// </summary>
        public Task<List<EntityAddressDto>> GetAllUserAddresses(long userEntityId) =>
            db.EntityAddresses.Where(x => x.UserEntityId == userEntityId).OrderBy(x => x.Index)
                .Select(x => new EntityAddressDto { Id = x.Id, AddressLine1 = x.AddressLine1, Latitude = x.Latitude, Longitude = x.Longitude, Index = x.Index, Specialties = x.Specialties.Select(s => s.Specialty.Name).ToList() })
                .ToListAsync();

        /// <summary>
        /// True only when the user is linked to an entity row under this admin.
        /// </summary>
        public bool IsExistEntity(string entityUserId, string adminId) => db.UserEntities.Any(x => x.EntityId == entityUserId && x.AdminId == adminId);

        /// <summary>
        /// The cast to long? lets FirstOrDefault give null when there is no row instead of 0.
        /// </summary>
        public long? GetUserEntityId(string entityUserId, string adminId) =>
            db.UserEntities.Where(x => x.EntityId == entityUserId && x.AdminId == adminId).Select(x => (long?)x.Id).FirstOrDefault();

        // A service provider is linked to the account that added it: an entity, or the admin.
        public async Task<string> GetLinkedEntityNameForSP(string entityUserId) =>
            await db.UserEntities.Where(x => x.EntityId == entityUserId)
                .Join(db.Users, x => x.OwnerId, u => u.Id, (x, u) => u.FirstName + " " + u.LastName).FirstOrDefaultAsync() ?? string.Empty;

        /// <summary>
        /// The colour of the first matching row, or null.
        /// </summary>
        public Task<string> GetColorCodeForEntity(string userId) =>
            db.UserEntities.Where(x => x.EntityId == userId).Select(x => x.ColorCode).FirstOrDefaultAsync();

        /// <summary>
        /// Ids of the entities the user admins or owns, with no date limit.
        /// </summary>
        public Task<List<string>> GetEntitiesIdsByOwnerIds(string ownerId) =>
            Visible(ownerId, null, null).Select(x => x.EntityId).ToListAsync();

        // The entity half of a profile edit: its last name and phone.
        public async Task UpdateProfile(ProfileVM vm, string userId)
        {
            // userId must name a stored user. The last name is always overwritten, while the phone
            // changes only when it is sent non-empty and an entity row exists.
            var user = await db.Users.FindAsync(userId);
            user.LastName = vm.LastName;
            var row = await db.UserEntities.FirstOrDefaultAsync(x => x.EntityId == userId);
            if (row != null && !string.IsNullOrEmpty(vm.Phone)) row.Phone = vm.Phone;
            await db.SaveChangesAsync();
        }

        /// <summary>
        /// Null ids return an empty list without querying.
        /// </summary>
        public async Task<IEnumerable<UserEntity>> GetEntitiesByIds(string[] ids) =>
            ids == null ? new List<UserEntity>() : await db.UserEntities.Where(x => ids.Contains(x.EntityId)).ToListAsync();
    }

    public class EntityRequestService : IEntityRequestService
    {
        private readonly AppDbContext db;
        public EntityRequestService(AppDbContext db) => this.db = db;

        public async Task<RequestDto> Get(long requestId)
        {
            var request = await db.EntityRequests.FindAsync(requestId);
            // Null when there is no request. A NoteDto wrapper is created only for a note that is
            // present.
            return request == null ? null : new RequestDto
            {
                UserEntityId = request.UserEntityId,
                Notes = request.Note == null ? null : new NoteDto { Note = request.Note },
                RejectionNotes = request.RejectionNote == null ? null : new NoteDto { Note = request.RejectionNote }
            };
        }

        // An entity counts the requests it made; an admin those addressed to it.
        public int GetTotalPendingRequest(string ownerId, bool isEntity) =>
            db.EntityRequests.Count(x => x.Status == (int)RequestApprovalStatus.Pending && (isEntity ? x.RequestedById == ownerId : x.AdminId == ownerId));
    }

    public class EntityLocationService : IEntityLocationService
    {
        private readonly AppDbContext db;
        public EntityLocationService(AppDbContext db) => this.db = db;

        /// <summary>
        /// Addresses are joined to their entity rows so they can be filtered by tenant and admin,
        /// with the date range on the address's CreatedAt. One grouped query by type is then summed
        /// in memory, and types other than the two named count only in TotalLocations.
        /// </summary>
        public async Task<object> GetKPIs(Guid tenantId, string adminId, DateTime? from = null, DateTime? to = null)
        {
            var counts = await db.EntityAddresses
                .Join(db.UserEntities, a => a.UserEntityId, e => e.Id, (a, e) => new { a.CreatedAt, e.TenantId, e.AdminId, e.EntityType })
                .Where(x => x.TenantId == tenantId && x.AdminId == adminId && (from == null || x.CreatedAt >= from) && (to == null || x.CreatedAt <= to))
                .GroupBy(x => x.EntityType).Select(x => new { EntityType = x.Key, Count = x.Count() }).ToListAsync();
            return new
            {
                TotalLocations = counts.Sum(x => x.Count),
                ServiceProviderLocations = counts.Where(x => x.EntityType == (int)EntityTypes.ServiceProvider).Sum(x => x.Count),
                LocalServiceLocations = counts.Where(x => x.EntityType == (int)EntityTypes.LocalService).Sum(x => x.Count)
            };
        }
    }

    public class NotesService : INotesService
    {
        private readonly AppDbContext db;
        public NotesService(AppDbContext db) => this.db = db;

        public async Task<bool> AddNotes(NotesEntityVM vm, string ownerId, long userEntityId, string authorId)
        {
            // An entity note records both the row id and the linked user id. Returns true when the
            // save wrote a row.
            db.Notes.Add(new Note { OwnerId = ownerId, AuthorId = authorId, UserEntityId = userEntityId, EntityUserId = vm.EntityId, NoteType = vm.NoteType, Text = vm.Note });
            return await db.SaveChangesAsync() > 0;
        }

        public async Task<bool> AddNotes(NotesCustomerVM vm, string ownerId, string authorId)
        {
            // A customer note is keyed by the customer id, with no entity fields set.
            db.Notes.Add(new Note { OwnerId = ownerId, AuthorId = authorId, CustomerId = vm.CustomerId, NoteType = vm.NoteType, Text = vm.Note });
            return await db.SaveChangesAsync() > 0;
        }

        /// <summary>
        /// Shared by both note lists: newest first, with the author's first and last name joined by
        /// a space.
        /// </summary>
        private static Task<PagedResult> Page(IQueryable<Note> notes, SearchPage page, string timezone) =>
            notes.OrderByDescending(x => x.CreatedAt)
                .Select(x => new { x.Id, Note = x.Text, x.NoteType, x.CreatedAt, AuthorName = x.Author.FirstName + " " + x.Author.LastName })
                .ToPageAsync(page, x => x with { CreatedAt = x.CreatedAt.InZone(timezone) });

        // Public notes on an entity are shown whoever wrote them; private ones only to their owner.
        public async Task<object> GetAllNotesByEntityId(string entityUserId, string ownerId, int noteType, SearchPage page, string timezone) =>
            await Page(db.Notes.Where(x => x.EntityUserId == entityUserId && x.NoteType == noteType && (noteType == (int)NoteType.Public || x.OwnerId == ownerId)), page, timezone);

        // Admins see every owner's notes on the customer.
        public async Task<object> GetAllNotesByCustomerId(Guid customerId, string ownerId, int noteType, bool isAdmin, SearchPage page, string timezone) =>
            await Page(db.Notes.Where(x => x.CustomerId == customerId && x.NoteType == noteType && (isAdmin || x.OwnerId == ownerId)), page, timezone);
    }

    public class CustomFieldService : ICustomFieldService
    {
        /// <summary>
        /// TargetType values used in this class. CustomerService filters custom fields with the
        /// same value, 1.
        /// </summary>
        private const int CustomerTarget = 1, EntityTarget = 2;
        private readonly AppDbContext db;
        public CustomFieldService(AppDbContext db) => this.db = db;

        /// <summary>
        /// The base query for every read in this class: fields of one owner and one target type.
        /// </summary>
        private IQueryable<CustomField> Of(string ownerId, int targetType) =>
            db.CustomFields.Where(x => x.OwnerId == ownerId && x.TargetType == targetType);

        /// <summary>
        /// Only fields that are both active and flagged for display, sorted by id.
        /// </summary>
        public async Task<object> GetCustomFieldForTableDisplayField(string ownerId, int targetType) =>
            await Of(ownerId, targetType).Where(x => x.IsActive && x.IsDisplay).OrderBy(x => x.Id).Select(x => new { x.Id, x.Name }).ToListAsync();

        /// <summary>
        /// Sets the display flag of every field of this owner and target, so ids left out are
        /// turned off and ids of other owners' fields have no effect. An empty array hides all of
        /// them.
        /// </summary>
        public async Task<bool> AddDisplayFieldsCustomFields(string ownerId, int targetType, CustomFieldTableDisplayFieldsDto[] dto)
        {
            var ids = dto.Select(x => x.Id).ToList();
            foreach (var field in await Of(ownerId, targetType).ToListAsync())
                field.IsDisplay = ids.Contains(field.Id);
            await db.SaveChangesAsync();
            return true;
        }

        /// <summary>
        /// One row per active field, sorted by id. Value is the stored value for the customer when
        /// customerId is given, otherwise for the entity user id, and null when nothing has been
        /// saved.
        /// </summary>
        private async Task<object> WithValues(string ownerId, int targetType, Guid? customerId, string entityUserId) =>
            await Of(ownerId, targetType).Where(x => x.IsActive).OrderBy(x => x.Id)
                .Select(x => new
                {
                    x.Id,
                    x.Name,
                    x.IsRequired,
                    Value = db.CustomFieldValues.Where(v => v.CustomFieldId == x.Id && (customerId != null ? v.CustomerId == customerId : v.EntityUserId == entityUserId)).Select(v => v.Value).FirstOrDefault()
                }).ToListAsync();

        /// <summary>
        /// The owner is read from the customer, so the fields listed are those defined by that
        /// customer's owner.
        /// </summary>
        public async Task<object> GetAllCustomerFieldWithValues(Guid customerId) =>
            await WithValues(await db.Customers.Where(x => x.Id == customerId).Select(x => x.OwnerId).FirstOrDefaultAsync(), CustomerTarget, customerId, null);

        /// <summary>
        /// For an entity, the field definitions are those of its admin.
        /// </summary>
        public async Task<object> GetAllEntityFieldWithValues(string entityUserId) =>
            await WithValues(await db.UserEntities.Where(x => x.EntityId == entityUserId).Select(x => x.AdminId).FirstOrDefaultAsync(), EntityTarget, null, entityUserId);

        private async Task<bool> SaveValues(IEnumerable<CustomFieldInputVM> inputs, Guid? customerId, string entityUserId)
        {
            foreach (var input in inputs)
            {
                // Looks up one stored value per input by field and by customer or entity. It adds
                // a new row when none is found and overwrites the value otherwise, then saves once
                // after the loop.
                var value = await db.CustomFieldValues.FirstOrDefaultAsync(v => v.CustomFieldId == input.CustomFieldId && v.CustomerId == customerId && v.EntityUserId == entityUserId);
                if (value == null) db.CustomFieldValues.Add(new CustomFieldValue { CustomFieldId = input.CustomFieldId, CustomerId = customerId, EntityUserId = entityUserId, Value = input.Value });
                else value.Value = input.Value;
            }
            await db.SaveChangesAsync();
            return true;
        }

        /// <summary>
        /// Add and Update share SaveValues, so either one inserts or overwrites as needed.
        /// </summary>
        public Task<bool> AddCustomFieldInputsForCustomer(IEnumerable<CustomFieldInputVM> inputs, Guid customerId) => SaveValues(inputs, customerId, null);
        public Task<bool> UpdateCustomFieldInputsForCustomer(IEnumerable<CustomFieldInputVM> inputs, Guid customerId) => SaveValues(inputs, customerId, null);
        public Task<bool> AddCustomFieldInputsForEntity(IEnumerable<CustomFieldInputVM> inputs, string entityUserId) => SaveValues(inputs, null, entityUserId);
        public Task<bool> UpdateCustomFieldInputsForEntity(IEnumerable<CustomFieldInputVM> inputs, string entityUserId) => SaveValues(inputs, null, entityUserId);

        public async Task<object> GetAll(string ownerId, int targetType) =>
            await Of(ownerId, targetType).Where(x => x.IsActive).OrderBy(x => x.Id).Select(x => new { x.Id, x.Name, x.IsRequired }).ToListAsync();

        public void CheckDuplicate(string name, int targetType, string ownerId, long excludeId = 0)
        {
            // Compares trimmed, lower-cased names within one owner and target, skipping excludeId
            // so a field can keep its own name.
            if (Of(ownerId, targetType).Any(x => x.Id != excludeId && x.Name.ToLower() == name.Trim().ToLower()))
                throw new InvalidOperationException($"Custom field {name} already exist");
        }

        public async Task<bool> Add(CustomFieldVM vm, string ownerId)
        {
            // The name is trimmed. IsActive and IsDisplay keep the entity's defaults.
            db.CustomFields.Add(new CustomField { OwnerId = ownerId, Name = vm.Name.Trim(), TargetType = vm.TargetType, IsRequired = vm.IsRequired });
            return await db.SaveChangesAsync() > 0;
        }

        /// <summary>
        /// Null both for a missing field and for one of another owner.
        /// </summary>
        private Task<CustomField> Owned(long id, string ownerId) => db.CustomFields.FirstOrDefaultAsync(x => x.Id == id && x.OwnerId == ownerId);

        public async Task<bool> Update(string name, bool isRequired, long id, string ownerId)
        {
            var field = await Owned(id, ownerId);
            if (field == null) return false;
            field.Name = name.Trim();
            field.IsRequired = isRequired;
            await db.SaveChangesAsync();
            return true;
        }

        public async Task<bool> Delete(long id, string ownerId, bool forcefully)
        {
            var field = await Owned(id, ownerId);
            if (field == null) return false;
            var values = db.CustomFieldValues.Where(x => x.CustomFieldId == id);
            // Without forcefully, a field that has any stored value throws. With it, those values
            // are removed in the same save as the field.
            if (!forcefully && await values.AnyAsync())
                throw new InvalidOperationException($"Custom field {field.Name} has values; delete it forcefully to remove them too");
            db.CustomFieldValues.RemoveRange(values);
            db.CustomFields.Remove(field);
            return await db.SaveChangesAsync() > 0;
        }

        public async Task<object> GetAllForListing(string ownerId, int targetType) =>
            await Of(ownerId, targetType).OrderBy(x => x.Id).Select(x => new { x.Id, x.Name, x.IsRequired, x.IsActive, x.IsDisplay }).ToListAsync();

        public async Task<bool> MakeActive(CustomFieldActiveVM vm, string ownerId)
        {
            var field = await Owned(vm.Id, ownerId);
            if (field == null) return false;
            // Changes only the active flag; the display flag is left as it is.
            field.IsActive = vm.IsActive;
            await db.SaveChangesAsync();
            return true;
        }
    }
}
