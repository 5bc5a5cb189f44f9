/*
 * Configures and starts the web API: settings, the MariaDB context, MediatR handlers, user and
 * mail services, a typed HttpClient for Moodle and JWT bearer authentication. It then creates the
 * schema if it is missing and serves the controllers.
 */
using System;
using System.Text;
using Application.ExternalServices;
using Application.Interfaces;
using Application.Settings;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.AspNetCore.Builder;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.IdentityModel.Tokens;
using Persistence;

var builder = WebApplication.CreateBuilder(args);

// A missing AppSettings section gives an empty instance, so Current is never null and
// CheckConfMoodle then reports false.
AppSettings.Current = builder.Configuration.GetSection("AppSettings").Get<AppSettings>() ?? new AppSettings();
builder.Services.AddDbContext<DataContext>(opt =>
    opt.UseMySql(builder.Configuration.GetConnectionString("DefaultConnection"), new MariaDbServerVersion(new Version(10, 11))));
builder.Services.AddMediatR(cfg => cfg.RegisterServicesFromAssemblyContaining<Program>());
builder.Services.AddHttpContextAccessor();
builder.Services.AddScoped<IUserAccessor, UserAccessor>();
builder.Services.AddScoped<IMailService, MailService>();
builder.Services.AddHttpClient<Moodle>();
builder.Services.AddAuthentication(JwtBearerDefaults.AuthenticationScheme).AddJwtBearer(opt =>
{
    opt.TokenValidationParameters = new TokenValidationParameters
    {
        ValidateIssuerSigningKey = true,
        IssuerSigningKey = new SymmetricSecurityKey(Encoding.UTF8.GetBytes(builder.Configuration["TokenKey"])),
        ValidateIssuer = false,
        ValidateAudience = false
    };
});
builder.Services.AddControllers();

var app = builder.Build();

using (var scope = app.Services.CreateScope())
{
    // EnsureCreated builds the tables only when the database is absent and does not alter an
    // existing one, which is why the tests drop it first.
    scope.ServiceProvider.GetRequiredService<DataContext>().Database.EnsureCreated();
}

// Authentication must run before authorization so the user is known when policies are checked.
app.UseAuthentication();
app.UseAuthorization();
app.MapControllers();

app.Run();
