/*
 * Runs a sample API that reads one UserManagement section for token validation, per-request access
 * grants and capability policies, which controllers and named endpoints meet by naming convention.
 */
using Cyrodor.UserManagement.AspNetCore;

var builder = WebApplication.CreateBuilder(args);
var section = builder.Configuration.GetSection("UserManagement");
builder.Services.AddUserManagement(section);
builder.Services.AddAuthentication().AddUserManagementJwtBearer(section);
builder.Services.AddAuthorizationBuilder().RequireCapabilityByConvention();
builder.Services.AddControllers();

var app = builder.Build();
app.UseAuthentication();
app.UseUserManagementAccess();
app.UseAuthorization();
app.MapControllers();
// Needs orders.api.status by the convention.
app.MapGet("/status", () => "running").WithName("status");
app.Run();
