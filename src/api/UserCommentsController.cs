/*
 * Provides a Web API for writing and reading user comments on an object, where the only accepted
 * scope is 5 and its objectId is a workflow instance Id. Both send and get call checkPermission
 * first, which finds the instance's form and requires the caller to have view permission on it, so
 * a refused request never touches comments. send creates or edits a comment in one context and,
 * for new comments only, asks ProccessEngine which groups to notify and sends each a message. get
 * reads one page of comments, attaches owner names, and marks the caller's comment notifications
 * for that object as read.
 */
using BLL.Log;
using BLL.Process;
using BLL.Process.Alert;
using BLL.Process.NotificationMnagaer;
using BLL.Security;
using static BLL.Security.Permissions;
using BLL.Workflow;
using EDMs;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Http;
using static BLL.Workflow.ProccessEngine;

namespace Web.api
{


    /// <summary>
    /// Each action opens its own DashboardAppDataEntities context and disposes it before returning,
    /// and identifies the caller by User.Identity.Name.
    /// </summary>
    public class UserCommentsController : ApiController
    {
        [HttpPost]
        public IHttpActionResult send(SendInfoModel model)
        {

            var routeinfo = LogManager.GetRouteInfo(this);
            using (var db = new DashboardAppDataEntities())
            {

                // A refused check throws UserErrorException before any comment is read or written.
                checkPermission(model.scope, model.objectId, routeinfo, db);

                tbl_UserComments comment = new tbl_UserComments();
                var user = Users.getUserByUsername(User.Identity.Name, db);
                // An id above zero edits; any other id, including 0 when omitted, creates a new
                // comment.
                if (model.id > 0)
                {
                    // Matching on Owner as well as Id limits edits to the caller's own comments,
                    // and a comment owned by someone else gets the same Access Denied as a missing
                    // one.
                    comment = db.tbl_UserComments.FirstOrDefault(m => m.Id == model.id && m.Owner == user.Id);
                    if (comment == null)
                    {
                        throw new UserErrorException("Access Denied");
                    }
                    comment.UpdateDateTime = DateTime.Now; 
                }
                else
                {
                    // DateTime and Owner are set only on create, so an edit keeps the original
                    // author and time and only sets UpdateDateTime.
                    db.tbl_UserComments.Add(comment);
                    comment.DateTime = DateTime.Now;
                    comment.Owner = user.Id;
                }
                comment.Message = model.message;
                comment.ReplayId = model.replayId;
                comment.ObjectId = model.objectId;
                comment.Scope = model.scope; 
                db.SaveChanges();


                // Runs after SaveChanges, so a failed save sends nothing, and edits send no
                // notifications.
                if (model.id == 0)
                {
                    var engine = new ProccessEngine(db, model.objectId, user, true);
                    engine.commentNotifyRoles(routeinfo).ForEach(notif =>
                    {

                        // The name and message are HTML-encoded here because this content is
                        // markup.
                        var normalMsg = new NotificationEventManager.SendModel()
                        {
                            title = string.Format("کامنت روی  گردش <b>{0}</b>", engine.process.Name),
                            content = string.Format(@"<div><b>{0} <small>{1}</small></b></div>
                                     <div>{2}</div>
                                    ", user.Username, System.Web.HttpUtility.HtmlEncode((user.FirstName + " " + user.LastName).Trim()), System.Web.HttpUtility.HtmlEncode(model.message)),
                        };
                        var smsMsg = new NotificationEventManager.SendModel()
                        {
                            title = string.Format("کامنت روی  گردش {0}", engine.process.Name),
                            content = string.Format("{0}-{1}\\n{2}", user.Username, (user.FirstName + " " + user.LastName).Trim(), model.message),
                        };

                        // An alertType of 2 gets the unencoded plain-text smsMsg, and every other
                        // value gets normalMsg.
                        var alertMsg = notif.alertType == 2 ? smsMsg : normalMsg;

                        // Each group from commentNotifyRoles is sent separately with its own
                        // users, a one-item alert type list and its color, plus a payload holding
                        // the object id, the instance FormId and the process Id and Name.
                        NotificationEventManager.Instance.sendNotify
                        (
                            new NotificationEventManager.GetManualMessage(alertMsg),
                            notif.users,
                            new List<int>() { notif.alertType },
                            notif.color,
                            routeinfo,
                            NotificationManager.TYPE_WORKFLOW_COMMENT,
                            new
                            {
                                id = model.objectId,
                                process = engine.processInstance.FormId,
                                flow = engine.process.Id,
                                name = engine.process.Name
                            }
                        );

                       
                    });


                }




            }
            return Ok(new { value = true });
        }


        [HttpGet]
        public IHttpActionResult get([System.Web.Http.FromUri]GetModel model)
        {

            var routeinfo = LogManager.GetRouteInfo(this);
            using (var db = new DashboardAppDataEntities())
            {
                checkPermission(model.scope, model.objectId, routeinfo, db);
                // Sorted newest first before paging, so skip 0 and take 10 return the ten newest
                // comments, and skip 10 the ten before those.
                var comments = db.tbl_UserComments.Where(m => m.Scope == model.scope && m.ObjectId == model.objectId).OrderByDescending(m => m.DateTime).Skip(model.skip).Take(model.take).ToList();
                var userIds = comments.Select(x => x.Owner).ToList();

                // Loads all owners in one query rather than one query per comment.
                var users = db.security_Users.Where(u => userIds.Contains(u.Id)).Select(m => new
                {
                    m.Id,
                    m.Username,
                    m.FirstName,
                    m.LastName
                }).ToList();
                var result = comments.Select(m =>
                {
                    // If no user matches, ownerUsername is null and ownerName is empty, since null
                    // + " " + null gives a single space and Trim removes it.
                    var user = users.FirstOrDefault(u => u.Id == m.Owner);
                    return new
                    {
                        m.Id,
                        m.Message,
                        DateTime = CommonUtils.PersianDateString(m.DateTime),
                        ownerUsername = user?.Username,
                        ownerName = (user?.FirstName + " " + user?.LastName).Trim()
                    };
                }).ToList();
                // Turns the newest-first page into oldest-first order for the response.
                result.Reverse();


                var owner = Users.getUserByUsername(User.Identity.Name, db);
                // Reading has a side effect: the caller's TYPE_WORKFLOW_COMMENT notifications for
                // this object are marked read.
                NotificationManager.SetReadAllNotification(db, NotificationManager.TYPE_WORKFLOW_COMMENT, model.objectId, owner.Id);

                return Ok(new { 

                    result = true,
                    comments = result,
                    owner = new
                    {
                        name = (owner.FirstName + " " + owner.LastName).Trim(),
                        ownerUsername = owner.Username
                    }
                });

            }
        }


        private void checkPermission(int scope, long objectId, LogManager.RouteInfo routeinfo, DashboardAppDataEntities db)
        {



            // Only scope 5 is accepted, and every other scope is refused.
            if (scope == 5)

            {


                var  formId= db.wrk_WorkflowInstances.Select(m => new {
                    m.FormId,
                    m.Id
                    
                }).FirstOrDefault(m => m.Id == objectId).FormId; 
                // Checks the permissions of routeinfo.username on that single form and keeps the
                // first entry.
                var userFormPemission = Permissions.getObjectPemissions((int)BLL.Dashboard.ObjectType.Form, new List<int>() { formId.Value }, routeinfo.username)
                .FirstOrDefault();
                // Comparing with true treats a missing entry and a null or false ViewPermission
                // alike, as denied.
                if (userFormPemission?.ViewPermission != true)
                {
                    throw new UserErrorException("Access Denied");
                }
            }
            else
                throw new UserErrorException("Access Denied");
        }




        public class SendInfoModel
        {
            public long id { get; set; }
            public int scope { get; set; }
            public long objectId { get; set; }
            public string message { get; set; }
            public long replayId { get; set; }
        }

        public class GetModel
        {
            public int scope { get; set; }
            public long objectId { get; set; }
            /// <summary>
            /// skip and take go straight to Skip and Take in get.
            /// </summary>
            public int skip { get; set; }
            public int take { get; set; }


        }
    }
}
