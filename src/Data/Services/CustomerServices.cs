/*
 * Reads and writes customers, their trail entries and tenant surveys through one AppDbContext per
 * service. CustomerService scopes its reads and writes by owner id. Its two paged lists share the
 * Search query, and Add and Update share the Copy step. TrailService stores trail rows and checks
 * that a customer belongs to an owner. SurveyService keeps survey templates with their questions
 * and records customer answers sent with a token. ReadToken unescapes, decrypts and deserialises
 * that token into tenant, customer and user entity ids, and the same token lets GetAll list a
 * tenant's surveys without a signed-in tenant id. Paged lists go through ToPageAsync, with
 * CreatedAt passed through InZone for the caller's timezone.
 */
using Data.Services.Contract;
using Data.Utility.Constants;
using Data.Utility.Helpers;
using Microsoft.EntityFrameworkCore;
using Models;
using Models.DB;
using Models.DB.Customers;
using Models.Dto.Clients;
using Models.Dto.Surveys;
using Models.VM;
using Newtonsoft.Json;

namespace Data.Services
{
    /// <summary>
    /// Customer reads and writes, each limited to the given owner except where Get is called
    /// without one.
    /// </summary>
    public class CustomerService : ICustomerService
    {
        private readonly AppDbContext db;
        public CustomerService(AppDbContext db) => this.db = db;

        /// <summary>
        /// A null ownerId skips the owner filter, so a customer is then found by id alone. The
        /// result is null when no row matches. The DTO is projected in the query, so only the
        /// listed columns are read.
        /// </summary>
        public Task<CustomerDto> Get(Guid id, string ownerId = null) =>
            db.Customers.Where(x => x.Id == id && (ownerId == null || x.OwnerId == ownerId))
                .Select(x => new CustomerDto { Id = x.Id, FirstName = x.FirstName, MiddleName = x.MiddleName, LastName = x.LastName, Email = x.Email, Phone = x.Phone, Gender = x.Gender, PreferredLanguage = x.PreferredLanguage, Address = x.Address })
                .FirstOrDefaultAsync();

        /// <summary>
        /// from and to are inclusive bounds, and each is skipped when null. Gender counts come from
        /// one grouped query. TotalCustomers sums those groups, so it includes customers whose
        /// gender is none of the three named values.
        /// </summary>
        public async Task<object> GetCustomerKPIs(string ownerId, DateTime? from = null, DateTime? to = null)
        {
            var customers = db.Customers.Where(x => x.OwnerId == ownerId && (from == null || x.CreatedAt >= from) && (to == null || x.CreatedAt <= to));
            var genders = await customers.GroupBy(x => x.Gender).Select(x => new { Gender = x.Key, Count = x.Count() }).ToListAsync();
            // Of looks up a group in the list already loaded, and a gender with no group sums to
            // 0. For example, groups with counts 4 and 3 give TotalCustomers 7, while a third
            // gender with no rows gives 0.
            int Of(Gender gender) => genders.Where(x => x.Gender == (int)gender).Sum(x => x.Count);
            // Referred counts the customers in range that have at least one referral row, each
            // customer once however many referrals it has. It is a second query, separate from the
            // grouped one.
            return new
            {
                TotalCustomers = genders.Sum(x => x.Count),
                Referred = await customers.CountAsync(c => db.Referrals.Any(r => r.CustomerId == c.Id)),
                Male = Of(Gender.Male),
                Female = Of(Gender.Female),
                Other = Of(Gender.Other)
            };
        }

        // The customer with its history, newest first.
        public async Task<object> Details(Guid id)
        {
            // Get runs without an ownerId, so the customer is read by id alone. Customer is null
            // when no row matches, yet the trails are still queried and may be an empty list.
            var customer = await Get(id);
            // Trails carry only the listed columns and are sorted newest first in the query.
            var trails = await db.Trails.Where(x => x.CustomerId == id).OrderByDescending(x => x.CreatedAt)
                .Select(x => new { x.Id, x.Title, x.Comments, x.Notes, x.Type, x.Status, x.CreatedAt }).ToListAsync();
            return new { Customer = customer, Trails = trails };
        }

        private IQueryable<Customer> Search(string ownerId, SearchPage page)
        {
            // The term is lower-cased once, and a null term turns off all text matching. A name
            // matches against first and last name joined by one space, so "ann smi" finds "Ann
            // Smith". Email is compared lower-cased, but phone is compared exactly as typed.
            var term = page.SearchTerm?.ToLower();
            var customers = db.Customers.Where(x => x.OwnerId == ownerId && (term == null
                || (x.FirstName + " " + x.LastName).ToLower().Contains(term) || x.Email.ToLower().Contains(term) || x.Phone.Contains(term)));
            // FilterBy 2 lists the oldest first; any other value the newest.
            return page.FilterBy == 2 ? customers.OrderBy(x => x.CreatedAt) : customers.OrderByDescending(x => x.CreatedAt);
        }

        /// <summary>
        /// Projects the row in the query and pages it. Only after paging is each row's CreatedAt
        /// converted to the caller's timezone, using a copy of the row made with a with expression.
        /// </summary>
        public async Task<object> GetAll(string ownerId, SearchPage page, string timezone) =>
            await Search(ownerId, page)
                .Select(x => new { x.Id, x.FirstName, x.MiddleName, x.LastName, x.Email, x.Phone, x.Gender, x.PreferredLanguage, x.CreatedAt })
                .ToPageAsync(page, x => x with { CreatedAt = x.CreatedAt.InZone(timezone) });

        // Adds a column for each active custom field the owner chose to display.
        public async Task<object> GetAllWithCustomField(string ownerId, SearchPage page, string timezone) =>
            await Search(ownerId, page)
                .Select(x => new
                {
                    x.Id, x.FirstName, x.MiddleName, x.LastName, x.Email, x.Phone, x.Gender, x.CreatedAt,
                    CustomFields = db.CustomFields.Where(f => f.OwnerId == ownerId && f.TargetType == 1 && f.IsActive && f.IsDisplay).OrderBy(f => f.Id)
                        .Select(f => new { f.Id, f.Name, Value = db.CustomFieldValues.Where(v => v.CustomFieldId == f.Id && v.CustomerId == x.Id).Select(v => v.Value).FirstOrDefault() }).ToList()
                })
                .ToPageAsync(page, x => x with { CreatedAt = x.CreatedAt.InZone(timezone) });

        /// <summary>
        /// Owner and creator come from the arguments, not from the view model. The Id is read after
        /// SaveChangesAsync so that it holds the key of the stored row.
        /// </summary>
        public async Task<Guid> Add(CustomerVM vm, string ownerId, string createdById)
        {
            var customer = new Customer { OwnerId = ownerId, CreatedById = createdById };
            Copy(vm, customer);
            db.Customers.Add(customer);
            await db.SaveChangesAsync();
            return customer.Id;
        }

        /// <summary>
        /// Shared by Add and Update. Every listed field is overwritten from the view model, nulls
        /// included, so an update that leaves out a field clears it.
        /// </summary>
        private static void Copy(CustomerVM vm, Customer customer)
        {
            customer.FirstName = vm.FirstName;
            customer.MiddleName = vm.MiddleName;
            customer.LastName = vm.LastName;
            customer.Email = vm.Email;
            customer.Phone = vm.Phone;
            // Gender is the one exception: a null in the model keeps the current value. On Add
            // that current value is the new entity's default.
            customer.Gender = vm.Gender ?? customer.Gender;
            customer.PreferredLanguage = vm.PreferredLanguage;
            customer.Address = vm.Address;
        }

        /// <summary>
        /// Only a customer of this owner is loaded, so an id that belongs to another owner gives
        /// false, the same as a missing one.
        /// </summary>
        public async Task<bool> Update(Guid id, CustomerVM vm, string ownerId)
        {
            var customer = await db.Customers.FirstOrDefaultAsync(x => x.Id == id && x.OwnerId == ownerId);
            if (customer == null) return false;
            Copy(vm, customer);
            await db.SaveChangesAsync();
            return true;
        }

        /// <summary>
        /// string.Empty means no customer of this owner was found. Otherwise the method returns the
        /// removed customer's name for the caller to show.
        /// </summary>
        public async Task<string> Delete(Guid id, string ownerId)
        {
            var customer = await db.Customers.FirstOrDefaultAsync(x => x.Id == id && x.OwnerId == ownerId);
            if (customer == null) return string.Empty;
            db.Customers.Remove(customer);
            await db.SaveChangesAsync();
            // Trim removes the gap left by an empty part. For example, first name "Ann" with a
            // null last name gives "Ann " and then "Ann".
            return $"{customer.FirstName} {customer.LastName}".Trim();
        }
    }

    /// <summary>
    /// Stores the trail entries that Details lists newest first.
    /// </summary>
    public class TrailService : ITrailService
    {
        private readonly AppDbContext db;
        public TrailService(AppDbContext db) => this.db = db;

        /// <summary>
        /// Saves the trail exactly as the caller built it, customer id included, with no ownership
        /// check of its own.
        /// </summary>
        public async Task Add(Trail trail)
        {
            db.Trails.Add(trail);
            await db.SaveChangesAsync();
        }

        /// <summary>
        /// A synchronous check that gives false both for a missing customer and for one that
        /// belongs to another owner.
        /// </summary>
        public bool CheckCustomer(Guid customerId, string ownerId) => db.Customers.Any(x => x.Id == customerId && x.OwnerId == ownerId);
    }

    /// <summary>
    /// Survey templates per tenant, plus the customers' answers to them.
    /// </summary>
    public class SurveyService : ISurveyService
    {
        private readonly AppDbContext db;
        public SurveyService(AppDbContext db) => this.db = db;

        /// <summary>
        /// Seeds one survey with three questions only when the tenant has no survey yet. Calling it
        /// again therefore adds nothing.
        /// </summary>
        public async Task AddDefaultSurveyQuestions(Guid tenantId)
        {
            if (await db.Surveys.AnyAsync(x => x.TenantId == tenantId)) return;
            db.Surveys.Add(new Survey
            {
                TenantId = tenantId,
                SurveyType = 1,
                Title = "Customer satisfaction",
                Questions = new List<SurveyQuestion>
                {
                    new() { Question = "How satisfied are you with the service you received?", QuestionType = 1 },
                    new() { Question = "How likely are you to recommend this service to a friend?", QuestionType = 1 },
                    new() { Question = "Is there anything else you would like to tell us?", QuestionType = 2 }
                }
            });
            await db.SaveChangesAsync();
        }

        /// <summary>
        /// Questions come out in ascending id order. CreatedAt is converted to the caller's
        /// timezone.
        /// </summary>
        private static SurveyDto ToDto(Survey x, string timezone) => new()
        {
            Id = x.Id,
            Title = x.Title,
            SurveyType = x.SurveyType,
            CreatedAt = x.CreatedAt.InZone(timezone),
            Questions = x.Questions.OrderBy(q => q.Id).Select(q => new SurveyQuestionDto { Id = q.Id, Question = q.Question, QuestionType = q.QuestionType }).ToList()
        };

        /// <summary>
        /// Undoes the link encoding in three steps: URL-unescape, decrypt, then JSON into the token
        /// model. Each step can throw, and each caller catches the failures in its own way.
        /// </summary>
        private static CustomerSurveyTokenVM ReadToken(string token) =>
            JsonConvert.DeserializeObject<CustomerSurveyTokenVM>(EncryptionHelper.Decrypt(Uri.UnescapeDataString(token)));

        // A signed-in caller passes its tenant id; an anonymous one the token of its survey e-mail.
        public async Task<object> GetAll(int surveyType, object tenantIdOrToken, string timezone)
        {
            // tenantId keeps this initial value when the argument is neither a Guid nor a
            // non-empty string, or when the token cannot be read.
            var tenantId = Guid.Empty;
            if (tenantIdOrToken is Guid id) tenantId = id;
            else if (tenantIdOrToken is string token && token.Length > 0)
            {
                // Only the four listed failure kinds are swallowed here. Any other exception from
                // ReadToken propagates to the caller.
                try { tenantId = ReadToken(token).TenantId; }
                catch (Exception ex) when (ex is FormatException or ArgumentOutOfRangeException or System.Security.Cryptography.CryptographicException or JsonException) { }
            }
            // A surveyType of 0 lists every type. Rows are loaded ordered by id and mapped to DTOs
            // in memory after ToListAsync.
            var surveys = await db.Surveys.Where(x => x.TenantId == tenantId && (surveyType == 0 || x.SurveyType == surveyType)).OrderBy(x => x.Id).ToListAsync();
            return surveys.Select(x => ToDto(x, timezone)).ToList();
        }

        /// <summary>
        /// Throws when the survey is missing or belongs to another tenant, whereas Get returns null
        /// and Delete does nothing in that case. Update relies on this throw.
        /// </summary>
        private async Task<Survey> Owned(long id, Guid tenantId) =>
            await db.Surveys.FirstOrDefaultAsync(x => x.Id == id && x.TenantId == tenantId) ?? throw new InvalidOperationException("Survey not found");

        /// <summary>
        /// Null for a survey that is missing or belongs to another tenant.
        /// </summary>
        public async Task<object> Get(long id, Guid tenantId, string timezone)
        {
            var survey = await db.Surveys.FirstOrDefaultAsync(x => x.Id == id && x.TenantId == tenantId);
            return survey == null ? null : ToDto(survey, timezone);
        }

        /// <summary>
        /// Returns quietly when no survey of this tenant matches.
        /// </summary>
        public async Task Delete(long id, Guid tenantId)
        {
            var survey = await db.Surveys.FirstOrDefaultAsync(x => x.Id == id && x.TenantId == tenantId);
            if (survey == null) return;
            db.Surveys.Remove(survey);
            await db.SaveChangesAsync();
        }

        /// <summary>
        /// Called before any database work in Add and Update. It requires a title and at least one
        /// question, each with text. Question types are not checked.
        /// </summary>
        private static void Validate(SurveyDto vm)
        {
            if (string.IsNullOrWhiteSpace(vm.Title)) throw new InvalidOperationException("Survey title is required");
            if (vm.Questions == null || !vm.Questions.Any() || vm.Questions.Any(q => string.IsNullOrWhiteSpace(q.Question)))
                throw new InvalidOperationException("A survey needs at least one question, and every question its text");
        }

        /// <summary>
        /// Ids sent with the questions are ignored, so every question is stored as a new row.
        /// </summary>
        public async Task Add(SurveyDto vm, Guid tenantId)
        {
            Validate(vm);
            db.Surveys.Add(new Survey
            {
                TenantId = tenantId,
                SurveyType = vm.SurveyType,
                Title = vm.Title,
                Questions = vm.Questions.Select(q => new SurveyQuestion { Question = q.Question, QuestionType = q.QuestionType }).ToList()
            });
            await db.SaveChangesAsync();
        }

        // Questions sent with their id are kept and edited, those left out removed, new ones added.
        public async Task Update(long id, SurveyDto vm, Guid tenantId)
        {
            // Validation runs before loading, so an invalid DTO changes nothing.
            Validate(vm);
            var survey = await Owned(id, tenantId);
            survey.Title = vm.Title;
            survey.SurveyType = vm.SurveyType;
            // Loops over a copy because it removes questions. For example, stored ids 5, 6 and 7
            // with sent ids 5 and 7 plus one with no id: 6 is removed, 5 and 7 take the sent text
            // and type, and the id-less question is added.
            foreach (var question in survey.Questions.ToList())
            {
                var sent = vm.Questions.FirstOrDefault(q => q.Id == question.Id);
                if (sent == null) db.SurveyQuestions.Remove(question);
                else (question.Question, question.QuestionType) = (sent.Question, sent.QuestionType);
            }
            // A question with id null or 0 counts as new. A sent id that matches no stored
            // question is neither updated nor added.
            foreach (var added in vm.Questions.Where(q => q.Id is null or 0))
                survey.Questions.Add(new SurveyQuestion { Question = added.Question, QuestionType = added.QuestionType });
            await db.SaveChangesAsync();
        }

        public async Task AddCustomerSurvey(CustomerSurveyVM vm)
        {
            CustomerSurveyTokenVM token;
            // Any decode failure, of whatever kind, becomes the single "invalid link" error. A
            // null token is passed on as an empty string.
            try { token = ReadToken(vm.Token ?? string.Empty); }
            catch (Exception) { throw new InvalidOperationException("The survey link is invalid"); }
            // The survey must belong to the tenant carried in the token, not merely exist.
            var survey = await db.Surveys.FirstOrDefaultAsync(x => x.Id == vm.SurveyId && x.TenantId == token.TenantId)
                ?? throw new InvalidOperationException("Survey not found");
            // The customer id carried in the token must name a stored customer.
            if (!await db.Customers.AnyAsync(x => x.Id == token.CustomerId))
                throw new InvalidOperationException(ExceptionErrors.UserNotFound);
            // A null answer list becomes an empty one, so a response with no answers is still
            // saved.
            var answers = vm.Answers ?? new List<CustomerSurveyAnswerVM>();
            // Rejects the whole response if any answer names a question outside this survey.
            // Questions left unanswered are allowed.
            if (answers.Any(a => survey.Questions.All(q => q.Id != a.QuestionId)))
                throw new InvalidOperationException("An answer names a question this survey does not have");
            db.CustomerSurveys.Add(new CustomerSurvey
            {
                TenantId = token.TenantId,
                CustomerId = token.CustomerId,
                UserEntityId = token.UserEntityId,
                SurveyId = survey.Id,
                Answers = answers.Select(a => new CustomerSurveyAnswer { QuestionId = a.QuestionId, Answer = a.Answer, Rating = a.Rating }).ToList()
            });
            await db.SaveChangesAsync();
        }

        /// <summary>
        /// Shared by both response lists: newest first, with names built as first and last name
        /// joined by a space. AverageRating is the mean of the answers that have a rating, and null
        /// when none does. For example, ratings 4, 5 and null give 4.5.
        /// </summary>
        private static Task<PagedResult> Page(IQueryable<CustomerSurvey> surveys, SearchPage page, string timezone) =>
            surveys.OrderByDescending(x => x.CreatedAt)
                .Select(x => new
                {
                    x.Id, x.CustomerId,
                    CustomerName = x.Customer.FirstName + " " + x.Customer.LastName,
                    EntityName = x.UserEntity.Entity.FirstName + " " + x.UserEntity.Entity.LastName,
                    SurveyTitle = x.Survey.Title,
                    x.Survey.SurveyType,
                    AverageRating = x.Answers.Average(a => (double?)a.Rating),
                    x.CreatedAt
                })
                .ToPageAsync(page, x => x with { CreatedAt = x.CreatedAt.InZone(timezone) });

        /// <summary>
        /// Limited to the tenant. A non-empty term also requires the customer's full name to
        /// contain it, ignoring case.
        /// </summary>
        public async Task<object> GetCustomerSurveys(Guid tenantId, SearchPage page, string timezone) =>
            await Page(db.CustomerSurveys.Where(x => x.TenantId == tenantId && (string.IsNullOrEmpty(page.SearchTerm)
                || (x.Customer.FirstName + " " + x.Customer.LastName).ToLower().Contains(page.SearchTerm.ToLower()))), page, timezone);

        /// <summary>
        /// Filters by customer only. A surveyType of 0 keeps every type.
        /// </summary>
        public async Task<object> GetSurveysByCustomer(Guid customerId, int surveyType, SearchPage page, string timezone) =>
            await Page(db.CustomerSurveys.Where(x => x.CustomerId == customerId && (surveyType == 0 || x.Survey.SurveyType == surveyType)), page, timezone);

        /// <summary>
        /// Loads the response by id within the tenant. Answers are ordered by question id and carry
        /// each question's text.
        /// </summary>
        public async Task<object> GetCustomerSurvey(long id, Guid tenantId, string timezone)
        {
            var survey = await db.CustomerSurveys.FirstOrDefaultAsync(x => x.Id == id && x.TenantId == tenantId);
            return survey == null ? null : new
            {
                survey.Id,
                CustomerName = $"{survey.Customer.FirstName} {survey.Customer.LastName}",
                EntityName = $"{survey.UserEntity.Entity.FirstName} {survey.UserEntity.Entity.LastName}",
                SurveyTitle = survey.Survey.Title,
                CreatedAt = survey.CreatedAt.InZone(timezone),
                Answers = survey.Answers.OrderBy(a => a.QuestionId).Select(a => new { a.QuestionId, a.Question.Question, a.Answer, a.Rating }).ToList()
            };
        }

        /// <summary>
        /// AverageRating is taken over all rated answers of the tenant, not per response, and is
        /// null when no answer has a rating. For example, one response rated 5, 5, 5 and another
        /// rated 2 give 17 / 4 = 4.25.
        /// </summary>
        public async Task<object> GetCustomerSurveyKPIs(Guid tenantId)
        {
            var surveys = db.CustomerSurveys.Where(x => x.TenantId == tenantId);
            return new
            {
                TotalResponses = await surveys.CountAsync(),
                AverageRating = await surveys.SelectMany(x => x.Answers).Where(a => a.Rating != null).AverageAsync(a => (double?)a.Rating)
            };
        }
    }
}
