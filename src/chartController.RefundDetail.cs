/*
 * Builds the refund detail report as one HTML table string and hands it to the shared chart view.
 * The action reads the controller's report window (start, end), optional organ filter, tenant key,
 * database context and cell styles. It writes a title row, a period label row and a header row,
 * then one row per matching refund in creation order. A totals row is added only when at least one
 * refund row was written, and an unbordered signature row closes the table.
 */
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
            // The title and label rows span this many columns, so it must equal the nine header
            // and body cells written below.
            int colspan = 9;
            string table = "";
            string title = WebUtility.HtmlEncode(Organ.GetFullName(icommon, organ)) + "退费明细表";
            table += "<tr><td colspan=\"" + colspan + "\" style=\"font-weight:bolder;font-size:18pt;line-height:30pt;border:" + borderStyle + "\">" + title + "</td></tr>";
            string label = "日期：" + start.ToString("yyyy-MM-dd");
            // A single-day window keeps the date label; the checks below compare formatted dates,
            // so times of day are ignored.
            if (start.ToString("yyyy-MM-dd") != end.ToString("yyyy-MM-dd"))
            {
                // Whole-month case: a start on the 1st whose end is the last day of that month
                // gives a label such as "时间：yyyy-MM月".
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
            table += "<tr><td colspan=\"" + colspan + "\" style=\"text-align:left;border:" + borderStyle + "\">&nbsp;" + label + "</td></tr>";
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

            // The excluded ids are read into an array first so that the predicate below can test
            // membership against a fixed set.
            var testIds = db.FeeScale.Where(w => w.wkey == _wkey && w.feenumber.StartsWith("TEST")).Select(s => s.id).ToArray();
            // Both window bounds are inclusive and are compared as Unix values of start and end.
            Expression<Func<Refund, bool>> where = r => r.wkey == _wkey && r.state == 3 && r.create >= DateTools.GetUnix(start) && r.create <= DateTools.GetUnix(end) && !testIds.Contains(r.feescale);
            if (!string.IsNullOrEmpty(organ))
            {
                where = where.And(a => a.organ == organ);
            }
            int count = 0;
            // All fee scales of the tenant are loaded once and searched in memory for each refund.
            var scales = db.FeeScale.Where(a => a.wkey == _wkey).ToList();
            var refunds = db.Refund.Where(where).ToList();
            // Rows are sorted here for display only; the unsorted refunds list is reused for the
            // totals.
            foreach (var refund in refunds.OrderBy(a => a.create))
            {
                var fs = scales.Where(x => x.id == refund.feescale).FirstOrDefault();
                // A refund whose fee scale is not found is still listed under a placeholder name
                // with an empty code.
                if (fs == null) fs = new FeeScale { name = "其他", feenumber = "", price = 0 };
                // One student lookup is made per refund row; a missing student leaves its cells empty.
                var student = db.Student.Where(x => x.wkey == _wkey && x.id == refund.student).FirstOrDefault();
                string row = "<tr>";
                // The row number increments only for rendered rows, so count also tells whether any
                // rows exist.
                row += "<td style=\"border:" + borderStyle + "\">" + (++count) + "</td>";
                row += "<td style=\"border:" + borderStyle + "\">" + WebUtility.HtmlEncode(fs.feenumber) + "</td>";
                row += "<td style=\"border:" + borderStyle + "\">" + WebUtility.HtmlEncode(fs.name) + "</td>";
                row += "<td style=\"border:" + borderStyle + "\">" + WebUtility.HtmlEncode(student?.name) + "</td>";
                row += "<td style=\"border:" + borderStyle + "\">" + WebUtility.HtmlEncode(student?.studentid) + "</td>";
                // A zero count is shown as an empty cell; otherwise two decimals are kept, e.g.
                // 1.5 prints as 1.50.
                row += "<td style=\"border:" + borderStyle + "\">" + (refund.count.ToString("F2") == "0.00" ? "" : refund.count.ToString("F2")) + "</td>";
                row += "<td style=\"text-align:right;border:" + borderStyle + "\">" + refund.amount.ToString("F2") + "</td>";
                row += "<td style=\"border:" + borderStyle + "\">" + DateTools.FormatUnix(refund.create, "yyyy-MM-dd") + "</td>";
                row += "<td style=\"text-align:left;border:" + borderStyle + "\">" + WebUtility.HtmlEncode(refund.reasons) + "</td>";
                row += "</tr>";
                // Any cell holding exactly 0.00, such as a zero amount, is blanked before the row
                // is appended.
                table += row.Replace(">0.00</td>", "></td>");
            }
            if (count > 0)
            {
                string total = "<tr>";
                total += "<td style=\"" + summarStyle + "border:" + borderStyle + "\"></td>";
                total += "<td style=\"" + summarStyle + "border:" + borderStyle + "\"></td>";
                total += "<td style=\"" + summarStyle + "border:" + borderStyle + "\">合计</td>";
                total += "<td style=\"" + summarStyle + "border:" + borderStyle + "\"></td>";
                total += "<td style=\"" + summarStyle + "border:" + borderStyle + "\"></td>";
                // Whole-number totals lose their decimals, so 3.00 becomes 3 while 2.50 is kept as
                // is.
                total += "<td style=\"" + summarStyle + "border:" + borderStyle + "\">" + refunds.Sum(a => a.count).ToString("F2").Replace(".00", "") + "</td>";
                total += "<td style=\"" + summarStyle + "text-align:right;border:" + borderStyle + "\">" + refunds.Sum(a => a.amount).ToString("F2") + "</td>";
                total += "<td style=\"" + summarStyle + "border:" + borderStyle + "\"></td>";
                total += "<td style=\"" + summarStyle + "border:" + borderStyle + "\"></td>";
                total += "</tr>";
                // A zero amount total is blanked the same way as in body rows.
                table += total.Replace(">0.00</td>", "></td>");
            }
            // The signature row has nine borderless cells, so its labels fall under fixed columns
            // of the grid.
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
            // The view reads the finished markup from ViewBag.Table, so the string must be
            // complete before the view is returned.
            ViewBag.Table = table;
            return View("~/Views/_chart.cshtml");
        }
    }
}
