/*
 * Handles Firebase Cloud Messaging for the app. A new push token is reported to the web service
 * and saved. Each incoming message may set the launcher badge, post a local notification through
 * TelroRel.Alert and refresh the layout page's list.
 */
using System;
using Android.App;
using Android.Util;
using AndroidX.Core.App;
using Firebase.Messaging;
using Xamarin.Forms;

namespace TelroRel.Droid
{
    [Service]
    [IntentFilter(new[] { "com.google.firebase.MESSAGING_EVENT" })]
    public class MyFirebaseMessagingService : FirebaseMessagingService
    {
        const string TAG = "FIREBASE";

        // The token is sent to the web service and stored in pushtoken.txt, where
        // TelroRel.InitToken reads it back.
        public override void OnNewToken(string token)
        {
            base.OnNewToken(token);
            Common.CallWebservice("settoken&pushtoken=" + token, null, null, false, false);
            Common.Write("pushtoken.txt", token);
        }

        public override void OnMessageReceived(RemoteMessage message)
        {
            if (message.Data.ContainsKey("badge"))
            {
                // Convert.ToInt32 throws on a non-numeric value. A zero or negative count clears
                // the badge to 0.
                int badge = Convert.ToInt32(message.Data["badge"]);
                if (badge > 0)
                {
                    Plugin.Badge.CrossBadge.Current.SetBadge(badge);
                }
                else
                {
                    Plugin.Badge.CrossBadge.Current.SetBadge(0);
                }
            }

            // A data payload with both title and body wins over the notification payload. A
            // message with neither posts no notification.
            if (message.Data.ContainsKey("title") && message.Data.ContainsKey("body"))
            {
                ITelroRel telrorel = new TelroRel();
                telrorel.Alert(message.Data["title"], message.Data["body"]);
            } else if (message.GetNotification() != null)
            {
                ITelroRel telrorel = new TelroRel();
                telrorel.Alert(message.GetNotification().Title, message.GetNotification().Body);
            }
             
            // The refresh runs for every message, whether or not a notification was posted.
            if (App.layoutPage != null)
            {
                App.layoutPage.RefreshListView();
            }
        }
    }
}
