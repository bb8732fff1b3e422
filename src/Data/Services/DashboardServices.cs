/*
 * Keeps each user's records of generated dashboard reports and builds the report files.
 * DashboardReportService stores, lists, renames and deletes records scoped to their user, and
 * sends a notice through IEmailService using an HTML template. ReportFigures serialises the KPI
 * object for each chosen report type to JSON and flattens it into (section, figure, value) rows.
 * CsvReportGenerator and PdfReportGenerator both write those rows out and pass the bytes to
 * ReportFigures.Upload, which stores them publicly and returns the URL they give back. The four
 * services at the end implement their interfaces with empty bodies.
 */
using System.Text;
using System.Text.Json;
using Data.Services.Contract;
using Data.Utility.Helpers;
using Microsoft.EntityFrameworkCore;
using Models;
using Models.DB;
using Models.Dto.Dashboard;
using PdfSharpCore.Drawing;
using PdfSharpCore.Pdf;

namespace Data.Services
{
    public class DashboardReportService : IDashboardReportService
    {
        private readonly AppDbContext db;
        private readonly IEmailService emailService;
        private readonly IConfiguration configuration;
        private readonly IHostEnvironment hostEnvironment;

        public DashboardReportService(AppDbContext db, IEmailService emailService, IConfiguration configuration, IHostEnvironment hostEnvironment)
        {
            this.db = db;
            this.emailService = emailService;
            this.configuration = configuration;
            this.hostEnvironment = hostEnvironment;
        }

        /// <summary>
        /// Report types and file URLs are stored as comma-joined strings, which GetAllReports
        /// splits back apart. Returns true when the save wrote at least one row.
        /// </summary>
        public async Task<bool> AddDashboardReportRecord(string fileUrls, List<ReportTypes> reportTypes, DateTime generatedAt, string reportName, Guid userId)
        {
            db.DashboardReports.Add(new DashboardReportRecord { UserId = userId, Name = reportName, FileUrls = fileUrls, ReportTypes = string.Join(",", reportTypes), GeneratedAt = generatedAt });
            return await db.SaveChangesAsync() > 0;
        }

        public async Task<bool> SendReportGenerationEmail(Guid userId, string reportName, List<string> reportTypes, string generatedAt)
        {
            // The user is looked up by the string form of the Guid. False means there is no such
            // user.
            var user = await db.Users.FindAsync(userId.ToString());
            if (user == null) return false;
            // Template files are read from wwwroot/EmailTemplates under the content root. The
            // apiUrl value is the ApiBaseUrl setting followed by "/EmailTemplates".
            await emailService.Send(new EmailTemplateData(reportName, user.Email, Path.Combine(hostEnvironment.ContentRootPath, "wwwroot", "EmailTemplates"), "report-generated.html",
                new Dictionary<string, string>
                {
                    { "apiUrl", configuration["ApiBaseUrl"] + "/EmailTemplates" },
                    { "userName", $"{user.FirstName} {user.LastName}" },
                    { "reportName", reportName },
                    { "reportTypes", string.Join(", ", reportTypes) },
                    { "generatedAt", generatedAt }
                }));
            // True once Send has completed without throwing.
            return true;
        }

        /// <summary>
        /// FilterBy 2 sorts oldest first and any other value newest first. A non-empty term must
        /// appear in the report name, ignoring case.
        /// </summary>
        public async Task<ResponseModel> GetAllReports(Guid userId, int pageNo, int pageSize, int filterBy, string searchTerm)
        {
            var page = new SearchPage { CurrentPage = pageNo, PageSize = pageSize, FilterBy = filterBy, SearchTerm = searchTerm };
            var reports = db.DashboardReports.Where(x => x.UserId == userId && (string.IsNullOrEmpty(searchTerm) || x.Name.ToLower().Contains(searchTerm.ToLower())));
            // The page mapping splits each stored list on commas and drops empty entries, so an
            // empty string becomes an empty array.
            var result = await (filterBy == 2 ? reports.OrderBy(x => x.GeneratedAt) : reports.OrderByDescending(x => x.GeneratedAt))
                .ToPageAsync(page, x => new
                {
                    x.Id,
                    x.Name,
                    x.GeneratedAt,
                    ReportTypes = x.ReportTypes.Split(',', StringSplitOptions.RemoveEmptyEntries),
                    Files = x.FileUrls.Split(',', StringSplitOptions.RemoveEmptyEntries)
                });
            // The status is 200 whatever the page holds.
            return new ResponseModel(200, result);
        }

        /// <summary>
        /// Null both for a missing report and for one of another user, so each caller answers 404
        /// in both cases.
        /// </summary>
        private Task<DashboardReportRecord> Owned(Guid id, Guid userId) => db.DashboardReports.FirstOrDefaultAsync(x => x.Id == id && x.UserId == userId);

        public async Task<ResponseModel> UpdateReportName(UpdateReportDto dto, Guid userId)
        {
            var report = await Owned(dto.Id, userId);
            if (report == null) return new ResponseModel { StatusCode = 404, Title = "Report not found" };
            // The ownership check comes first, so a foreign report sent with a blank name gets 404
            // rather than 400. The stored name is trimmed.
            if (string.IsNullOrWhiteSpace(dto.Name)) return new ResponseModel { StatusCode = 400, Title = "Report name is required" };
            report.Name = dto.Name.Trim();
            await db.SaveChangesAsync();
            return new ResponseModel { StatusCode = 200, Title = "Report name updated successfully", Data = true };
        }

        public async Task<ResponseModel> DeleteReport(Guid id, Guid userId)
        {
            var report = await Owned(id, userId);
            if (report == null) return new ResponseModel { StatusCode = 404, Title = "Report not found" };
            db.DashboardReports.Remove(report);
            await db.SaveChangesAsync();
            return new ResponseModel { StatusCode = 200, Title = "Report deleted successfully", Data = true };
        }
    }

    /// <summary>The figures a report type stands for, flattened to (section, figure, value) rows.</summary>
    internal static class ReportFigures
    {
        /// <summary>
        /// Picks the KPI object for a report type. Any type not listed falls through to SPKPIsDto.
        /// </summary>
        private static object Of(DashboardKPIsDto kpis, ReportTypes type) => type switch
        {
            ReportTypes.Customers => kpis.CustomerKPIsDto,
            ReportTypes.Inbound => kpis.ReferralInboundKPIsDto,
            ReportTypes.Outbound => kpis.ReferralOutboundKPIsDto,
            ReportTypes.Categories => kpis.CategoryKPIsDto,
            ReportTypes.EntityLocations => kpis.EntityLocationsKPIsDto,
            ReportTypes.Map => kpis.EntityMapKPIsVM,
            ReportTypes.Entities => kpis.EntityKPIsDto,
            _ => kpis.SPKPIsDto
        };

        /// <summary>
        /// Each type's object is serialised and flattened, and every row carries the type's name as
        /// its section. A type listed twice yields its rows twice.
        /// </summary>
        public static IEnumerable<(string Section, string Figure, string Value)> Rows(DashboardReport report, List<ReportTypes> types) =>
            types.SelectMany(type => Flatten(JsonSerializer.SerializeToElement(Of(report.DashboardKPIsDto, type)), "").Select(x => (type.ToString(), x.Figure, x.Value)));

        /// <summary>
        /// Walks nested objects and joins names with dots: {"Total":3,"Gender":{"Male":1}} gives
        /// ("Total","3") and ("Gender.Male","1"). Arrays and plain values are not walked and become
        /// one row holding their JSON text. A JSON null becomes an empty string, and an empty
        /// nested object adds no row.
        /// </summary>
        private static IEnumerable<(string Figure, string Value)> Flatten(JsonElement element, string prefix) =>
            element.ValueKind == JsonValueKind.Object
                ? element.EnumerateObject().SelectMany(p => Flatten(p.Value, prefix + p.Name + (p.Value.ValueKind == JsonValueKind.Object ? "." : "")))
                : new[] { (prefix, element.ValueKind == JsonValueKind.Null ? "" : element.ToString()) };

        /// <summary>
        /// Wraps the bytes in a FormFile so the storage service's upload method can take them,
        /// named after the last segment of objectName. The caller gets either the URL or an
        /// exception, because any status other than 200 throws.
        /// </summary>
        public static async Task<string> Upload(IGoogleCloudStorageService storage, byte[] content, string objectName, string contentType)
        {
            using var stream = new MemoryStream(content);
            var file = new FormFile(stream, 0, content.Length, "file", Path.GetFileName(objectName)) { Headers = new HeaderDictionary(), ContentType = contentType };
            var result = await storage.UploadPublicFileAsync(file, objectName);
            return result.Status == 200 ? result.Url : throw new InvalidOperationException($"Upload of {objectName} failed: {result.Status}");
        }
    }

    public class CsvReportGenerator : ICsvReportGenerator
    {
        private readonly IGoogleCloudStorageService storage;
        public CsvReportGenerator(IGoogleCloudStorageService storage) => this.storage = storage;

        /// <summary>
        /// Writes one line per flattened figure of each report, led by the report's title, with an
        /// optional header line. folder is joined to a fresh GUID with no separator, so it needs a
        /// trailing '/' to form its own path segment.
        /// </summary>
        public Task<string> GenerateAndUploadCsvReport(List<DashboardReport> reports, string folder, List<ReportTypes> reportTypes, string fileName, bool includeHeader)
        {
            // Quotes a value that contains a comma or a quote and doubles any inner quotes: a"b,c
            // becomes "a""b,c".
            static string Cell(string value) => value.Contains(',') || value.Contains('"') ? "\"" + value.Replace("\"", "\"\"") + "\"" : value;
            var csv = new StringBuilder();
            if (includeHeader) csv.AppendLine("Report,Section,Figure,Value");
            foreach (var report in reports)
                foreach (var (section, figure, value) in ReportFigures.Rows(report, reportTypes))
                    csv.AppendLine(string.Join(",", new[] { report.Title, section, figure, value }.Select(Cell)));
            return ReportFigures.Upload(storage, Encoding.UTF8.GetBytes(csv.ToString()), $"reports/{folder}{Guid.NewGuid():N}/{fileName}", "text/csv");
        }
    }

    public class PdfReportGenerator : IPdfReportGenerator
    {
        private readonly IGoogleCloudStorageService storage;
        public PdfReportGenerator(IGoogleCloudStorageService storage) => this.storage = storage;

        /// <summary>
        /// Draws plain text lines from the top at x = 50, starting a new page whenever y passes 50
        /// points above the bottom. Line keeps page, graphics and y across its calls.
        /// </summary>
        public Task<string> GenerateAndUploadPdfReport(List<DashboardReport> reports, string folder, List<ReportTypes> reportTypes, string fileName, string userId)
        {
            var document = new PdfDocument();
            var title = new XFont("DejaVu Sans", 14, XFontStyle.Bold);
            var text = new XFont("DejaVu Sans", 10);
            PdfPage page = null;
            XGraphics graphics = null;
            double y = 0;
            void Line(string value, XFont font)
            {
                // A null page opens the first page on the first line. Each new page disposes the
                // graphics of the previous one and resets y to the top margin.
                if (page == null || y > page.Height - 50)
                {
                    graphics?.Dispose();
                    page = document.AddPage();
                    graphics = XGraphics.FromPdfPage(page);
                    y = 50;
                }
                graphics.DrawString(value, font, XBrushes.Black, new XPoint(50, y));
                // Each line moves down by the font's height plus 6 points.
                y += font.Height + 6;
            }
            foreach (var report in reports)
            {
                Line(report.Title, title);
                // The time is printed in 12-hour form with AM or PM.
                Line($"Generated at {report.GeneratedAt:MM/dd/yyyy hh:mm tt}", text);
                foreach (var (section, figure, value) in ReportFigures.Rows(report, reportTypes))
                    Line($"{section}  {figure}: {value}", text);
            }
            // The last page's graphics is disposed before the document is saved.
            graphics?.Dispose();
            using var output = new MemoryStream();
            document.Save(output);
            // Unlike the CSV path, this object name puts the user id before the GUID folder.
            return ReportFigures.Upload(storage, output.ToArray(), $"reports/{folder}{userId}/{Guid.NewGuid():N}/{fileName}", "application/pdf");
        }
    }

    /// <summary>
    /// These four services implement their interfaces with empty bodies.
    /// </summary>
    public class DashboardService : IDashboardService { }
    public class AttachmentService : IAttachmentService { }
    public class LocationService : ILocationService { }
    public class ImageConverter : IImageConverter { }
}
