/*
 * Serves the authorized dashboard endpoints under api/dashboard. DashboardKPIs turns a period type
 * or explicit dates into a date range and collects KPI figures from the customer, referral,
 * category, location and entity services into one DashboardKPIsDto. The kpis endpoint returns that
 * DTO. GenerateReport reuses it for a custom range, exports CSV and/or PDF files through the
 * generators, then stores a report record and sends an e-mail through the dashboard report
 * service. The remaining endpoints pass the caller's parsed user id to that same service to list,
 * rename or delete stored reports.
 */
using TallaNo.Config;
using Data.Services.Contract;
using Microsoft.AspNetCore.Mvc;
using Models.Dto.Dashboard;
using Models;
using Microsoft.AspNetCore.Authorization;
using Models.Dto.Clients;
using Models.Dto;
using System.Security.Claims;
using System.Collections.Generic;
using Microsoft.Extensions.Configuration;
using AutoMapper;
using System.Runtime;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Models.Constants;
using System.Linq;
using System;
using Data.Utility.Helpers;
using Models.VM;

namespace TallaNo.Controllers
{
    /// <summary>
    /// The class-level Authorize below applies to every action, so each endpoint needs an
    /// authenticated caller.
    /// </summary>
    [Route("api/dashboard")] // Base route for this controller
    [Authorize]
    public class DashboardController : BaseController
    {
        private readonly ICustomerService _customerService;
        private readonly IReferService _referService;
        private readonly ICategoryService _categoryService;
        private readonly IEntityLocationService _entityLocationService;
        private readonly IEntityService _entityService;
        /// <summary>
        /// Stores report records and sends the report e-mail; it also serves the list, rename and
        /// delete endpoints.
        /// </summary>
        private readonly IDashboardReportService _dashboardReportService;
        /// <summary>
        /// Builds the PDF file from the report data and returns the url of the uploaded file.
        /// </summary>
        private readonly IPdfReportGenerator _pdfReportGenerator;
        /// <summary>
        /// Builds the CSV file from the report data and returns the url of the uploaded file.
        /// </summary>
        private readonly ICsvReportGenerator _csvReportGenerator;



        public DashboardController(IDashboardService dashboardService
            , ICustomerService customerService
            , IReferService referralService
            ,  ICategoryService categoryService
            , IEntityLocationService entityLocationService
            , IEntityService entityService
            ,IDashboardReportService _dashboardReportService
             ,IConfiguration _configuration
            , IPdfReportGenerator _pdfReportGenerator
            , ICsvReportGenerator _csvReportGenerator
            ) : base()
        {
            _customerService = customerService;
            _referService = referralService;
            _categoryService = categoryService;
            _entityLocationService = entityLocationService;
            _entityService = entityService;
            // The parameter has the same name as the field, so "this." is required; without it the
            // parameter would be assigned to itself and the field would stay null.
            this._dashboardReportService = _dashboardReportService;
            this._pdfReportGenerator = _pdfReportGenerator;
            this._csvReportGenerator = _csvReportGenerator;

        }

        [HttpGet("kpis")]
        public async Task<ActionResult> GetDashboardKPIs(string type = "", DateTime? from = null, DateTime? to = null)
        {
            // Any exception from any KPI service becomes a 500 with a generic message, so the
            // exception details are not sent to the caller.
            try
            {
                var dashboardKpis = await DashboardKPIs(type, from, to);

                // Build the combined response
                var response = new ResponseModel
                {
                    StatusCode = 200,
                    Title = "Success",
                    Data = new
                    {
                        dashboardKpis.CustomerKPIsDto,
                        dashboardKpis.ReferralInboundKPIsDto,
                        dashboardKpis.ReferralOutboundKPIsDto,
                        dashboardKpis.CategoryKPIsDto,
                        dashboardKpis.EntityLocationsKPIsDto,
                        dashboardKpis.EntityMapKPIsVM,
                        dashboardKpis.EntityKPIsDto,
                        dashboardKpis.SPKPIsDto
                    }
                };

                // Each anonymous member takes its name from the DTO property it reads, so the JSON
                // keys follow those property names.
                return Ok(response);
            }
            catch (Exception)
            {
                return StatusCode(500, new ResponseModel(500, "An error occurred while processing your request, Please try again later"));
            }
        }

        /// <summary>
        /// Each service is given its own scope: customer and referral figures use UserIdOrParentId,
        /// categories use AdminId and UserIdOrParentId, locations use TenantId and AdminId, and
        /// entity figures use UserId.
        /// </summary>
        private async Task<DashboardKPIsDto> DashboardKPIs(string type = "", DateTime? from = null, DateTime? to = null)
        {
            // From and To hold the resolved range, and only they are passed on; the raw from and
            // to arguments are used only to resolve it.
            var (From, To) = GetDateRange.GetRange(type, from, to);
            // Fetch data from each service
            var customerSurveyKPIs = await _customerService.GetCustomerKPIs(UserIdOrParentId, From, To);
            // The two referral calls and the two entity GetKPIs calls are made without await, and
            // their results are assigned to the DTO as returned.
            var inboundKPIs = _referService.GetInboundKPIs(UserIdOrParentId, From, To);
            var outboundKPIs = _referService.GetOutboundKPIs(UserIdOrParentId, From, To);
            var categoryKpis = await _categoryService.GetKPIs(AdminId, UserIdOrParentId, From, To);
            var entityLocationsKPIs = await _entityLocationService.GetKPIs(TenantId,AdminId, From, To);
            var entityMapKPIs = await _entityService.GetMapKPIs(UserId, From, To);
            // The same GetKPIs call serves two entity kinds, chosen by the Entities value cast to
            // short: Business here and SocialPlanner on the next line.
            var entityKPIs = _entityService.GetKPIs((short)Entities.Business, UserId, From, To);
            var spKPIs = _entityService.GetKPIs((short)Entities.SocialPlanner, UserId, From, To);

            //Build the dashboard KPI response
            return new DashboardKPIsDto
            {
                CustomerKPIsDto = customerSurveyKPIs,
                ReferralInboundKPIsDto = inboundKPIs,
                ReferralOutboundKPIsDto = outboundKPIs,
                CategoryKPIsDto = categoryKpis,
                EntityLocationsKPIsDto = entityLocationsKPIs,
                EntityMapKPIsVM = entityMapKPIs,
                SPKPIsDto = spKPIs,
                EntityKPIsDto = entityKPIs
            };
        }


        /// <summary>
        /// Answers 200 with an empty body.
        /// </summary>
        [HttpGet]
        [Route("")] // GET /api/dashboard
        public IActionResult Get()
        {
            return Ok(); // Placeholder response
        }

        [HttpPost("GenerateReport")]
        public async Task<IActionResult> GenerateReport(GenerateReportDto req)
        {
            try
            {
                var identity = HttpContext.User.Identity as ClaimsIdentity;
                GetUserIdFromClaimsIdentity(identity);
                List<DashboardReport> generatedReports = new List<DashboardReport>();
                // Gets one entry per exported format, which is returned to the client as Data.
                List<object> data = new List<object>();

                // Dates are formatted as "MM-dd-yyyy", so the name holds no path separator (for
                // example "Referral_Report_01-31-2024_02-29-2024"). The same string is used as the
                // CSV and PDF file names, the stored report name and the e-mail subject.
                string baseFileName = $"Referral_Report_" + req.from.ToString("MM-dd-yyyy") + "_" + req.to.ToString("MM-dd-yyyy");
                // Each url stays empty when its format is not requested, and count records how
                // many formats were exported.
                var csvUrl = "";
                var pdfUrl = "";
                var count = 0;
                // The "custom" type makes the range come from the request's own from and to dates.
                var reports = await DashboardKPIs("custom", req.from, req.to);
              
                // generatedReports only ever holds one entry. The CSV and PDF branches both write
                // into this same object, so the later branch overwrites Title and GeneratedAt.
                generatedReports.Add(new DashboardReport
                {
                    DashboardKPIsDto = reports
                });
                
                // Check for CSV format and export if required
                if (req.format.ToLower().Contains("csv"))
                {
                    // The format check lowercases the input and uses Contains, so "CSV", "csv,pdf"
                    // and "pdf" all work, and both branches run when both names appear.
                    generatedReports.ForEach(r =>
                    {
                        r.Title = baseFileName + ".csv";

                        try
                        {
                            TimeZoneInfo timeZoneInfo;
                            // Windows and Unix-like systems use different time zone ids for the
                            // same US Eastern zone, so the id is chosen by platform.
                            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                            {
                                // For Windows
                                timeZoneInfo = TimeZoneInfo.FindSystemTimeZoneById("Eastern Standard Time"); // Windows time zone ID
                            }
                            else
                            {
                                // For Linux/UNIX and Darwin
                                timeZoneInfo = TimeZoneInfo.FindSystemTimeZoneById("America/New_York"); // IANA time zone ID
                            }

                            DateTime convertedTime = TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, timeZoneInfo);
                            r.GeneratedAt = convertedTime;
                        }
                        catch (TimeZoneNotFoundException)
                        {
                            // If the zone is not found, GeneratedAt holds UTC time instead of
                            // Eastern time.
                            r.GeneratedAt = DateTime.UtcNow;
                        }
                    });

                    // The generator receives the single-entry report list, the requested report
                    // types and the file name with its extension.
                    try
                    {
                        // A generation or upload failure is answered as an error, so no file is
                        // listed with an empty url.
                        csvUrl = await _csvReportGenerator.GenerateAndUploadCsvReport(generatedReports, "", req.reportTypes, $"{baseFileName}.csv", true);
                        
                    }
                    catch (Exception ex)
                    {
                        // Returning here skips the PDF branch, the record save and the e-mail.
                        return BadRequest($"Error: {ex.Message}");
                    }


                    // fileName has no extension; fileFormat tells the client which file the url
                    // points to.
                    data.Add(new
                    {
                        fileName = baseFileName,
                        url = csvUrl,
                        fileFormat = "csv"
                    });

                    count++;
                }

                // Check for PDF format and export if required
                if (req.format.ToLower().Contains("pdf"))
                {
                    // Mirrors the CSV branch. When both formats run, this overwrites the Title and
                    // GeneratedAt values set there.
                    generatedReports.ForEach(r =>
                    {
                        r.Title = baseFileName + ".pdf";
                        try
                        {
                            TimeZoneInfo timeZoneInfo;
                            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                            {
                                // For Windows
                                timeZoneInfo = TimeZoneInfo.FindSystemTimeZoneById("Eastern Standard Time"); // Windows time zone ID
                            }
                            else
                            {
                                // For Linux/UNIX and Darwin
                                timeZoneInfo = TimeZoneInfo.FindSystemTimeZoneById("America/New_York"); // IANA time zone ID
                            }

                            DateTime convertedTime = TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, timeZoneInfo);
                            r.GeneratedAt = convertedTime;
                        }
                        catch (TimeZoneNotFoundException)
                        {
                            r.GeneratedAt = DateTime.UtcNow;
                        }
                    });

                    // Unlike the CSV call, the PDF generator is also given UserId.
                    try
                    {
                        // Same rule as the CSV upload: a failure is answered as an error.
                        pdfUrl = await _pdfReportGenerator.GenerateAndUploadPdfReport(generatedReports, "", req.reportTypes, $"{baseFileName}.pdf", UserId);
                     
                    }
                    catch (Exception ex)
                    {
                        // If the CSV file was already uploaded, it stays uploaded, but no record
                        // is saved and no e-mail is sent.
                        return BadRequest($"Error: {ex.Message}");
                    }

                    data.Add(new
                    {
                        fileName = baseFileName,
                        url = pdfUrl,
                        fileFormat = "pdf"
                    });

                    count++;
                }
                bool result = false;
                string generateAt;
                // A failure in saving the record or sending the e-mail is answered as an error.
                try
                {
                    // Both urls are joined with a comma even when one is empty: a CSV-only export
                    // stores the CSV url with a trailing comma, and a PDF-only export stores the
                    // PDF url with a leading comma. The owner is Guid.Empty when UserId is not a
                    // Guid.
                    await _dashboardReportService.AddDashboardReportRecord(csvUrl + "," + pdfUrl, req.reportTypes, generatedReports.FirstOrDefault()?.GeneratedAt ?? DateTime.Now, baseFileName, Guid.TryParse(UserId, out Guid reportOwnerId) ? reportOwnerId : Guid.Empty);
                    var report = generatedReports.FirstOrDefault();
                    // The e-mail shows month/day/year and 12-hour time with AM/PM. The
                    // culture-dependent DateTime.Now text is used only if the list is empty.
                    generateAt = report?.GeneratedAt.ToString("MM/dd/yyyy, hh:mm tt") ?? DateTime.Now.ToString();
                    var reportTypesString = req.reportTypes.Select(r => r.ToString()).ToList();
                    // result becomes EmailSent in the success response; a false result does not
                    // turn the response into an error.
                    result = await _dashboardReportService.SendReportGenerationEmail(Guid.TryParse(UserId, out Guid recipientId) ? recipientId : Guid.Empty, baseFileName, reportTypesString, generateAt);
                }
                catch (Exception ex)
                {
                    // With count at zero, no format matched and the client gets "Invalid format
                    // specified" as a 400; otherwise the response lists the exported files.
                    return BadRequest($"Error: {ex.Message}");
                }
                // Return the appropriate response
                return count > 0
                    ? Ok(new
                    {
                        StatucCode = 200,
                        Title = "Reports generated successfully!",
                        fileName = baseFileName,
                        Data = data,
                        EmailSent = result
                    })
                    : BadRequest("Invalid format specified");
            }
            catch (Exception exp)
            {
                // Any other failure, including one while building the KPI data, is answered as a
                // 400 carrying the exception message.
                return  BadRequest($"Error: {exp.Message}");
            }


        }

  


        /// <summary>
        /// pageNo starts at 0 by default with 10 items per page. The HTTP status is copied from the
        /// service response, so the status and the body agree.
        /// </summary>
        [HttpGet("GetReports")]
        public async Task<object> GetAllReports(int pageNo = 0, int pageSize = 10, int filterBy = 0, string searchTerm = "")
        {
            var response = await _dashboardReportService.GetAllReports((Guid.TryParse(UserId, out Guid userId) ? userId : Guid.Empty), pageNo, pageSize, filterBy, searchTerm);
            return StatusCode(response.StatusCode, response);

        }


        [HttpPut("UpdateReportName")]
        public async Task<IActionResult> UpdateReportName(UpdateReportDto updateReportDto)
        {

            // The caller's parsed id goes with the DTO, so the service can scope the rename to
            // that user; a non-Guid UserId is sent as Guid.Empty.
            var response = await _dashboardReportService.UpdateReportName(updateReportDto, (Guid.TryParse(UserId, out Guid userId) ? userId : Guid.Empty));
            return StatusCode(response.StatusCode, response);
        }


        [HttpDelete("DeleteReport")]
        public async Task<IActionResult> DeleteReport([FromQuery] Guid id)
        {
            // The report id comes from the query string and is paired with the caller's id,
            // following the same Guid.Empty fallback.
            var response = await _dashboardReportService.DeleteReport(id, (Guid.TryParse(UserId, out Guid userId) ? userId : Guid.Empty));
            return StatusCode(response.StatusCode, response);

        }

        /// <summary>
        /// Reads the NameIdentifier claim and parses it as a Guid. identity must not be null,
        /// because FindFirst is called on it.
        /// </summary>
        private Guid GetUserIdFromClaimsIdentity(ClaimsIdentity identity)
        {
            var userIdClaim = identity.FindFirst(ClaimTypes.NameIdentifier);
            if (userIdClaim != null && Guid.TryParse(userIdClaim.Value, out Guid userId))
            {
                return userId;
            }

            return Guid.Empty; // Return Guid.Empty if user ID is not found or invalid
        }
    }
}
