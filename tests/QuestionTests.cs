/*
 * Drives the question and option endpoints end to end. Each test starts the app on a SQLite file
 * of its own, seeds rows directly, and then posts forms whose method field picks the operation:
 * set, pager, get or del. The tests check the JSON answers or the rendered HTML. Together they
 * cover creating, editing, soft deleting, refusing empty fields, refusing mismatched or
 * unpermitted calls, and pager ordering.
 */
using System.Text.Json;
using App.Models;

namespace Tests;

public class QuestionTests
{
    static string Message(JsonElement answer) => answer.GetProperty("message").GetString();
    static string[] Column(JsonElement pager, string name) => pager.GetProperty("rows").EnumerateArray().Select(r => r.GetProperty(name).ToString()).ToArray();

    /// <summary>
    /// Seeds an active questionary q1 and a soft-deleted q2, both under wkey "school"; the tests
    /// use q1 as the parent and q2 as the deleted case.
    /// </summary>
    static AppFactory WithQuestionary(Dictionary<string, string> settings = null)
    {
        var app = new AppFactory(settings);
        app.Add(new Questionary { id = "q1", wkey = "school", isdel = 0, name = "满意度", categories = "a，b c" },
            new Questionary { id = "q2", wkey = "school", isdel = 1, name = "旧问卷" });
        return app;
    }

    [Fact]
    public async Task QuestionsAreCreatedEditedListedFetchedAndDeleted()
    {
        using var app = WithQuestionary();
        var page = await app.Page("/app/question?questionary=q1");
        Assert.Contains("满意度", page);
        // The page is expected to split the categories "a，b c" into a JSON array of three names.
        Assert.Contains("[\"a\",\"b\",\"c\"]", page);
        Assert.True((await app.Call("/app/question", "method=set&questionary=q1&index=1&title=T1&type=1&category=a")).GetProperty("success").GetBoolean());
        // The set answer is not read for an id, so the new row's id is taken from the pager, which
        // must hold exactly one row.
        var id = Column(await app.Call("/app/question", "method=pager&questionary=q1"), "id").Single();
        await app.Call("/app/question", $"method=set&questionary=q1&id={id}&index=1&title=T2&type=2&category=b");
        var pager = await app.Call("/app/question", "method=pager&questionary=q1");
        Assert.Equal(new[] { "T2" }, Column(pager, "title"));
        // Type 2 from the edit is expected to come back as its display name in typename, not as
        // the number.
        Assert.Equal(new[] { "多选" }, Column(pager, "typename"));
        Assert.Equal("b", (await app.Call("/app/question", $"method=get&id={id}")).GetProperty("category").GetString());
        Assert.Equal("提交成功，记录已删除", Message(await app.Call("/app/question", $"method=del&id={id}")));
        // After the delete the pager is expected to be empty, even though get can still return
        // soft-deleted rows, as a later test shows.
        Assert.Empty(Column(await app.Call("/app/question", "method=pager&questionary=q1"), "id"));
    }

    [Fact]
    public async Task OptionsAreCreatedEditedListedFetchedAndDeleted()
    {
        using var app = WithQuestionary();
        app.Add(new Question { id = "k1", wkey = "school", isdel = 0, questionary = "q1", index = "1", title = "食堂" });
        Assert.Contains("食堂", await app.Page("/app/questionoption?question=k1"));
        await app.Call("/app/questionoption", "method=set&question=k1&flag=A&title=O1&isinput=0");
        var id = Column(await app.Call("/app/questionoption", "method=pager&question=k1"), "id").Single();
        await app.Call("/app/questionoption", $"method=set&question=k1&id={id}&flag=A&title=O2&isinput=1");
        Assert.Equal(new[] { "O2" }, Column(await app.Call("/app/questionoption", "method=pager&question=k1"), "title"));
        Assert.Equal(1, (await app.Call("/app/questionoption", $"method=get&id={id}")).GetProperty("isinput").GetInt32());
        await app.Call("/app/questionoption", $"method=del&id={id}");
        Assert.Empty(Column(await app.Call("/app/questionoption", "method=pager&question=k1"), "id"));
    }

    [Fact]
    public async Task EmptyFieldsAreRefusedWithTheirMessages()
    {
        using var app = WithQuestionary();
        Assert.Equal("请先选择要管理的问卷", Message(await app.Call("/app/question", "method=set&index=1&title=T")));
        Assert.Equal("问题序号不能为空，请填写", Message(await app.Call("/app/question", "method=set&questionary=q1&title=T")));
        Assert.Equal("问题名称不能为空，请填写", Message(await app.Call("/app/question", "method=set&questionary=q1&index=1")));
        Assert.Equal("请先选择要管理的问题", Message(await app.Call("/app/questionoption", "method=set&flag=A&title=O")));
        Assert.Equal("选项标志不能为空，请填写", Message(await app.Call("/app/questionoption", "method=set&question=k1&title=O")));
        Assert.Equal("选项名称不能为空，请填写", Message(await app.Call("/app/questionoption", "method=set&question=k1&flag=A")));
        Assert.Empty(Column(await app.Call("/app/question", "method=pager&questionary=q1"), "id"));
    }

    [Fact]
    public async Task AnEditUnderAnotherQuestionaryIsRefused()
    {
        using var app = WithQuestionary();
        app.Add(new Question { id = "k1", wkey = "school", isdel = 0, questionary = "q1", index = "1", title = "食堂" });
        // k1 belongs to q1, so posting it under q3 must be refused, and the following get shows
        // its title unchanged.
        Assert.Equal("提交失败，要编辑的记录无效", Message(await app.Call("/app/question", "method=set&questionary=q3&id=k1&index=1&title=T")));
        Assert.Equal("食堂", (await app.Call("/app/question", "method=get&id=k1")).GetProperty("title").GetString());
    }

    [Fact]
    public async Task PagerSortsIndexByNumberAndLeavesDeletedOutWhileGetKeepsThem()
    {
        using var app = WithQuestionary();
        app.Add(new Question { id = "k10", wkey = "school", questionary = "q1", index = "10", title = "T10" },
            new Question { id = "k2", wkey = "school", questionary = "q1", index = "2", title = "T2" },
            new Question { id = "k3", wkey = "school", isdel = 1, questionary = "q1", index = "3", title = "T3" });
        var pager = await app.Call("/app/question", "method=pager&questionary=q1");
        // Rows are expected ordered numerically, "2" before "10". The soft-deleted k3 is left out,
        // so total is 2.
        Assert.Equal(new[] { "2", "10" }, Column(pager, "index"));
        Assert.Equal(2, pager.GetProperty("total").GetInt32());
        Assert.Equal("T3", (await app.Call("/app/question", "method=get&id=k3")).GetProperty("title").GetString());
        // For an unknown id the body is empty, so Call returns default and its ValueKind is
        // Undefined.
        Assert.Equal(JsonValueKind.Undefined, (await app.Call("/app/question", "method=get&id=none")).ValueKind);
    }

    [Fact]
    public async Task CallsWithoutThePermissionChangeNothing()
    {
        // An empty permissions string splits into no codes, so every Permission check fails.
        using var app = WithQuestionary(new() { ["permissions"] = "" });
        app.Add(new Question { id = "k1", wkey = "school", isdel = 0, questionary = "q1", index = "1", title = "食堂" });
        Assert.Equal("您没有此操作的权限", Message(await app.Call("/app/question", "method=set&questionary=q1&index=2&title=T")));
        Assert.Equal("您没有此操作的权限", Message(await app.Call("/app/question", "method=del&id=k1")));
        Assert.Equal("您没有此操作的权限", Message(await app.Call("/app/questionoption", "method=set&question=k1&flag=A&title=O")));
        // The refused calls must leave the seeded k1 as the only question and create no option.
        Assert.Equal(new[] { "k1" }, Column(await app.Call("/app/question", "method=pager&questionary=q1"), "id"));
        Assert.Empty(Column(await app.Call("/app/questionoption", "method=pager&question=k1"), "id"));
    }

    [Fact]
    public async Task PagesOfDeletedOrMissingRecordsShowTheirMessage()
    {
        using var app = WithQuestionary();
        // The soft-deleted q2 is expected to get the same message as a missing questionary, and so
        // is an unknown question.
        Assert.Contains("请先选择要管理的问卷", await app.Page("/app/question?questionary=q2"));
        Assert.Contains("请先选择要管理的问题", await app.Page("/app/questionoption?question=none"));
    }
}
