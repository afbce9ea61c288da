using System.Net;
using System.Text;
using System.Text.Json;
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

    // Posts a form such as "method=set&id=1" and reads the JSON answer; default for an empty body.
    public async Task<JsonElement> Call(string url, string form)
    {
        var answer = await CreateClient().PostAsync(url, new StringContent(form, Encoding.UTF8, "application/x-www-form-urlencoded"));
        var body = await answer.Content.ReadAsStringAsync();
        return body == "" ? default : JsonDocument.Parse(body).RootElement;
    }
}
