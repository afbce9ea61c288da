using System;
using System.Linq;
using System.Linq.Expressions;
using System.Net;
using Microsoft.AspNetCore.Mvc;
using Wlniao;
using Wlniao.i;
using App.Models;

namespace App.Controllers
{
    /// <summary>
    /// 各类统计报表业务控制器
    /// </summary>
    public partial class chartController : iController
    {
        /// <summary>
        /// 退费明细表
        /// </summary>
        /// <returns></returns>
        public IActionResult tfmxb()
        {
            // Column count for the report; every colspan row and the signature row must add up to
            // this many cells (nine).
            int c = 9;
            string table = "";
            string title = WebUtility.HtmlEncode(Organ.GetFullName(icommon, organ)) + "退费明细表";
            table += "<tr><td colspan=\"" + c + "\" style=\"font-weight:bolder;font-size:18pt;line-height:30pt;border:" + borderStyle + "\">" + title + "</td></tr>";
            string label = "日期：" + start.ToString("yyyy-MM-dd");
            if (start.ToString("yyyy-MM-dd") != end.ToString("yyyy-MM-dd"))
            {
                // A range from the 1st to the last day of one month, e.g. 2023-02-01 to
                // 2023-02-28, is labelled as that month; a full calendar year is labelled as the
                // year; any other range shows both dates.
                if (start.Day == 1 && start.AddMonths(1).AddDays(-1).ToString("yyyy-MM-dd") == end.ToString("yyyy-MM-dd"))
                {
                    label = "时间：" + start.ToString("yyyy-MM") + "月";
                }
                else if (start.AddYears(1).AddDays(-1).ToString("yyyy-MM-dd") == end.ToString("yyyy-MM-dd"))
                {
                    label = "时间：" + start.ToString("yyyy") + "年";
                }
                else
                {
                    label = "时间：" + start.ToString("yyyy-MM-dd") + " 至 " + end.ToString("yyyy-MM-dd");
                }
            }
            table += "<tr><td colspan=\"" + c + "\" style=\"text-align:left;border:" + borderStyle + "\">&nbsp;" + label + "</td></tr>";
            string head = "<tr style=\"\">";
            head += "<td style=\"font-weight:bolder;width:30pt;border:" + borderStyle + "\">序号</td>";
            head += "<td style=\"font-weight:bolder;width:52pt;border:" + borderStyle + "\">" + icommon.GetLabel("feenumber", "缴费代码") + "</td>";
            head += "<td style=\"font-weight:bolder;width:58pt;border:" + borderStyle + "\">费用名称</td>";
            head += "<td style=\"font-weight:bolder;width:58pt;border:" + borderStyle + "\">退款人姓名</td>";
            head += "<td style=\"font-weight:bolder;width:58pt;border:" + borderStyle + "\">" + icommon.GetLabel("studentid", "学号") + "</td>";
            head += "<td style=\"font-weight:bolder;width:38pt;border:" + borderStyle + "\">数量</td>";
            head += "<td style=\"font-weight:bolder;width:58pt;border:" + borderStyle + "\">金额（元）</td>";
            head += "<td style=\"font-weight:bolder;width:60pt;border:" + borderStyle + "\">退费日期</td>";
            head += "<td style=\"font-weight:bolder;width:168pt;border:" + borderStyle + "\">退费原因</td>";
            head += "</tr>";
            table += head;

            // Fees whose code starts with "TEST" are collected first so their refunds can be
            // excluded in the query below.
            var testIds = db.FeeScale.Where(w => w.wkey == _wkey && w.feenumber.StartsWith("TEST")).Select(s => s.id).ToArray();
            // Only refunds with state 3 count; the creation time is compared as a Unix value
            // against both ends of the period, inclusive.
            Expression<Func<Models.Refund, bool>> whe = r => r.wkey == _wkey && r.state == 3 && r.create >= DateTools.GetUnix(start) && r.create <= DateTools.GetUnix(end) && !testIds.Contains(r.feescale);
            if (!string.IsNullOrEmpty(organ))
            {
                // An empty organ means all paying units; otherwise rows are limited to that unit.
                whe = whe.And(a => a.organ == organ);
            }
            int t = 0;
            // All fee scales are loaded once and matched in memory, so refunds whose fee has been
            // removed still show a row.
            var fs = db.FeeScale.Where(a => a.wkey == _wkey).ToList();
            var lf = db.Refund.Where(whe).ToList();
            foreach (var a in lf.OrderBy(a => a.create))
            {
                var f = fs.Where(x => x.id == a.feescale).FirstOrDefault();
                // A refund with no matching fee is shown under the name "其他" with an empty code.
                if (f == null) f = new FeeScale { name = "其他", feenumber = "", price = 0 };
                // One student lookup is made per refund row; a missing student leaves its cells empty.
                var u = db.Student.Where(x => x.wkey == _wkey && x.id == a.student).FirstOrDefault();
                string s = "<tr>";
                // The row number increments only for rendered rows, so t also tells whether any
                // rows exist.
                s += "<td style=\"border:" + borderStyle + "\">" + (++t) + "</td>";
                s += "<td style=\"border:" + borderStyle + "\">" + WebUtility.HtmlEncode(f.feenumber) + "</td>";
                s += "<td style=\"border:" + borderStyle + "\">" + WebUtility.HtmlEncode(f.name) + "</td>";
                s += "<td style=\"border:" + borderStyle + "\">" + WebUtility.HtmlEncode(u?.name) + "</td>";
                s += "<td style=\"border:" + borderStyle + "\">" + WebUtility.HtmlEncode(u?.studentid) + "</td>";
                // A quantity of zero is shown as an empty cell rather than 0.00.
                s += "<td style=\"border:" + borderStyle + "\">" + (a.count.ToString("F2") == "0.00" ? "" : a.count.ToString("F2")) + "</td>";
                s += "<td style=\"text-align:right;border:" + borderStyle + "\">" + a.amount.ToString("F2") + "</td>";
                s += "<td style=\"border:" + borderStyle + "\">" + DateTools.FormatUnix(a.create, "yyyy-MM-dd") + "</td>";
                s += "<td style=\"text-align:left;border:" + borderStyle + "\">" + WebUtility.HtmlEncode(a.reasons) + "</td>";
                s += "</tr>";
                // Any cell holding exactly 0.00, such as a zero amount, is blanked.
                table += s.Replace(">0.00</td>", "></td>");
            }
            // The totals row is written only when at least one refund was listed.
            if (t > 0)
            {
                double tf = lf.Sum(a => a.amount);
                string e = "<tr>";
                e += "<td style=\"" + summarStyle + "border:" + borderStyle + "\"></td>";
                e += "<td style=\"" + summarStyle + "border:" + borderStyle + "\"></td>";
                e += "<td style=\"" + summarStyle + "border:" + borderStyle + "\">合计</td>";
                e += "<td style=\"" + summarStyle + "border:" + borderStyle + "\"></td>";
                e += "<td style=\"" + summarStyle + "border:" + borderStyle + "\"></td>";
                // A whole-number quantity total drops its ".00", e.g. 12.00 becomes 12.
                e += "<td style=\"" + summarStyle + "border:" + borderStyle + "\">" + lf.Sum(a => a.count).ToString("F2").Replace(".00", "") + "</td>";
                e += "<td style=\"" + summarStyle + "text-align:right;border:" + borderStyle + "\">" + lf.Sum(a => a.amount).ToString("F2") + "</td>";
                e += "<td style=\"" + summarStyle + "border:" + borderStyle + "\"></td>";
                e += "<td style=\"" + summarStyle + "border:" + borderStyle + "\"></td>";
                e += "</tr>";
                table += e.Replace(">0.00</td>", "></td>");
            }
            {
                // The signature row is always added, even for an empty period.
                string foot = "<tr>";
                foot += "<td style=\"border:0\"></td>";
                foot += "<td style=\"border:0;text-align:left;\">制表：</td>";
                foot += "<td style=\"border:0\"></td>";
                foot += "<td style=\"border:0\"></td>";
                foot += "<td style=\"border:0;text-align:left;\">审核：</td>";
                foot += "<td style=\"border:0\"></td>";
                foot += "<td style=\"border:0\"></td>";
                foot += "<td style=\"border:0;text-align:left;\">财务：</td>";
                foot += "<td style=\"border:0\"></td>";
                foot += "</tr>";
                table += foot;
            }
            ViewBag.Table = table;
            return View("~/Views/_chart.cshtml");
        }
    }
}
