// Stand-in for the maker's licence server (not available here): an HTTP server on this machine that refuses every
// call of 006's LicensesController in the shapes the controller reads. An activation code is never valid
// (GET /app/licenses/activationCode/{code} answers a code record with Success false and no code), applying one is
// refused (POST /app/licenses/activationCode/apply answers Success false), and activation and disabling are refused
// with 403 and no licence data. No key is made and nothing is kept. Listens on "Urls" (default http://localhost:5093).

var builder = WebApplication.CreateBuilder(args);
if (string.IsNullOrEmpty(builder.Configuration["Urls"]))
    builder.WebHost.UseUrls("http://localhost:5093");
builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);

var app = builder.Build();
const string Refused = "This licence server issues no licences";

// The code check: a code record that is not valid.
app.MapGet("/app/licenses/activationCode/{code}", (string code) =>
    Results.Json(new { code = (string)null, availableActivations = 0, usageCount = 0, success = false, errorMessage = Refused + ": code " + code + " is not known" }));

// Applying a code: refused in the apply answer.
app.MapPost("/app/licenses/activationCode/apply", () =>
    Results.Json(new { success = false, activate = false, errorMessage = Refused }));

// Activation and disabling: refused, with no licence data and no file.
app.MapPost("/app/licenses/activate", () =>
    Results.Json(new { data = (string)null, fileName = (string)null, errorMessage = Refused }, statusCode: StatusCodes.Status403Forbidden));
app.MapPost("/app/licenses/disable", () =>
    Results.Json(new { success = false, errorMessage = Refused }, statusCode: StatusCodes.Status403Forbidden));

app.MapFallback(() => Results.Json(new { success = false, errorMessage = Refused }, statusCode: StatusCodes.Status404NotFound));

app.Run();
