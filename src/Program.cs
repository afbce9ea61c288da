/*
 * Registers MVC and a SQLite-backed MyContext under the connection string "MyContext", which the
 * test factory overrides. It creates the schema at startup inside a scope, because the context is
 * a scoped service. Requests are routed as /{controller}/{action}.
 */
using App.Models;
using Microsoft.AspNetCore.Builder;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

var builder = WebApplication.CreateBuilder(args);
builder.Services.AddControllersWithViews();
builder.Services.AddDbContext<MyContext>(options => options.UseSqlite(builder.Configuration.GetConnectionString("MyContext")));
var app = builder.Build();
using (var scope = app.Services.CreateScope())
{
    scope.ServiceProvider.GetRequiredService<MyContext>().Database.EnsureCreated();
}
app.MapControllerRoute("default", "{controller}/{action}");
app.Run();

public partial class Program { }
