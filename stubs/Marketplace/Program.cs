// Stands in for the marketplace's HTTPS API: only the route that the app calls.
var app = WebApplication.Create(args);
// The sign-in providers are a setting, so that a change of appsettings.json changes the answer.
app.MapGet("/novus.php", (string? route) => route == "/auth/providers"
    ? Results.Json(new { providers = app.Configuration.GetSection("Providers").Get<string[]>() })
    : Results.Json(new { error = "Unknown route." }, statusCode: 404));
app.Run();
