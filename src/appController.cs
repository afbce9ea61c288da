/*
 * Serves the admin pages for custom questionnaires: the questions of a questionnaire, the options
 * of a question, and the surveys that use a questionnaire. Each action branches on the value of
 * method. "set" validates request fields and saves, "del" soft-deletes by setting isdel to 1,
 * "get" returns one record as JSON, and "pager" returns a list. Any other value renders a Razor
 * view. Every query is filtered by _wkey, so records are only read and written within that key.
 * Only the set, del and switch branches check the School_Questionary_Editor permission.
 */
using Microsoft.AspNetCore.Mvc;
using System;
using System.Linq;
using Wlniao;
using Wlniao.i;
using System.Data;
using System.Diagnostics;
using Wlniao.Serialization;
using App.Models;
using Microsoft.Extensions.DependencyInjection;

namespace App.Controllers
{
    public partial class appController : iController
    {
        /// <summary>
        /// Each read of db resolves MyContext from the current request's service provider again.
        /// Whether that yields one shared context per request depends on how MyContext is
        /// registered.
        /// </summary>
        MyContext db => HttpContext.RequestServices.GetService<MyContext>();
        /// <summary>
        /// 定制问卷问题管理
        /// </summary>
        public IActionResult question()
        {
            // This questionnaire id is the parent given to newly created questions. The pager and
            // view branches also filter by it.
            var questionary = GetRequest("questionary");
            if (method == "set")
            {
                if (Permission("School_Questionary_Editor"))
                {
                    string id = GetRequest("id");
                    // An empty id means create. A non-empty id is looked up only among rows with
                    // the caller's _wkey.
                    var m = string.IsNullOrEmpty(id) ? null : db.Question.Where(a => a.wkey == _wkey && a.id == id).FirstOrDefault();
                    // A record that is found but belongs to a different questionnaire is treated
                    // like a missing one. An edit therefore cannot move a question between
                    // questionnaires. It only falls through to creating a new Question when no id
                    // was sent.
                    if (m == null || m.questionary != questionary)
                    {
                        if (string.IsNullOrEmpty(id))
                        {
                            m = new Question
                            {
                                wkey = _wkey,
                                isdel = 0,
                                questionary = questionary,
                                create = DateTools.GetUnix()
                            };
                        }
                        else
                        {
                            return Json(new
                            {
                                message = "提交失败，要编辑的记录无效"
                            });
                        }
                    }
                    // These fields are overwritten from the request for both new and existing
                    // records, before any validation. A failed check below returns before Add,
                    // Update or SaveChanges.
                    m.type = GetRequestInt("type");
                    m.index = GetRequest("index");
                    m.title = GetRequest("title");
                    m.category = GetRequest("category");
                    if (string.IsNullOrEmpty(m.questionary))
                    {
                        return Json(new
                        {
                            message = "请先选择要管理的问卷"
                        });
                    }
                    if (string.IsNullOrEmpty(m.index))
                    {
                        return Json(new
                        {
                            message = "问题序号不能为空，请填写"
                        });
                    }
                    if (string.IsNullOrEmpty(m.title))
                    {
                        return Json(new
                        {
                            message = "问题名称不能为空，请填写"
                        });
                    }
                    // An empty id marks a record built above. It gets a fresh id from
                    // MyContext.NewId before being added, while a loaded record is marked for
                    // update.
                    if (string.IsNullOrEmpty(m.id))
                    {
                        m.id = MyContext.NewId();
                        db.Add(m);
                    }
                    else
                    {
                        db.Update(m);
                    }
                    // SaveChanges returns the number of rows written, and 0 is reported as
                    // failure. In EF Core, Update marks every property modified, so an edit that
                    // changes no values still counts as a write.
                    if (db.SaveChanges() > 0)
                    {
                        return Json(new
                        {
                            success = true,
                            message = "提交成功，操作已保存"
                        });
                    }
                    return Json(new
                    {
                        message = "提交失败，您的操作未保存"
                    });
                }
                // Reached only when the permission check above fails. No data has been read or
                // changed at this point.
                return NoPermission(false);
            }
            else if (method == "del")
            {
                if (Permission("School_Questionary_Editor"))
                {
                    string id = GetRequest("id");
                    // The lookup ignores isdel and the questionary parameter, so any question
                    // under _wkey can be deleted by id, even one already deleted.
                    var m = db.Question.Where(a => a.wkey == _wkey && a.id == id).FirstOrDefault();
                    if (m == null)
                    {
                        // A missing record is reported with success true, so the client treats the
                        // delete as done.
                        return Json(new
                        {
                            success = true,
                            message = "要删除的记录无效"
                        });
                    }
                    // Soft delete: the row stays in the table, but isdel 1 excludes it from the
                    // pager count and rows.
                    m.isdel = 1;
                    db.Update(m);
                    if (db.SaveChanges() > 0)
                    {
                        return Json(new
                        {
                            success = true,
                            message = "提交成功，记录已删除"
                        });
                    }
                    return Json(new
                    {
                        message = "提交失败，记录未删除"
                    });
                }
                return NoPermission(false);
            }
            else if (method == "get")
            {
                // The get branch checks no permission and does not filter on isdel, so a
                // soft-deleted question is still returned by id.
                string id = GetRequest("id");
                var m = db.Question.Where(a => a.wkey == _wkey && a.id == id).FirstOrDefault();
                if (m == null)
                {
                    // A missing record yields an empty string body instead of a JSON object.
                    return JsonStr("");
                }
                else
                {
                    return Json(new
                    {
                        id = m.id,
                        type = m.type,
                        index = m.index,
                        title = m.title,
                        category = m.category
                    });
                }
            }
            else if (method == "pager")
            {
                // The total uses exactly the same filter as the row query below, so it equals the
                // number of rows added. Page and size are only copied into the result.
                var pager = new Pager<object>
                {
                    page = GetRequestInt("page"),
                    size = GetRequestInt("rows"),
                    total = db.Question.Where(a => a.wkey == _wkey && a.isdel == 0 && a.questionary == questionary).Count()
                };
                // The database sorts by index as text; after ToList the rows are sorted in memory
                // by the numeric value of index (ToInt), the text order kept among equal numbers.
                // The whole filtered set is returned regardless of page and size.
                foreach (var m in db.Question.Where(a => a.wkey == _wkey && a.isdel == 0 && a.questionary == questionary).OrderBy(a => a.index).ToList().OrderBy(c => c.index.ToInt()))
                {
                    // Maps the numeric type to a display label. For example, type 2 gives "多选",
                    // and any value outside 0 to 3 gives "其它".
                    string typename = "";
                    m.type.Switch<int, string>(s => typename = s)
                    .Case(0, "打分")
                    .Case(1, "单选")
                    .Case(2, "多选")
                    .Case(3, "填写")
                    .Default("其它");
                    pager.rows.Add(new
                    {
                        id = m.id,
                        type = m.type,
                        index = m.index,
                        title = m.title,
                        category = m.category,
                        typename = typename
                    });
                }
                return Json(pager);
            }
            else
            {
                // Default branch: loads the questionnaire to show. An empty questionary parameter
                // skips the query and leaves m null.
                var m = string.IsNullOrEmpty(questionary) ? null : db.Questionary.Where(a => a.wkey == _wkey && a.id == questionary).FirstOrDefault();
                // When the questionnaire is missing or soft-deleted, errorMsg is set and the
                // ViewBag values stay unset, but the same view is still returned.
                if (m == null || m.isdel == 1)
                {
                    errorMsg = "请先选择要管理的问卷";
                }
                else
                {
                    ViewBag.questionary = m.id;
                    ViewBag.Name = m.name;
                    // Categories are stored as one string and split on ASCII comma, full-width
                    // comma or space, then serialized as a JSON array for the view. For example,
                    // "A,B" becomes ["A","B"], and an empty value becomes "[]".
                    ViewBag.Categories = string.IsNullOrEmpty(m.categories) ? "[]" : Wlniao.Serialization.Json.ToString(m.categories.SplitBy(",", "，", " "));
                }
                return View("~/Views/survey/question.cshtml");
            }
        }
        /// <summary>
        /// 定制问卷问题选项管理
        /// </summary>
        public IActionResult questionoption()
        {
            // The parent question id for options. It filters the pager and view branches and must
            // match the stored question when an option is edited.
            string question = GetRequest("question");
            if (method == "set")
            {
                if (Permission("School_Questionary_Editor"))
                {
                    string id = GetRequest("id");
                    var m = string.IsNullOrEmpty(id) ? null : db.QuestionOption.Where(a => a.wkey == _wkey && a.id == id).FirstOrDefault();
                    // Same rule as for questions: an option found under another question is
                    // rejected, and a new option is only built when no id was sent.
                    if (m == null || m.question != question)
                    {
                        if (string.IsNullOrEmpty(id))
                        {
                            m = new QuestionOption
                            {
                                wkey = _wkey,
                                isdel = 0,
                                question = question
                            };
                        }
                        else
                        {
                            return Json(new
                            {
                                message = "提交失败，要编辑的记录无效"
                            });
                        }
                    }
                    m.flag = GetRequest("flag");
                    m.title = GetRequest("title");
                    m.question = GetRequest("question");
                    // isinput is read as an integer. The pager and get branches return it
                    // unchanged.
                    m.isinput = GetRequestInt("isinput");
                    if (string.IsNullOrEmpty(m.question))
                    {
                        return Json(new
                        {
                            message = "请先选择要管理的问题"
                        });
                    }
                    if (string.IsNullOrEmpty(m.flag))
                    {
                        return Json(new
                        {
                            message = "选项标志不能为空，请填写"
                        });
                    }
                    if (string.IsNullOrEmpty(m.title))
                    {
                        return Json(new
                        {
                            message = "选项名称不能为空，请填写"
                        });
                    }
                    // Same create-or-update choice as for questions: no id means a new row with a
                    // generated id.
                    if (string.IsNullOrEmpty(m.id))
                    {
                        m.id = MyContext.NewId();
                        db.Add(m);
                    }
                    else
                    {
                        db.Update(m);
                    }
                    if (db.SaveChanges() > 0)
                    {
                        return Json(new
                        {
                            success = true,
                            message = "提交成功，操作已保存"
                        });
                    }
                    return Json(new
                    {
                        message = "提交失败，您的操作未保存"
                    });
                }
                return NoPermission(false);
            }
            else if (method == "del")
            {
                if (Permission("School_Questionary_Editor"))
                {
                    string id = GetRequest("id");
                    // As with questions, the lookup ignores isdel and the parent question,
                    // matching only _wkey and id.
                    var m = db.QuestionOption.Where(a => a.wkey == _wkey && a.id == id).FirstOrDefault();
                    if (m == null)
                    {
                        return Json(new
                        {
                            success = true,
                            message = "要删除的记录无效"
                        });
                    }
                    m.isdel = 1;
                    db.Update(m);
                    if (db.SaveChanges() > 0)
                    {
                        return Json(new
                        {
                            success = true,
                            message = "提交成功，记录已删除"
                        });
                    }
                    return Json(new
                    {
                        message = "提交失败，记录未删除"
                    });
                }
                return NoPermission(false);
            }
            else if (method == "get")
            {
                string id = GetRequest("id");
                // No permission check and no isdel filter, so a soft-deleted option is still
                // returned by id.
                var m = db.QuestionOption.Where(a => a.wkey == _wkey && a.id == id).FirstOrDefault();
                if (m == null)
                {
                    return JsonStr("");
                }
                else
                {
                    return Json(new
                    {
                        id = m.id,
                        flag = m.flag,
                        title = m.title,
                        isinput = m.isinput
                    });
                }
            }
            else if (method == "pager")
            {
                var pager = new Pager<object>
                {
                    page = GetRequestInt("page"),
                    size = GetRequestInt("rows"),
                    total = db.QuestionOption.Where(a => a.wkey == _wkey && a.isdel == 0 && a.question == question).Count()
                };
                // Options are ordered only by flag as text in the database. Unlike questions,
                // there is no numeric re-sort, so a flag "10" comes before "2".
                foreach (var m in db.QuestionOption.Where(a => a.wkey == _wkey && a.isdel == 0 && a.question == question).OrderBy(c => c.flag).ToList())
                {
                    pager.rows.Add(new
                    {
                        id = m.id,
                        flag = m.flag,
                        title = m.title,
                        isinput = m.isinput
                    });
                }
                return Json(pager);
            }
            else
            {
                // Default branch: loads the parent question. Its title is shown as the page name,
                // and a missing or deleted question sets errorMsg instead.
                var m = string.IsNullOrEmpty(question) ? null : db.Question.Where(a => a.wkey == _wkey && a.id == question).FirstOrDefault();
                if (m == null || m.isdel == 1)
                {
                    errorMsg = "请先选择要管理的问题";
                }
                else
                {
                    ViewBag.question = m.id;
                    ViewBag.Name = m.title;
                }
                return View("~/Views/survey/questionoption.cshtml");
            }
        }
        /// <summary>
        /// 定制问卷调查管理
        /// </summary>
        public IActionResult surveys()
        {
            if (method == "set")
            {
                if (Permission("School_Questionary_Editor"))
                {
                    // set always builds a new survey with a fresh id. No id is read, so this
                    // branch never edits an existing survey. New surveys start with state 1, which
                    // the switch branch reports as enabled.
                    Surveys m = new Surveys
                    {
                        id = MyContext.NewId(),
                        wkey = _wkey,
                        create = DateTools.GetUnix(),
                        state = 1
                    };
                    m.title = GetRequest("title");
                    m.questionary = GetRequest("questionary");
                    // organ and classes may be empty. The pager then counts students across the
                    // wider scope.
                    m.organ = GetRequest("organ");
                    m.classes = GetRequest("classes");
                    m.student = "";
                    if (string.IsNullOrEmpty(m.title))
                    {
                        return Json(new
                        {
                            message = "调查名称不能为空，请填写"
                        });
                    }
                    // Only emptiness is checked here. The questionnaire id is not looked up, and
                    // the pager shows a null name if no Questionary row matches.
                    if (string.IsNullOrEmpty(m.questionary))
                    {
                        return Json(new
                        {
                            message = "调查使用的问卷未选择，请选择"
                        });
                    }
                    db.Add(m);
                    if (db.SaveChanges() > 0)
                    {
                        return Json(new
                        {
                            success = true,
                            message = "提交成功，操作已保存"
                        });
                    }
                    return Json(new
                    {
                        message = "提交失败，您的操作未保存"
                    });
                }
                return NoPermission(false);
            }
            else if (method == "del")
            {
                if (Permission("School_Questionary_Editor"))
                {
                    string id = GetRequest("id");
                    // The lookup ignores isdel, so an already deleted survey can be deleted again
                    // and still report success.
                    var m = db.Surveys.Where(a => a.wkey == _wkey && a.id == id).FirstOrDefault();
                    if (m == null)
                    {
                        return Json(new
                        {
                            success = true,
                            message = "要删除的记录无效"
                        });
                    }
                    m.isdel = 1;
                    db.Update(m);
                    if (db.SaveChanges() > 0)
                    {
                        return Json(new
                        {
                            success = true,
                            message = "提交成功，记录已删除"
                        });
                    }
                    return Json(new
                    {
                        message = "提交失败，记录未删除"
                    });
                }
                return NoPermission(false);
            }
            else if (method == "switch")
            {
                if (Permission("School_Questionary_Editor"))
                {
                    string id = GetRequest("id");
                    var m = db.Surveys.Where(a => a.wkey == _wkey && a.id == id).FirstOrDefault();
                    // A missing survey is reported with success true, like the delete branches.
                    if (m == null)
                    {
                        return Json(new
                        {
                            success = true,
                            message = "要操作的记录无效"
                        });
                    }
                    // Toggles between the two states: 0 becomes 1, and any other value becomes 0.
                    // For example, a survey at state 1 becomes 0 and the message says it was
                    // disabled.
                    if (m.state == 0)
                    {
                        m.state = 1;
                    }
                    else
                    {
                        m.state = 0;
                    }
                    db.Update(m);
                    if (db.SaveChanges() > 0)
                    {
                        return Json(new
                        {
                            success = true,
                            message = "提交成功，记录已" + (m.state == 0 ? "停用" : "启用")
                        });
                    }
                    return Json(new
                    {
                        message = "提交失败，记录未更新"
                    });
                }
                return NoPermission(false);
            }
            else if (method == "pager")
            {
                var pager = new Pager<object>
                {
                    page = GetRequestInt("page"),
                    size = GetRequestInt("rows"),
                    total = db.Surveys.Where(a => a.wkey == _wkey && a.isdel == 0).Count()
                };
                // Surveys are listed newest first by creation time. As in the other pager
                // branches, every matching row is returned.
                foreach (var row in db.Surveys.Where(a => a.wkey == _wkey && a.isdel == 0).OrderByDescending(c => c.create).ToList())
                {
                    // Builds a deferred student query: not deleted, same _wkey, state below 2. It
                    // runs only when Count is called in the row below.
                    var students = db.Student.Where(a => a.del == 0 && a.wkey == _wkey && a.state < 2);
                    // The class filter applies only inside the organ filter. A survey with classes
                    // but no organ therefore counts every matching student under _wkey.
                    if (!string.IsNullOrEmpty(row.organ))
                    {
                        students = students.Where(a => a.organ == row.organ);
                        if (!string.IsNullOrEmpty(row.classes))
                        {
                            students = students.Where(a => a.classes == row.classes);
                        }
                    }
                    // Each survey row issues up to four more queries. These are the student count,
                    // the submission count (rows with submit above 0 and isdel 0), the class name
                    // and the questionnaire name.
                    pager.rows.Add(new
                    {
                        id = row.id,
                        state = row.state,
                        title = row.title,
                        student = students.Count(),
                        submit = db.SurveySubmit.Where(a => a.wkey == _wkey && a.isdel == 0 && a.submit > 0 && a.surveys == row.id).Count(),
                        organ = string.IsNullOrEmpty(row.organ) ? "" : Organ.GetName(icommon, row.organ),
                        classes = string.IsNullOrEmpty(row.classes) ? "" : db.Classes.Where(a => a.wkey == _wkey && a.id == row.classes).Select(a => a.name).FirstOrDefault(),
                        questionary = string.IsNullOrEmpty(row.questionary) ? "无效问卷" : db.Questionary.Where(a => a.wkey == _wkey && a.id == row.questionary).Select(a => a.name).FirstOrDefault(),
                        time = DateTools.FormatUnix(row.create, "yyyy-MM-dd")
                    });
                }
                return Json(pager);
            }
            else
            {
                // Default branch: only non-deleted questionnaires under _wkey are passed to the
                // view, reduced to id and name and serialized as a JSON string.
                ViewBag.Questionarys = Wlniao.Serialization.Json.ToString(db.Questionary.Where(a => a.wkey == _wkey && a.isdel == 0).Select(a => new { a.id, a.name }).ToList());
                return View("~/Views/survey/surveys.cshtml");
            }
        }
    }
}
