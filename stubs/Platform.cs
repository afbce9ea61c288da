// Stand-in for the maker's platform (sign-in, tenant key, permissions, settings, labels and
// organisations), a sign-in service that is not rebuilt: everything comes from the section
// "Platform" of the app's configuration.
using System.Linq;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace Wlniao.i
{
    public abstract class iController : Controller
    {
        IConfigurationSection platform => HttpContext.RequestServices.GetRequiredService<IConfiguration>().GetSection("Platform");
        protected string method => GetRequest("method");
        protected string _wkey => platform["wkey"] ?? "";
        protected Common icommon => new Common(platform);
        protected string errorMsg { get => ViewBag.errorMsg; set => ViewBag.errorMsg = value; }
        // The query string first, then the posted form; "" when absent.
        protected string GetRequest(string name)
        {
            string value = Request.Query[name];
            if (string.IsNullOrEmpty(value) && Request.HasFormContentType) value = Request.Form[name];
            return value ?? "";
        }
        protected int GetRequestInt(string name) => GetRequest(name).ToInt();
        protected bool Permission(string code) => (platform["permissions"] ?? "").SplitBy(",", " ").Contains(code);
        protected IActionResult NoPermission(bool success) => Json(new { success, message = "您没有此操作的权限" });
        protected IActionResult JsonStr(string json) => Content(json, "application/json");
    }

    public class Common
    {
        internal IConfigurationSection section;
        public Common(IConfigurationSection section) { this.section = section; }
        public string Setting(string key, string defaultValue) => section["settings:" + key] ?? defaultValue;
        public string GetLabel(string key, string defaultValue) => section["labels:" + key] ?? defaultValue;
    }

    public static class Organ
    {
        public static string GetName(Common common, string id) => common.section["organs:" + id] ?? "";
        // The tenant's name followed by the organisation's; the tenant's alone for an empty id.
        public static string GetFullName(Common common, string id) => common.section["name"] + (string.IsNullOrEmpty(id) ? "" : GetName(common, id));
    }
}
