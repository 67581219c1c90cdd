// Hosts Orchard Core CMS: adds its services, builds the app, puts its middleware in the pipeline
// and runs until shutdown.
var builder = WebApplication.CreateBuilder(args);

builder.Services.AddOrchardCms();

var app = builder.Build();

app.UseOrchardCore();

app.Run();

public partial class Program
{
}
