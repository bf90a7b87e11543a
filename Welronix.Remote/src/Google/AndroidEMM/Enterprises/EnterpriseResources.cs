using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace Welronix.Remote.Google.AndroidEMM.Enterprises
{
    /// <summary>
    /// The signup URL and its completion token, as returned by enterprises.generateSignupUrl.
    /// </summary>
    public class SignupInfo : AndroidEMMKind
    {
        public string Url { get; private set; } = "";
        public string CompletionToken { get; private set; } = "";

        public SignupInfo(string json)
        {
            JObject jsonObject = JObject.Parse(json);
            JToken token;
            if (((token = jsonObject["kind"]) != null) && ((string)token).Equals(Kind))
            {
                if ((token = jsonObject["url"]) != null) Url = (string)token;
                if ((token = jsonObject["completionToken"]) != null) CompletionToken = (string)token;
            }
            else
            {
                throw new AndroidEMMException("Provided JSON is not a signupInfo resource");
            }
        }

        protected internal override string Kind => "androidenterprise#signupInfo";

        public override string ToJson()
        {
            return new JObject { { "kind", Kind }, { "url", Url }, { "completionToken", CompletionToken } }.ToString(Newtonsoft.Json.Formatting.None);
        }
    }

    /// <summary>
    /// The managed Google Play store layout of an enterprise; sent back as the body of setStoreLayout.
    /// </summary>
    public class StoreLayout : AndroidEMMKind
    {
        public string HomepageId { get; set; } = "";
        public StoreLayoutType LayoutType { get; set; } = StoreLayoutType.Basic;

        public StoreLayout() { }

        public StoreLayout(string json)
        {
            JObject jsonObject = JObject.Parse(json);
            JToken token;
            if (((token = jsonObject["kind"]) != null) && ((string)token).Equals(Kind))
            {
                if ((token = jsonObject["homepageId"]) != null) HomepageId = (string)token;
                if ((token = jsonObject["storeLayoutType"]) != null)
                {
                    StoreLayoutType type;
                    LayoutType = Enum.TryParse((string)token, true, out type) ? type : StoreLayoutType.Unknown;
                }
            }
            else
            {
                throw new AndroidEMMException("Provided JSON is not a storeLayout resource");
            }
        }

        protected internal override string Kind => "androidenterprise#storeLayout";

        public override string ToJson()
        {
            JObject root = new JObject { { "kind", Kind }, { "storeLayoutType", LayoutType.ToString().ToLower() } };
            if (!string.IsNullOrEmpty(HomepageId)) root.Add("homepageId", HomepageId);
            return root.ToString(Newtonsoft.Json.Formatting.None);
        }
    }

    public class EnterprisesList : AndroidEMMKind
    {
        public Enterprise[] Enterprises { get; private set; } = new Enterprise[] { };

        public EnterprisesList(string json)
        {
            JObject jsonObject = JObject.Parse(json);
            JToken token;
            if (((token = jsonObject["kind"]) != null) && ((string)token).Equals(Kind))
            {
                List<Enterprise> list = new List<Enterprise>();
                if ((token = jsonObject["enterprise"]) is JArray)
                {
                    foreach (JToken item in (JArray)token) list.Add(new Enterprise((JObject)item));
                }
                Enterprises = list.ToArray();
            }
            else
            {
                throw new AndroidEMMException("Provided JSON is not an enterprisesListResponse resource");
            }
        }

        protected internal override string Kind => "androidenterprise#enterprisesListResponse";
    }

    /// <summary>
    /// One notification of a pulled set; each event type fills only its own fields.
    /// </summary>
    public class Notification
    {
        public NotificationEventType EventType { get; private set; }
        public string EnterpriseId { get; private set; } = "";
        public string ProductId { get; private set; } = "";
        public string UserId { get; private set; } = "";
        public string DeviceId { get; private set; } = "";
        public InstallFailureReason FailureReason { get; private set; } = InstallFailureReason.Unknown;
        public string TimestampMillis { get; private set; } = "";
        public JObject Raw { get; private set; }

        internal Notification(JObject jsonObject)
        {
            Raw = jsonObject;
            JToken token;
            if ((token = jsonObject["notificationType"]) != null)
            {
                NotificationEventType type;
                if (Enum.TryParse(((string)token).Replace("_", ""), true, out type)) EventType = type;
            }
            if ((token = jsonObject["enterpriseId"]) != null) EnterpriseId = (string)token;
            if ((token = jsonObject["timestampMillis"]) != null) TimestampMillis = (string)token;
            // The event's own object (e.g. "installFailureEvent") carries product, user and device.
            foreach (JProperty property in jsonObject.Properties())
            {
                JObject evt = property.Value as JObject;
                if (evt == null || !property.Name.EndsWith("Event")) continue;
                if ((token = evt["productId"]) != null) ProductId = (string)token;
                if ((token = evt["userId"]) != null) UserId = (string)token;
                if ((token = evt["deviceId"]) != null) DeviceId = (string)token;
                InstallFailureReason reason;
                if ((token = evt["failureReason"]) != null && Enum.TryParse((string)token, true, out reason)) FailureReason = reason;
            }
        }
    }

    public class NotificationSet : AndroidEMMKind
    {
        public string NotificationSetId { get; private set; } = "";
        public Notification[] Notifications { get; private set; } = new Notification[] { };

        public NotificationSet(string json)
        {
            JObject jsonObject = JObject.Parse(json);
            JToken token;
            if (((token = jsonObject["kind"]) != null) && ((string)token).Equals(Kind))
            {
                if ((token = jsonObject["notificationSetId"]) != null) NotificationSetId = (string)token;
                List<Notification> list = new List<Notification>();
                if ((token = jsonObject["notification"]) is JArray)
                {
                    foreach (JToken item in (JArray)token) list.Add(new Notification((JObject)item));
                }
                Notifications = list.ToArray();
            }
            else
            {
                throw new AndroidEMMException("Provided JSON is not a notificationSet resource");
            }
        }

        protected internal override string Kind => "androidenterprise#notificationSet";
    }

    public class TestPushNotification : AndroidEMMKind
    {
        public string MessageId { get; private set; } = "";
        public string TopicName { get; private set; } = "";

        public TestPushNotification(string json)
        {
            JObject jsonObject = JObject.Parse(json);
            JToken token;
            if ((token = jsonObject["messageId"]) != null) MessageId = (string)token;
            if ((token = jsonObject["topicName"]) != null) TopicName = (string)token;
        }

        protected internal override string Kind => "androidenterprise#enterprisesSendTestPushNotificationResponse";
    }
}
