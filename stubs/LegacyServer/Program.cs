// Stand-in for the community server, which can't be had here. It serves the routes that the client
// calls: a ping, the storage details and the realm list, read from appsettings.json beside it.
using LegacyCommunityClient.Contracts;
using LegacyCommunityClient.Utilities;

var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory });
var app = builder.Build();

app.MapGet("/api/v1/server/ping", () => new LegacyResponse { Success = true });
app.MapGet("/api/v1/server/oss_info", () => app.Configuration.GetSection("OSS").Get<OSSData>());
app.MapGet("/api/v1/server/realmlist", () => app.Configuration.GetSection("Realms").Get<List<RealmList>>());

app.Run();
