// Stand-in for the maker's framework helpers (dates, pager, string and expression extensions,
// JSON) that the controllers call; written from their calls, with only the members they use.
using System;
using System.Collections.Generic;
using System.Linq.Expressions;

namespace Wlniao
{
    public static class DateTools
    {
        public static long GetUnix() => DateTimeOffset.Now.ToUnixTimeSeconds();
        // An unspecified DateTime is taken as local time.
        public static long GetUnix(DateTime time) => new DateTimeOffset(time).ToUnixTimeSeconds();
        public static string FormatUnix(long unix, string format) => DateTimeOffset.FromUnixTimeSeconds(unix).LocalDateTime.ToString(format);
    }

    public class Pager<T>
    {
        public int page { get; set; }
        public int size { get; set; }
        public int total { get; set; }
        public List<T> rows { get; set; } = new List<T>();
    }

    public class SwitchCase<T, TResult>
    {
        T value;
        Action<TResult> action;
        bool matched;
        public SwitchCase(T value, Action<TResult> action) { this.value = value; this.action = action; }
        public SwitchCase<T, TResult> Case(T value, TResult result)
        {
            if (!matched && Equals(this.value, value)) { matched = true; action(result); }
            return this;
        }
        public void Default(TResult result)
        {
            if (!matched) action(result);
        }
    }

    public static class Extensions
    {
        public static int ToInt(this string str) => int.TryParse(str, out var i) ? i : 0;
        public static string[] SplitBy(this string str, params string[] separators) => str.Split(separators, StringSplitOptions.RemoveEmptyEntries);
        public static SwitchCase<T, TResult> Switch<T, TResult>(this T value, Action<TResult> action) => new SwitchCase<T, TResult>(value, action);
    }

    public static class ExpressionExtend
    {
        // EF Core inlines the invoked lambda, so the combined filter still translates to SQL.
        public static Expression<Func<T, bool>> And<T>(this Expression<Func<T, bool>> left, Expression<Func<T, bool>> right)
            => Expression.Lambda<Func<T, bool>>(Expression.AndAlso(left.Body, Expression.Invoke(right, left.Parameters)), left.Parameters);
    }
}

namespace Wlniao.Serialization
{
    public static class Json
    {
        public static string ToString(object value) => System.Text.Json.JsonSerializer.Serialize(value);
    }
}
