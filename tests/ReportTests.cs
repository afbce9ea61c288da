/*
 * Checks two report pages, skhzb (the summary) and tfmxb (the refund detail), by pulling table
 * rows out of the HTML with regular expressions. Each test seeds fee scales and students, adds
 * sales as linked FeeOrderDetail, FeeOrder and Pay rows sharing one id, and adds refunds. It then
 * compares cell text for the numbered rows and the totals row. The tests cover which records fall
 * inside a period and an organ, the payway columns, and settings that drop columns.
 */
using System.Text.RegularExpressions;
using App.Models;

namespace Tests;

public class ReportTests
{
    /// <summary>
    /// Covers the whole of March. Sales and refunds seeded at 15:00 on the 31st are expected inside
    /// it, and those at 00:00 on April 1 outside.
    /// </summary>
    const string March = "start=2026-03-01&end=2026-03-31";

    /// <summary>
    /// Parses the time as local time, the same way DateTools.GetUnix treats an unspecified
    /// DateTime, so the boundary cases match whatever the machine's time zone.
    /// </summary>
    static long At(string time) => new DateTimeOffset(DateTime.Parse(time)).ToUnixTimeSeconds();

    // The table's rows, each as the text of its cells.
    static async Task<string[][]> Table(AppFactory app, string url) =>
        Regex.Matches(await app.Page(url), "<tr[^>]*>(.*?)</tr>")
            .Select(tr => Regex.Matches(tr.Groups[1].Value, "<td[^>]*>(.*?)</td>").Select(td => td.Groups[1].Value).ToArray()).ToArray();

    /// <summary>
    /// Keeps only rows whose first cell is an integer, dropping the title, header, totals and
    /// sign-off rows.
    /// </summary>
    static string[][] Numbered(string[][] rows) => rows.Where(r => r.Length > 1 && int.TryParse(r[0], out _)).ToArray();
    /// <summary>
    /// Returns null when no row contains the totals label, as in an empty period.
    /// </summary>
    static string[] Totals(string[][] rows) => rows.SingleOrDefault(r => r.Contains("合计"));

    /// <summary>
    /// Fee scale ft, with feenumber TEST1, is the test item that the reports are expected to leave
    /// out.
    /// </summary>
    static AppFactory WithFees(Dictionary<string, string> settings = null)
    {
        var app = new AppFactory(settings);
        app.Add(new FeeScale { id = "f1", wkey = "school", feenumber = "F1", name = "校服", product = "夏装", price = 30 },
            new FeeScale { id = "ft", wkey = "school", feenumber = "TEST1", name = "测试", price = 1 },
            new Student { id = "s1", wkey = "school", name = "张三", studentid = "001" },
            new Student { id = "s2", wkey = "school", name = "李四", studentid = "002" });
        return app;
    }

    /// <summary>
    /// Pay.payamount is amount minus discount; with amount 30 and discount 5 the report shows
    /// 25.00.
    /// </summary>
    static void Sale(AppFactory app, string id, int payway, double count, double amount, double discount = 0, string time = "2026-03-10 09:00", string feescale = "f1", string organ = "primary", int ispay = 1)
        => app.Add(new FeeOrderDetail { id = id, wkey = "school", organ = organ, feeorder = id, feescale = feescale, count = count, amount = amount, discount = discount },
            new FeeOrder { id = id, ispay = ispay, payid = id },
            new Pay { id = id, payway = payway, paytime = At(time), payamount = amount - discount });

    /// <summary>
    /// The default state is 3, the only refund state the tests expect the reports to show.
    /// </summary>
    static void Refund(AppFactory app, string id, int payway, double count, double amount, string student = "s1", string time = "2026-03-12 09:00", string feescale = "f1", string organ = "primary", int state = 3)
        => app.Add(new Refund { id = id, wkey = "school", state = state, create = At(time), organ = organ, feescale = feescale, student = student, count = count, amount = amount, payway = payway, reasons = "原因" + id });

    [Fact]
    public async Task SummaryListsSalesPerPriceRefundsAndTotals()
    {
        using var app = WithFees();
        Sale(app, "a", 1, 2, 60);
        Sale(app, "b", 3, 1, 30, 5);
        Refund(app, "r", 0, 1, 30);
        var rows = await Table(app, "/chart/skhzb?" + March);
        Assert.Equal("示范学校收款汇总表", rows[0][0]);
        Assert.Contains("时间：2026-03月", rows[1][0]);
        // Sale b has amount 30 and discount 5 over one item, so it shows unit price 25.00 in the
        // payway 3 column. The refund shows a count of -1 and -30.00, and the last column totals
        // each line.
        Assert.Equal(new[]
        {
            new[] { "1", "F1", "夏装", "校服", "30.00", "2", "60.00", "", "", "", "", "60.00", "" },
            new[] { "2", "F1", "夏装", "校服", "25.00", "1", "", "", "25.00", "", "", "25.00", "" },
            new[] { "3", "F1", "夏装", "校服", "30.00", "-1", "", "", "", "-30.00", "", "-30.00", "" },
        }, Numbered(rows));
        // The count 2 is 2 + 1 - 1, and the total 55.00 is 60 + 25 - 30.
        Assert.Equal(new[] { "", "", "", "合计", "", "2", "60.00", "", "25.00", "-30.00", "", "55.00", "" }, Totals(rows));
        Assert.Contains("财务：", rows.Last());
    }

    [Fact]
    public async Task RefundDetailListsEachRefundWithItsStudentAndTotals()
    {
        using var app = WithFees();
        Refund(app, "r1", 0, 1, 30);
        Refund(app, "r2", 1, 2, 50, "s2", "2026-03-20 09:00");
        Refund(app, "r3", 0, 1, 10, "gone", "2026-03-25 09:00");
        var rows = await Table(app, "/chart/tfmxb?start=2026-03-01&end=2026-03-31");
        Assert.Equal("示范学校退费明细表", rows[0][0]);
        // Refund r3 names a student id that does not exist, so its name and number cells are
        // expected to be empty rather than the row being dropped.
        Assert.Equal(new[]
        {
            new[] { "1", "F1", "校服", "张三", "001", "1.00", "30.00", "2026-03-12", "原因r1" },
            new[] { "2", "F1", "校服", "李四", "002", "2.00", "50.00", "2026-03-20", "原因r2" },
            new[] { "3", "F1", "校服", "", "", "1.00", "10.00", "2026-03-25", "原因r3" },
        }, Numbered(rows));
        // The count 4 is 1 + 2 + 1, and the amount 90.00 is 30 + 50 + 10.
        Assert.Equal(new[] { "", "", "合计", "", "", "4", "90.00", "", "" }, Totals(rows));
    }

    [Fact]
    public async Task TestItemsUnpaidOrdersOutsideTimesAndUnfinishedRefundsAreLeftOut()
    {
        using var app = WithFees();
        Sale(app, "test", 1, 1, 7, feescale: "ft");
        Sale(app, "unpaid", 1, 1, 8, ispay: 0);
        Sale(app, "before", 1, 1, 9, time: "2026-02-28 23:59");
        Sale(app, "after", 1, 1, 10, time: "2026-04-01 00:00");
        Sale(app, "last", 1, 1, 11, time: "2026-03-31 15:00");
        Refund(app, "rtest", 0, 1, 7, feescale: "ft");
        Refund(app, "rstate", 0, 1, 8, state: 2);
        Refund(app, "rafter", 0, 1, 9, time: "2026-04-01 00:00");
        Refund(app, "rlast", 0, 1, 12, time: "2026-03-31 15:00");
        var summary = Numbered(await Table(app, "/chart/skhzb?" + March));
        // Only "last" (11) and "rlast" (12) survive. The test item, the unpaid order, the state-2
        // refund and both out-of-period times are all left out.
        Assert.Equal(new[] { "11.00", "-12.00" }, summary.Select(r => r[11]));
        var detail = Numbered(await Table(app, "/chart/tfmxb?" + March));
        Assert.Equal(new[] { "12.00" }, detail.Select(r => r[6]));
    }

    [Fact]
    public async Task OrganNarrowsBothReports()
    {
        using var app = WithFees();
        Sale(app, "p", 1, 1, 10);
        Sale(app, "m", 1, 1, 20, organ: "middle");
        Refund(app, "rp", 0, 1, 5);
        Refund(app, "rm", 0, 1, 6, organ: "middle");
        var summary = await Table(app, "/chart/skhzb?organ=middle&" + March);
        // The title is expected to carry the organ's name as well as the tenant's.
        Assert.Equal("示范学校中学部收款汇总表", summary[0][0]);
        Assert.Equal(new[] { "20.00", "-6.00" }, Numbered(summary).Select(r => r[11]));
        Assert.Equal(new[] { "6.00" }, Numbered(await Table(app, "/chart/tfmxb?organ=middle&" + March)).Select(r => r[6]));
    }

    [Fact]
    public async Task PaywaysFillTheirColumnsAndTotals()
    {
        using var app = WithFees();
        Sale(app, "online3", 3, 1, 30);
        Sale(app, "online4", 4, 1, 30);
        Sale(app, "card", 2, 1, 30);
        Sale(app, "transfer", 5, 1, 30);
        Sale(app, "balance", 6, 1, 30);
        Refund(app, "r0", 0, 1, 30);
        Refund(app, "r1", 1, 2, 60);
        var rows = await Table(app, "/chart/skhzb?" + March);
        // Cells 6 to 11 of the sale row: payway 2 gives 30 in cell 7, payways 3 and 4 together
        // give 60 in cell 8, payways 5 and 6 give 30 each in cells 9 and 10, and cell 11 holds the
        // 150 total.
        Assert.Equal(new[] { "", "30.00", "60.00", "30.00", "30.00", "150.00" }, Numbered(rows)[0][6..12]);
        // Refunds with payway 0 and 1 are expected in cells 9 and 10, negated, with -90 as their
        // line total.
        Assert.Equal(new[] { "", "", "", "-30.00", "-60.00", "-90.00" }, Numbered(rows)[1][6..12]);
        // Counts net to 5 - 1 - 2 = 2. Cell 9 nets 30 - 30 = 0 and is shown empty, cell 10 nets 30
        // - 60 = -30, and the overall total is 150 - 90 = 60.
        Assert.Equal(new[] { "2", "", "30.00", "60.00", "", "-30.00", "60.00" }, Totals(rows)[5..12]);
    }

    [Fact]
    public async Task PaywaySettingsDropTheirColumns()
    {
        using var app = WithFees(new() { ["settings:payway1"] = "false", ["settings:payway2"] = "false" });
        Sale(app, "cash", 1, 1, 30);
        var rows = await Table(app, "/chart/skhzb?" + March);
        // Turning off payway1 and payway2 drops two columns, so the title spans 11 columns instead
        // of 13.
        Assert.Equal("11", Regex.Match(await app.Page("/chart/skhzb?" + March), "colspan=\"(\\d+)\"").Groups[1].Value);
        Assert.All(rows.Skip(2), r => Assert.Equal(11, r.Length));
        Assert.Equal("缴费代码", rows[2][1]);
    }

    [Fact]
    public async Task AnEmptyPeriodHasNoTotalsButTheSignOff()
    {
        using var app = WithFees();
        foreach (var report in new[] { "skhzb", "tfmxb" })
        {
            // A period that starts and ends on one day is labelled with a date, not a month, and
            // is expected to have no totals row but still end with the sign-off.
            var rows = await Table(app, $"/chart/{report}?start=2026-03-05&end=2026-03-05");
            Assert.Contains("日期：2026-03-05", rows[1][0]);
            Assert.Null(Totals(rows));
            Assert.Contains("制表：", rows.Last());
        }
    }
}
