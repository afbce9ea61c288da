/*
 * Smoke test that the app starts on an empty database, renders the question page's message for a
 * missing questionary, and renders the refund report with its title and sign-off.
 */
namespace Tests;

public class StartTests
{
    [Fact]
    public async Task AppStartsAndServesPages()
    {
        using var app = new AppFactory();
        Assert.Contains("请先选择要管理的问卷", await app.Page("/app/question?questionary=none"));
        var report = await app.Page("/chart/tfmxb");
        Assert.Contains("示范学校退费明细表", report);
        Assert.Contains("财务：", report);
    }
}
