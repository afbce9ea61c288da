using System.Net;
using App.Models;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;

namespace Tests;

// Starts the app on a SQLite file of its own; settings override the "Platform" section.
public class AppFactory : WebApplicationFactory<Program>
{
    readonly string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".db");
    readonly Dictionary<string, string> settings;

    public AppFactory(Dictionary<string, string> settings = null) => this.settings = settings ?? new();

    protected override void ConfigureWebHost(Microsoft.AspNetCore.Hosting.IWebHostBuilder builder)
    {
        builder.UseSetting("ConnectionStrings:MyContext", "Data Source=" + file);
        foreach (var setting in settings) builder.UseSetting("Platform:" + setting.Key, setting.Value);
    }

    public void Add(params object[] rows)
    {
        using var scope = Services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<MyContext>();
        db.AddRange(rows);
        db.SaveChanges();
    }

    public async Task<string> Page(string url) => WebUtility.HtmlDecode(await CreateClient().GetStringAsync(url));
}
