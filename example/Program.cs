// The host's part: the CMS stand-in, the module, and the site.
using EPiServer.DependencyInjection;

var builder = WebApplication.CreateBuilder(args);
builder.Services.AddCmsStandIn(builder.Configuration);
builder.Services.AddDamUI();

var app = builder.Build();
app.MapCmsStandIn();
app.Run();
