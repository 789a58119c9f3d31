/*
 * Runs a web push sender: at startup the routes are registered, and the notifications controller
 * keeps every browser subscription in one static in-memory list shared by all requests, locked on
 * the list itself. Browsers post their subscription JSON, which is stored once per endpoint. A
 * send request takes a snapshot of the list and pushes a JSON title and message to each entry
 * through WebPush, signed with VAPID keys from the app settings. Failures for single endpoints are
 * collected and returned instead of stopping the loop. The list lives only in process memory, so
 * it is empty after each restart.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using System.Web;
using System.Web.Mvc;
using System.Configuration;
using WebPush;

namespace Push
{
    public class MvcApplication : System.Web.HttpApplication
    {
        protected void Application_Start()
        {
            AreaRegistration.RegisterAllAreas();
            // Area routes are added before the default route, so they are matched first.
            RouteConfig.RegisterRoutes(System.Web.Routing.RouteTable.Routes);
        }
    }
}



namespace Push.Controllers
{
    public class NotificationsController : Controller
    {
        public static List<Subscription> subscriptions = new List<Subscription>();

        public ActionResult Index()
        {
            // Copying under the lock gives the view a snapshot that later adds cannot change while
            // it renders.
            lock (subscriptions) return View(subscriptions.ToList());
        }

        [AcceptVerbs(HttpVerbs.Post)]
        public ActionResult Subscription(string sub)
        {
            // The value is read as the browser's subscription JSON, with endpoint at the top and
            // p256dh and auth under keys.
            dynamic s = JsonConvert.DeserializeObject(sub);
            string endpoint = s.endpoint;
            string p256dh = s.keys.p256dh;
            string auth = s.keys.auth;

            lock (subscriptions)
            {
                // The endpoint is the identity: if the same endpoint subscribes again, the first
                // record and its keys are kept.
                Subscription existing = subscriptions.Where(x => x.endpoint == endpoint).FirstOrDefault();
                if (existing == null)
                {
                    subscriptions.Add(new Subscription()
                    {
                        endpoint = endpoint,
                        auth = auth,
                        p256dh = p256dh,
                        agent = this.Request.UserAgent
                    });

                }
            }
            return Json(subscriptions.Count);
        }

        public ActionResult SendPushNotifications(string title, string message)
        {
            Response response = new Response();
            IList<string> errors = new List<string>();
            try
            {
                // If the title or message is empty, nothing is sent, and the reply has both
                // Success and Error false.
                if (!string.IsNullOrEmpty(title) && !string.IsNullOrEmpty(message))
                {
                    // For example, title "Hi" and message "Test" give
                    // {"title":"Hi","message":"Test"}, which the receiving script reads by those
                    // names.
                    string payload = JsonConvert.SerializeObject(new { title = title, message = message });

                    List<Subscription> targets;
                    // Sending works on a copy, so the lock is not held during network calls.
                    lock (subscriptions) targets = subscriptions.ToList();
                    foreach (Subscription subscription in targets)
                    {
                        var pushSubscription = new PushSubscription(subscription.endpoint, subscription.p256dh, subscription.auth);
                        var vapidDetails = new VapidDetails("mailto:contact@notifications.example",
                        ConfigurationManager.AppSettings["PublicKey"],
                        ConfigurationManager.AppSettings["PrivateKey"]);
                        
                        using (var client = new WebPushClient())
                            try
                            {
                                client.SendNotification(pushSubscription, payload, vapidDetails);
                            }
                            catch (WebPushException exception)
                            {
                                // The text carries the endpoint and the HTTP status, so the caller
                                // can tell which subscription failed.
                                errors.Add("Error: " + exception.Message + ". endoPoint:" + subscription.endpoint + "[Codigo:" + exception.StatusCode + "]");

                                exception.Data["PushEndpoint"] = subscription.endpoint;
                                exception.Data["StatusCode"] = exception.StatusCode;
                            
                            }
                    }
                    // Success is set even when some sends failed; callers must check Data for the
                    // error strings.
                    response.Success = true;
                    response.Data = errors;
                }
            }
            catch (Exception ex)
            {
                // Any other exception ends the whole loop, and its message is returned.
                response.Error = true;
                response.Message = ex.Message;
            }

            return Json(response, JsonRequestBehavior.AllowGet);
        }
        public ActionResult GenerateKey()
        {
            // Each call returns a new pair without saving it, so the settings used for sending do
            // not change.
            var keys = VapidHelper.GenerateVapidKeys();
            return Json(new{ PublicKey=keys.PublicKey, PrivateKey = keys.PrivateKey }, JsonRequestBehavior.AllowGet);
        }

        public ActionResult GetAppKey()
        {
            // Browsers need this public key to subscribe, and it must match the PrivateKey used to
            // sign sends.
            return Json(ConfigurationManager.AppSettings["PublicKey"], JsonRequestBehavior.AllowGet);
        }
    }

    public class Response
    {
        public virtual bool Error { get; set; }
        public virtual string Message { get; set; }
        public virtual bool Success { get; set; }

        public virtual Object Data { get; set; }
    }

    /// <summary>
    /// Only endpoint, keys and agent are filled in when a subscription is stored; expirationTime
    /// stays null.
    /// </summary>
    public class Subscription
    {

        public virtual string endpoint { get; set; }

        public virtual string expirationTime { get; set; }

        public virtual string p256dh { get; set; }

        public virtual string auth { get; set; }

        public virtual string agent { get; set; }
    }
}
