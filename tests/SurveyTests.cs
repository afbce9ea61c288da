/*
 * Drives the survey endpoints: creating, listing, switching on and off, and deleting. It also
 * checks the figures in the pager, namely how many students a survey reaches and how many forms
 * were submitted, and that calls without permission change nothing. Each test seeds one
 * questionary, one class and students that differ in organ, class, state and deleted flag.
 */
using System.Text.Json;
using App.Models;

namespace Tests;

public class SurveyTests
{
    static string Message(JsonElement answer) => answer.GetProperty("message").GetString();
    static JsonElement[] Rows(JsonElement pager) => pager.GetProperty("rows").EnumerateArray().ToArray();
    static JsonElement Row(JsonElement pager, string title) => Rows(pager).Single(r => r.GetProperty("title").GetString() == title);

    /// <summary>
    /// The students cover the eligibility cases: s2 is in another class with state 0, s3 is in
    /// another organ, s4 has state 2, and s5 is soft deleted.
    /// </summary>
    static AppFactory WithSchool(Dictionary<string, string> settings = null)
    {
        var app = new AppFactory(settings);
        app.Add(new Questionary { id = "q1", wkey = "school", name = "满意度" },
            new Classes { id = "c1", wkey = "school", name = "一班" },
            new Student { id = "s1", wkey = "school", organ = "primary", classes = "c1", state = 1 },
            new Student { id = "s2", wkey = "school", organ = "primary", classes = "c2", state = 0 },
            new Student { id = "s3", wkey = "school", organ = "middle", classes = "c1", state = 1 },
            new Student { id = "s4", wkey = "school", organ = "primary", classes = "c1", state = 2 },
            new Student { id = "s5", wkey = "school", organ = "primary", classes = "c1", del = 1 });
        return app;
    }

    [Fact]
    public async Task SurveysAreCreatedListedSwitchedAndDeleted()
    {
        using var app = WithSchool();
        Assert.Contains("\"id\":\"q1\"", await app.Page("/app/surveys"));
        Assert.Equal("提交成功，操作已保存", Message(await app.Call("/app/surveys", "method=set&title=S1&questionary=q1&organ=primary&classes=c1")));
        var row = Rows(await app.Call("/app/surveys", "method=pager")).Single();
        // The pager is expected to resolve the questionary, organ and class ids to their names. It
        // also counts one eligible student: among primary students in c1, s4 with state 2 and the
        // deleted s5 are left out.
        Assert.Equal(("满意度", "小学部", "一班", 1, 1), (row.GetProperty("questionary").GetString(), row.GetProperty("organ").GetString(),
            row.GetProperty("classes").GetString(), row.GetProperty("student").GetInt32(), row.GetProperty("state").GetInt32()));
        var id = row.GetProperty("id").GetString();
        Assert.Equal("提交成功，记录已停用", Message(await app.Call("/app/surveys", $"method=switch&id={id}")));
        // Switch toggles the state, so two calls return the row to its starting state, each with
        // its own message.
        Assert.Equal("提交成功，记录已启用", Message(await app.Call("/app/surveys", $"method=switch&id={id}")));
        Assert.Equal("提交成功，记录已删除", Message(await app.Call("/app/surveys", $"method=del&id={id}")));
        Assert.Empty(Rows(await app.Call("/app/surveys", "method=pager")));
    }

    [Fact]
    public async Task EmptyTitleOrQuestionaryIsRefused()
    {
        using var app = WithSchool();
        Assert.Equal("调查名称不能为空，请填写", Message(await app.Call("/app/surveys", "method=set&questionary=q1")));
        Assert.Equal("调查使用的问卷未选择，请选择", Message(await app.Call("/app/surveys", "method=set&title=S1")));
        Assert.Empty(Rows(await app.Call("/app/surveys", "method=pager")));
    }

    [Fact]
    public async Task FiguresCountEligibleStudentsAndSubmittedForms()
    {
        using var app = WithSchool();
        app.Add(new Surveys { id = "v1", wkey = "school", title = "organ", questionary = "q1", organ = "primary", classes = "" },
            new Surveys { id = "v2", wkey = "school", title = "organ and class", questionary = "q1", organ = "primary", classes = "c1" },
            new Surveys { id = "v3", wkey = "school", title = "class alone", questionary = "q1", organ = "", classes = "c1" },
            new SurveySubmit { id = "u1", wkey = "school", surveys = "v1", submit = 1 },
            new SurveySubmit { id = "u2", wkey = "school", surveys = "v1", submit = 0 },
            new SurveySubmit { id = "u3", wkey = "school", surveys = "v1", submit = 1, isdel = 1 });
        var pager = await app.Call("/app/surveys", "method=pager");
        // For primary alone, s1 and s2 are expected to count, and s4, counted out in the
        // organ-and-class case, stays out.
        Assert.Equal(2, Row(pager, "organ").GetProperty("student").GetInt32());
        Assert.Equal(1, Row(pager, "organ and class").GetProperty("student").GetInt32());
        Assert.Equal(3, Row(pager, "class alone").GetProperty("student").GetInt32());
        // Of v1's submissions, u2 has submit 0 and u3 is soft deleted, so only u1 counts.
        Assert.Equal(1, Row(pager, "organ").GetProperty("submit").GetInt32());
    }

    [Fact]
    public async Task CallsWithoutThePermissionChangeNothing()
    {
        // An empty permissions list makes every guarded call fail.
        using var app = WithSchool(new() { ["permissions"] = "" });
        app.Add(new Surveys { id = "v1", wkey = "school", title = "S", questionary = "q1", state = 1 });
        Assert.Equal("您没有此操作的权限", Message(await app.Call("/app/surveys", "method=set&title=S2&questionary=q1")));
        Assert.Equal("您没有此操作的权限", Message(await app.Call("/app/surveys", "method=switch&id=v1")));
        Assert.Equal("您没有此操作的权限", Message(await app.Call("/app/surveys", "method=del&id=v1")));
        var row = Rows(await app.Call("/app/surveys", "method=pager")).Single();
        // The refused switch must leave the state at its seeded 1.
        Assert.Equal(1, row.GetProperty("state").GetInt32());
    }
}
