/*
 * Maps twelve tables to plain entity classes through EF Core, one DbSet each. No navigation
 * properties or foreign keys are configured. Rows refer to one another by keeping another row's
 * string id in a column: Question.questionary holds a Questionary id, QuestionOption.question a
 * Question id, and FeeOrderDetail.feeorder a FeeOrder id. Queries must therefore join by matching
 * those strings. Ten of the twelve entities carry a wkey column, and several carry an isdel or del
 * flag, so callers filter on these rather than the schema enforcing anything.
 */
using System;
using Microsoft.EntityFrameworkCore;

namespace App.Models
{
    public class MyContext : DbContext
    {
        /// <summary>
        /// The options, including the SQLite connection, come from the AddDbContext registration at
        /// startup.
        /// </summary>
        public MyContext(DbContextOptions<MyContext> options) : base(options) { }
        /// <summary>
        /// By EF Core convention each table takes the name of its DbSet property, and each entity's
        /// id property becomes its key.
        /// </summary>
        public DbSet<Question> Question { get; set; }
        public DbSet<Questionary> Questionary { get; set; }
        public DbSet<QuestionOption> QuestionOption { get; set; }
        public DbSet<Surveys> Surveys { get; set; }
        public DbSet<SurveySubmit> SurveySubmit { get; set; }
        public DbSet<Student> Student { get; set; }
        public DbSet<Classes> Classes { get; set; }
        public DbSet<FeeScale> FeeScale { get; set; }
        public DbSet<FeeOrderDetail> FeeOrderDetail { get; set; }
        public DbSet<FeeOrder> FeeOrder { get; set; }
        public DbSet<Pay> Pay { get; set; }
        public DbSet<Refund> Refund { get; set; }
        /// <summary>
        /// Format "N" gives 32 hex digits with no hyphens, which fits the string id columns.
        /// </summary>
        public static string NewId() => Guid.NewGuid().ToString("N");
    }
    public class Question
    {
        public string id { get; set; }
        public string wkey { get; set; }
        public int isdel { get; set; }
        public string questionary { get; set; }
        public long create { get; set; }
        public int type { get; set; }
        /// <summary>
        /// Stored as text, so ordering by this column alone would put "10" before "2"; the question
        /// tests expect the pager to order it by number.
        /// </summary>
        public string index { get; set; }
        public string title { get; set; }
        public string category { get; set; }
    }
    public class Questionary
    {
        public string id { get; set; }
        public string wkey { get; set; }
        public int isdel { get; set; }
        public string name { get; set; }
        /// <summary>
        /// Several categories share one string; the question page test expects "a，b c" to come out
        /// as three entries, with full-width commas and spaces acting as separators.
        /// </summary>
        public string categories { get; set; }
    }
    public class QuestionOption
    {
        public string id { get; set; }
        public string wkey { get; set; }
        public int isdel { get; set; }
        public string question { get; set; }
        public string flag { get; set; }
        public string title { get; set; }
        /// <summary>
        /// A 0 or 1 flag; the option test edits it from 0 to 1.
        /// </summary>
        public int isinput { get; set; }
    }
    public class Surveys
    {
        public string id { get; set; }
        public string wkey { get; set; }
        public int isdel { get; set; }
        public long create { get; set; }
        public int state { get; set; }
        public string title { get; set; }
        public string questionary { get; set; }
        public string organ { get; set; }
        public string classes { get; set; }
        public string student { get; set; }
    }
    public class SurveySubmit
    {
        public string id { get; set; }
        public string wkey { get; set; }
        public int isdel { get; set; }
        public string surveys { get; set; }
        /// <summary>
        /// The survey tests expect only rows with submit 1 and isdel 0 to be counted as submitted.
        /// </summary>
        public int submit { get; set; }
    }
    public class Student
    {
        public string id { get; set; }
        public string wkey { get; set; }
        /// <summary>
        /// Named del here, not isdel as in the survey tables.
        /// </summary>
        public int del { get; set; }
        public int state { get; set; }
        public string organ { get; set; }
        public string classes { get; set; }
        public string name { get; set; }
        public string studentid { get; set; }
    }
    public class Classes
    {
        public string id { get; set; }
        public string wkey { get; set; }
        public string name { get; set; }
    }
    public class FeeScale
    {
        public string id { get; set; }
        public string wkey { get; set; }
        public string feenumber { get; set; }
        public string name { get; set; }
        public string product { get; set; }
        public double price { get; set; }
    }
    public class FeeOrderDetail
    {
        public string id { get; set; }
        public string wkey { get; set; }
        public string organ { get; set; }
        public string feeorder { get; set; }
        public string feescale { get; set; }
        /// <summary>
        /// The report tests store the net paid amount as amount minus discount, and expect a line
        /// to show that net amount divided by count as its unit price.
        /// </summary>
        public double count { get; set; }
        public double amount { get; set; }
        public double discount { get; set; }
    }
    public class FeeOrder
    {
        public string id { get; set; }
        /// <summary>
        /// The report tests expect orders with ispay 0 to be left out of the summary.
        /// </summary>
        public int ispay { get; set; }
        public string payid { get; set; }
    }
    public class Pay
    {
        public string id { get; set; }
        /// <summary>
        /// Unix seconds; the report tests build it from local times.
        /// </summary>
        public long paytime { get; set; }
        public int payway { get; set; }
        public double payamount { get; set; }
    }
    public class Refund
    {
        public string id { get; set; }
        public string wkey { get; set; }
        /// <summary>
        /// The report tests expect only refunds in state 3 to appear.
        /// </summary>
        public int state { get; set; }
        public long create { get; set; }
        public string organ { get; set; }
        public string feescale { get; set; }
        public string student { get; set; }
        public double count { get; set; }
        public double amount { get; set; }
        public int payway { get; set; }
        public string reasons { get; set; }
    }
}
