/*
 * Builds an HTML table that sums paid fee income and completed refunds for a period and an
 * optional organisation, then hands it to a shared chart view. The one action reads the start, end
 * and organ request properties. It joins order details to paid orders and their payments, groups
 * the result by fee scale and then by unit price, and writes one row per group. Refund rows, a
 * totals row and a signature row follow. Two settings switch optional columns, so every row must
 * add its optional cells in the same order as the header. Fee scales whose fee number starts with
 * TEST are left out of both sales and refunds.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using Microsoft.AspNetCore.Mvc;
using Wlniao;
using App.Models;
using Microsoft.Extensions.DependencyInjection;
namespace App.Controllers
{
    public partial class chartController : Wlniao.i.iController
    {
        /// <summary>
        /// Resolved from the request's services on each access, so each use of db below makes a
        /// fresh GetService call.
        /// </summary>
        MyContext db => HttpContext.RequestServices.GetService<MyContext>();
        // The report period from the request (yyyy-MM-dd, today when absent), inclusive at both
        // ends: end is the last second of its day.
        DateTime start => DateTime.TryParse(GetRequest("start"), out var day) ? day.Date : DateTime.Today;
        DateTime end => (DateTime.TryParse(GetRequest("end"), out var day) ? day.Date : DateTime.Today).AddDays(1).AddSeconds(-1);
        // The organisation to report on; empty for all.
        string organ => GetRequest("organ");
        /// <summary>
        /// Style fragments pasted inside style attributes; summarStyle ends in a semicolon so that
        /// border can follow it directly.
        /// </summary>
        string borderStyle = "1px solid #000";
        string summarStyle = "font-weight:bolder;";
        /// <summary>
        /// Builds the whole table as one string in a fixed order: title, period label, header, sale
        /// rows, refund rows, totals and signatures. A running row counter ties the sale and refund
        /// sections together.
        /// </summary>
        public IActionResult skhzb()
        {
            // The settings are compared case-sensitively with "true", so any other stored value,
            // such as "True", hides that payment column.
            bool payway1 = icommon.Setting("payway1", "true") == "true";
            bool payway2 = icommon.Setting("payway2", "true") == "true";
            // There are 11 fixed columns, plus one for each enabled payment column. With both
            // enabled, colspan is 13, so the title and label cells span the full width.
            int colspan = 11;
            if (payway1) colspan++;
            if (payway2) colspan++;
            var html = "";
            var title = Wlniao.i.Organ.GetFullName(icommon,organ) + "收款汇总表";
            html += "<tr><td colspan=\"" + colspan + "\" style=\"font-weight:bolder;font-size:18pt;line-height:30pt;border:" + borderStyle + "\">" + title + "</td></tr>";
            var label = "日期：" + start.ToString("yyyy-MM-dd");
            // The period label depends on the range. The same day prints one date. A range from a
            // month's 1st to its last day prints the month, and a year-long range prints the year. Any
            // other range prints both dates.
            if(start.ToString("yyyy-MM-dd")!=end.ToString("yyyy-MM-dd"))
            {
                // A month is detected when start is the 1st and one month on, less a day, equals
                // end's date. For example, a start on the 1st of a 30-day month needs an end on
                // the 30th. Dates are compared as yyyy-MM-dd strings because end carries its last
                // second.
                if (start.Day == 1 && start.AddMonths(1).AddDays(-1).ToString("yyyy-MM-dd") == end.ToString("yyyy-MM-dd"))
                {
                    label = "时间：" + start.ToString("yyyy-MM") + "月";
                }
                else
                {
                    // This check does not need the 1st of January. Any span from a day to the day
                    // before it one year later prints only start's year.
                    if (start.AddYears(1).AddDays(-1).ToString("yyyy-MM-dd") == end.ToString("yyyy-MM-dd"))
                    {
                        label = "时间：" + start.ToString("yyyy") + "年";
                    }
                    else
                    {
                        label = "时间：" + start.ToString("yyyy-MM-dd") + " 至 " + end.ToString("yyyy-MM-dd");
                    }
                }
            }
            html += "<tr><td colspan=\"" + colspan + "\" style=\"text-align:left;border:" + borderStyle + "\">&nbsp;" + label + "</td></tr>";

            // Header row. The optional cash and card cells sit between sold quantity and online
            // payment, and every later row repeats that placement.
            string tr = "<tr style=\"\">";
            tr += "<td style=\"font-weight:bolder;width:30pt;border:" + borderStyle + "\">序号</td>";
            tr += "<td style=\"font-weight:bolder;width:58pt;border:" + borderStyle + "\">" + icommon.GetLabel("feenumber", "缴费代码") + "</td>";
            tr += "<td style=\"font-weight:bolder;width:58pt;border:" + borderStyle + "\">" + icommon.GetLabel("scaleproduct", "产品名称") + "</td>";
            tr += "<td style=\"font-weight:bolder;width:78pt;border:" + borderStyle + "\">费用名称</td>";
            tr += "<td style=\"font-weight:bolder;width:52pt;border:" + borderStyle + "\">单价（元）</td>";
            tr += "<td style=\"font-weight:bolder;width:52pt;border:" + borderStyle + "\">销售数量</td>";
            if (payway1)
            {
                tr += "<td style=\"font-weight:bolder;width:58pt;border:" + borderStyle + "\">现金</td>";
            }
            if (payway2)
            {
                tr += "<td style=\"font-weight:bolder;width:58pt;border:" + borderStyle + "\">刷卡</td>";
            }
            tr += "<td style=\"font-weight:bolder;width:58pt;border:" + borderStyle + "\">在线支付</td>";
            tr += "<td style=\"font-weight:bolder;width:58pt;border:" + borderStyle + "\">现金余额</td>";
            tr += "<td style=\"font-weight:bolder;width:58pt;border:" + borderStyle + "\">银行转账</td>";
            tr += "<td style=\"font-weight:bolder;width:58pt;border:" + borderStyle + "\">总金额</td>";
            tr += "<td style=\"font-weight:bolder;width:70pt;border:" + borderStyle + "\">备注</td>";
            tr += "</tr>";
            html += tr;

            // The test fee scale ids are fetched once into an array, so the same list can filter
            // both order details and refunds.
            var testIds = db.FeeScale.Where(w=>w.wkey == _wkey && w.feenumber.StartsWith("TEST")).Select(s=>s.id).ToArray();
            // The base filter is the current _wkey without test fee scales. The organ condition is
            // added only when an organisation is given, so an empty organ reports all.
            Expression<Func<FeeOrderDetail, bool>> where = c => c.wkey == _wkey && !testIds.Contains(c.feescale);
            if (!string.IsNullOrEmpty(organ))
            {
                where = ExpressionExtend.And<FeeOrderDetail>(where, a => a.organ == organ);
            }
            var count = 0;
            // Details join to their order on feeorder, and only orders with ispay 1 are kept. They
            // then join to the payment on payid, which supplies paytime, payway and payamount.
            // Paytime is bounded by the Unix times of start and end, inclusive. price is the net
            // unit price formatted as a two-decimal string, so later grouping matches on text.
            var list = db.FeeOrderDetail.Where(where).Join(db.FeeOrder, a => a.feeorder, b => b.id,
                (a, b) => new
                {
                    feescale = a.feescale,
                    count = a.count,
                    amount = a.amount,
                    discount = a.discount,
                    ispay = b.ispay,
                    payid = b.payid
                }).Where(a=>a.ispay ==1).Join(db.Pay, a => a.payid, c => c.id,
                (a, c) => new
                {
                    feescale = a.feescale,
                    count = a.count,
                    amount = a.amount,
                    discount = a.discount,
                    ispay = a.ispay,
                    payid = a.payid,
                    paytime = c.paytime,
                    payway = c.payway,
                    payamount = c.payamount,
                    price = ((a.amount - a.discount) / a.count).ToString("F2")
                }).Where(a=>a.paytime >= DateTools.GetUnix(start) && a.paytime <= DateTools.GetUnix(end)).ToList();

            // Fee scales are taken in ascending id order. Distinct keeps the first occurrence, so
            // that order survives.
            foreach (var feescale in list.OrderBy(a=>a.feescale).Select(a=>a.feescale).Distinct())
            {
                // Looked up per fee scale. An id with no matching FeeScale gets a placeholder
                // named 其他 with an empty fee number. Its product is not set, so the product cell
                // prints empty.
                var fs = db.FeeScale.Where(a=>a.wkey==_wkey && a.id == feescale).FirstOrDefault();
                if (fs == null)
                {
                    fs = new FeeScale()
                    {
                        name = "其他",
                        feenumber = "",
                        price = 0
                    };
                }
                // Prices are strings, so descending order compares text: "9.00" comes before
                // "10.00".
                var prices = list.Where(a => a.feescale == feescale).OrderByDescending(a=>a.price).Select(a=>a.price).Distinct().ToArray();
                foreach (var price in prices)
                {
                    // Each fee scale and price pair becomes one row. Its number comes from the
                    // shared count, which later continues through the refund rows.
                    var items = list.Where(a => a.feescale == feescale && a.price == price).ToList();
                    string item = "<tr>";
                    item += "<td style=\"border:" + borderStyle + "\">" + (++count) + "</td>";
                    item += "<td style=\"border:" + borderStyle + "\">" + fs.feenumber + "</td>";
                    item += "<td style=\"border:" + borderStyle + "\">" + fs.product + "</td>";
                    item += "<td style=\"border:" + borderStyle + "\">" + fs.name + "</td>";
                    item += "<td style=\"text-align:right;border:" + borderStyle + "\">" + price + "</td>";
                    // The summed quantity loses ".00" when it is whole: 3 prints as "3", but 2.5
                    // prints as "2.50".
                    item += "<td style=\"border:" + borderStyle + "\">" + items.Sum(a => a.count).ToString("F2").Replace(".00", "") + "</td>";
                    if (payway1)
                    {
                        // Amounts are net of discount. Payway 1 fills the cash column and payway 2
                        // the card column, but only when that column is enabled.
                        item += "<td style=\"text-align:right;border:" + borderStyle + "\">" + items.Where(a => a.payway == 1).Sum(a => (a.amount - a.discount)).ToString("F2") + "</td>";
                    }
                    if (payway2)
                    {
                        item += "<td style=\"text-align:right;border:" + borderStyle + "\">" + items.Where(a => a.payway == 2).Sum(a => (a.amount - a.discount)).ToString("F2") + "</td>";
                    }
                    // Payways 3 and 4 share the online column. Payway 6 goes to cash balance and
                    // payway 5 to bank transfer. Any other payway, or a disabled one, still counts
                    // in the total column.
                    item += "<td style=\"text-align:right;border:" + borderStyle + "\">" + items.Where(a => (a.payway == 3 || a.payway == 4)).Sum(a => (a.amount - a.discount)).ToString("F2") + "</td>";
                    item += "<td style=\"text-align:right;border:" + borderStyle + "\">" + items.Where(a => a.payway == 6).Sum(a => (a.amount - a.discount)).ToString("F2") + "</td>";
                    item += "<td style=\"text-align:right;border:" + borderStyle + "\">" + items.Where(a => a.payway == 5).Sum(a => (a.amount - a.discount)).ToString("F2") + "</td>";
                    item += "<td style=\"text-align:right;border:" + borderStyle + "\">" + items.Sum(a => (a.amount - a.discount)).ToString("F2") + "</td>";
                    item += "<td style=\"border:" + borderStyle + "\"></td>";
                    item += "</tr>";
                    // Any cell whose whole text is 0.00 is blanked, including a 0.00 unit price,
                    // so empty payment columns show nothing.
                    html += item.Replace(">0.00</td>", "></td>");
                }
            }

            // Refunds are filtered by state 3 and by their create time, not by a payment time. The
            // same test and organ exclusions apply as for sales.
            Expression<Func<Refund, bool>> refundWhere = a => a.wkey == _wkey && a.state == 3 && a.create >= DateTools.GetUnix(start) && a.create <= DateTools.GetUnix(end) && !testIds.Contains(a.feescale);
            if (!string.IsNullOrEmpty(organ))
            {
                refundWhere = ExpressionExtend.And<Refund>(refundWhere, a => a.organ == organ);
            }
            var refundCount = 0D;
            var refundBalance = 0D;
            var refundTransfer = 0D;
            // A refund's unit price is amount divided by count with no discount, formatted like
            // the sales prices so rows group the same way.
            var refunds = db.Refund.Where(refundWhere).Select(
                a =>
                new
                {
                    feescale = a.feescale,
                    amount = a.amount,
                    count = a.count,
                    payway = a.payway,
                    price = (a.amount / a.count).ToString("F2")
                }).ToList();
            // Same grouping as the sales section: fee scales by ascending id, with the 其他
            // placeholder for missing ones, then rows by descending price text.
            foreach (var feescale in refunds.OrderBy(a => a.feescale).Select(a => a.feescale).Distinct())
            {
                var fs = db.FeeScale.Where(a => a.wkey == _wkey && a.id == feescale).FirstOrDefault();
                if (fs == null)
                {
                    fs = new FeeScale()
                    {
                        name = "其他",
                        feenumber = "",
                        price = 0
                    };
                }
                var prices = refunds.Where(a => a.feescale == feescale).OrderByDescending(a => a.price).Select(a => a.price).Distinct().ToArray();
                foreach (var price in prices)
                {
                    var items = refunds.Where(a => a.feescale == feescale && a.price == price).ToList();
                    // Quantities and amounts are negated, so a refund of 50 shows as -50.00. The
                    // three running totals feed the totals row.
                    var itemCount = items.Sum(a => -a.count);
                    var itemBalance = items.Where(a => a.payway == 0).Sum(a => -a.amount);
                    var itemTransfer = items.Where(a => a.payway == 1).Sum(a => -a.amount);
                    refundCount += itemCount;
                    refundBalance += itemBalance;
                    refundTransfer += itemTransfer;

                    string item = "<tr>";
                    item += "<td style=\"border:" + borderStyle + "\">" + (++count) + "</td>";
                    item += "<td style=\"border:" + borderStyle + "\">" + fs.feenumber + "</td>";
                    item += "<td style=\"border:" + borderStyle + "\">" + fs.product + "</td>";
                    item += "<td style=\"border:" + borderStyle + "\">" + fs.name + "</td>";
                    item += "<td style=\"text-align:right;border:" + borderStyle + "\">" + price + "</td>";
                    item += "<td style=\"border:" + borderStyle + "\">" + itemCount.ToString("F2").Replace(".00", "") + "</td>";
                    // The cash, card and online cells stay empty for refunds but are still
                    // written, which keeps the later cells under their headers.
                    if (payway1)
                    {
                        item += "<td style=\"text-align:right;border:" + borderStyle + "\"></td>";
                    }
                    if (payway2)
                    {
                        item += "<td style=\"text-align:right;border:" + borderStyle + "\"></td>";
                    }
                    item += "<td style=\"text-align:right;border:" + borderStyle + "\"></td>";
                    // Refunds with payway 0 appear under cash balance and those with payway 1
                    // under bank transfer. This matches where the totals row adds refundBalance and
                    // refundTransfer.
                    item += "<td style=\"text-align:right;border:" + borderStyle + "\">" + itemBalance.ToString("F2") + "</td>";
                    item += "<td style=\"text-align:right;border:" + borderStyle + "\">" + itemTransfer.ToString("F2") + "</td>";
                    // The row total is only the balance and transfer parts. A refund with any
                    // other payway adds to the quantity but not to any amount.
                    item += "<td style=\"text-align:right;border:" + borderStyle + "\">" + (itemBalance + itemTransfer).ToString("F2") + "</td>";
                    item += "<td style=\"border:" + borderStyle + "\"></td>";
                    item += "</tr>";
                    html += item.Replace(">0.00</td>", "></td>");
                }
            }

            // count is above zero only when at least one sale or refund row was written, so an
            // empty period gets no totals row.
            if (count > 0)
            {
                string addtr = "<tr>";
                addtr += "<td style=\"" + summarStyle + "border:" + borderStyle + "\"></td>";
                addtr += "<td style=\"" + summarStyle + "border:" + borderStyle + "\"></td>";
                addtr += "<td style=\"" + summarStyle + "border:" + borderStyle + "\"></td>";
                addtr += "<td style=\"" + summarStyle + "border:" + borderStyle + "\">合计</td>";
                addtr += "<td style=\"" + summarStyle + "border:" + borderStyle + "\"></td>";
                // Total quantity is the sold count plus refundCount, which is already negative.
                // For example, 10 sold and 2 refunded prints 8.
                addtr += "<td style=\"" + summarStyle + "border:" + borderStyle + "\">" + (list.Sum(a => a.count) + refundCount).ToString("F2").Replace(".00","") + "</td>";
                if (payway1)
                {
                    // The payment column totals are recomputed over the full sales list, not
                    // summed from the printed rows, and follow the same payway-to-column mapping.
                    addtr += "<td style=\"" + summarStyle + "text-align:right;border:" + borderStyle + "\">" + list.Where(a => a.payway == 1).Sum(a => (a.amount - a.discount)).ToString("F2") + "</td>";
                }
                if (payway2)
                {
                    addtr += "<td style=\"" + summarStyle + "text-align:right;border:" + borderStyle + "\">" + list.Where(a => a.payway == 2).Sum(a => (a.amount - a.discount)).ToString("F2") + "</td>";
                }
                addtr += "<td style=\"" + summarStyle + "text-align:right;border:" + borderStyle + "\">" + list.Where(a => (a.payway == 3 || a.payway == 4)).Sum(a => (a.amount - a.discount)).ToString("F2") + "</td>";
                // Refund totals are added only to cash balance and bank transfer. The grand total
                // is therefore net sales minus all balance and transfer refunds.
                addtr += "<td style=\"" + summarStyle + "text-align:right;border:" + borderStyle + "\">" + (list.Where(a => a.payway == 6).Sum(a => (a.amount - a.discount)) + refundBalance).ToString("F2") + "</td>";
                addtr += "<td style=\"" + summarStyle + "text-align:right;border:" + borderStyle + "\">" + (list.Where(a => a.payway == 5).Sum(a => (a.amount - a.discount)) + refundTransfer).ToString("F2") + "</td>";
                addtr += "<td style=\"" + summarStyle + "text-align:right;border:" + borderStyle + "\">" + (list.Sum(a => (a.amount - a.discount)) + refundBalance + refundTransfer).ToString("F2") + "</td>";
                addtr += "<td style=\"" + summarStyle + "border:" + borderStyle + "\"></td>";
                addtr += "</tr>";
                html += addtr.Replace(">0.00</td>", "></td>");
            }

            // A borderless signature row with labels for preparer, reviewer and finance. Its
            // optional empty cells keep the cell count equal to colspan.
            string tr2 = "<tr>";
            tr2 += "<td style=\"border:0\"></td>";
            tr2 += "<td style=\"border:0\"></td>";
            tr2 += "<td style=\"border:0;text-align:left;\">制表：</td>";
            tr2 += "<td style=\"border:0\"></td>";
            tr2 += "<td style=\"border:0\"></td>";
            if (payway1)
            {
                tr2 += "<td style=\"border:0\"></td>";
            }
            if (payway2)
            {
                tr2 += "<td style=\"border:0\"></td>";
            }
            tr2 += "<td style=\"border:0;text-align:left;\">审核：</td>";
            tr2 += "<td style=\"border:0\"></td>";
            tr2 += "<td style=\"border:0\"></td>";
            tr2 += "<td style=\"border:0;text-align:left;\">财务：</td>";
            tr2 += "<td style=\"border:0\"></td>";
            tr2 += "<td style=\"border:0\"></td>";
            tr2 += "</tr>";
            html += tr2;
            // The finished markup goes through ViewBag.Table to the shared chart view, which this
            // action names by full path.
            ViewBag.Table = html;
            return View("~/Views/_chart.cshtml");
        }
    }
}
