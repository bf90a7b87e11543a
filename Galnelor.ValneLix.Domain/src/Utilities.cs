/*
 * Helpers for rolling activity statuses up into request statuses, for reading and writing the
 * authorization cache time stamp kept in the Settings table, and for copying objects. The status
 * rollup works in two stages: a request activity's status decides the status of its service
 * instance request and of that request's service instance, and then all activities of the parent
 * request decide the parent's status. All changes, including the added activity logs, are saved by
 * one SaveChanges call at the end. The time stamp methods create the setting row and its first
 * value when either is missing, so reading the time stamp can also write to the database.
 */
using System.Reflection;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using Galnelor.ValneLix.Domain;

namespace Galnelor.ValneLix.Domain
{
    /// <summary>
    /// Utilities Class
    /// </summary>
    public static class Utilities
    {
        /// <summary>
        /// Sets the status of the request based on request activity.
        /// </summary>
        /// <param name="requestActivity">The request activity.</param>
        public static void SetRequestStatus(RequestActivity requestActivity)
        {
            using (var context = new DomainContainer())
            {
                // Single throws if no row, or more than one row, has this Id. The caller's status
                // is copied onto the tracked row because only tracked changes are saved by the
                // overload below.
                var requestActivityInDb = context.RequestActivities.Single(r => r.Id == requestActivity.Id);
                requestActivityInDb.Status = requestActivity.Status;
                // The tracked row is passed on, so the changes below are saved.
                SetRequestStatus(context, requestActivityInDb);
            }
        }
        /// <summary>
        /// Sets the status of the request based on the request activity.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <param name="requestActivity">The request activity.</param>
        public static void SetRequestStatus(DomainContainer context, RequestActivity requestActivity)
        {
            var waiterMutex = new System.Threading.Mutex();
            try
            {
                waiterMutex.WaitOne();

                // These are the sibling activities of the same service instance request, including
                // the one passed in.
                var allActivitiesForTheSR = requestActivity.ServiceInstance_Request.RequestActivities;
                // All returns true on an empty collection, so a service instance request with no
                // loaded activities is marked Completed. Unlike the request-level check further
                // down, Complete_Rejected and Complete_TimeOut do not count as finished here.
                if (allActivitiesForTheSR.All(r => r.Status == RequestActionStatus.Complete
                                                   || r.Status == RequestActionStatus.ManuallySkipped
                                                   || r.Status == RequestActionStatus.Complete_Approved
                                                   || r.Status == RequestActionStatus.Complete_Disabled
                                                   || r.Status == RequestActionStatus.ConditionallySkipped))
                {
                    // On completion the service instance becomes Retired for a Cancel workflow and
                    // Active for any other workflow, including when the workflow is null.
                    requestActivity.ServiceInstance_Request.Status = ServiceInstanceRequestStatus.Completed;
                    requestActivity.ActivityLogs.Add(new ActivityLog { Timestamp = DateTime.Now, RunTicker = null, Severity = 4, Message = "Service instance request status set to Complete" });
                    if (requestActivity.ServiceInstance_Request.ServiceInstance != null)
                    {
                        if (requestActivity.ServiceInstance_Request.Workflow != null && requestActivity.ServiceInstance_Request.Workflow.Type == WorkflowType.Cancel)
                            requestActivity.ServiceInstance_Request.ServiceInstance.Status = ServiceInstanceStatus.Retired;
                        else
                            requestActivity.ServiceInstance_Request.ServiceInstance.Status = ServiceInstanceStatus.Active;
                        requestActivity.ActivityLogs.Add(new ActivityLog { Timestamp = DateTime.Now, RunTicker = null, Severity = 4, Message = String.Format("Service instance status set to {0}", requestActivity.ServiceInstance_Request.ServiceInstance.Status) });
                    }
                }
                else
                {
                    // For an Order workflow the instance is set to Ordered whenever some sibling
                    // activity is unfinished, before and regardless of the switch below.
                    if (requestActivity.ServiceInstance_Request.ServiceInstance != null && requestActivity.ServiceInstance_Request.Workflow != null && requestActivity.ServiceInstance_Request.Workflow.Type == WorkflowType.Order)
                    {
                        requestActivity.ServiceInstance_Request.ServiceInstance.Status = ServiceInstanceStatus.Ordered;
                        requestActivity.ActivityLogs.Add(new ActivityLog { Timestamp = DateTime.Now, RunTicker = null, Severity = 4, Message = String.Format("Service instance status set to {0}", requestActivity.ServiceInstance_Request.ServiceInstance.Status) });
                    }
                    // Statuses with no case here, such as Complete while siblings are still open,
                    // leave the request status unchanged. The log entry after the switch is still
                    // added and reports the unchanged value.
                    switch (requestActivity.Status)
                    {
                        case RequestActionStatus.Waiting:
                        case RequestActionStatus.WaitingForApproval:
                        case RequestActionStatus.Started:
                        case RequestActionStatus.WaitingForEternity:
                            requestActivity.ServiceInstance_Request.Status = ServiceInstanceRequestStatus.Submitted;
                            break;
                        case RequestActionStatus.Error:
                            requestActivity.ServiceInstance_Request.Status = ServiceInstanceRequestStatus.Error;
                            // DateTime.MaxValue is the latest time the type can hold, so this wait
                            // time can never be reached.
                            requestActivity.WaitUntil = DateTime.MaxValue;
                            break;
                        case RequestActionStatus.Complete_Rejected:
                        case RequestActionStatus.Rejected:
                        case RequestActionStatus.Reject_Started:
                            requestActivity.ServiceInstance_Request.Status = ServiceInstanceRequestStatus.Rejected;
                            // Reloads the instance through the context so the Retired status is
                            // tracked even if the navigated instance is not; a request without an
                            // instance has none to retire.
                            if (requestActivity.ServiceInstance_Request.ServiceInstance != null)
                            {
                                var ssSsrvicceInstance =
                                    context.ServiceInstances.Single(
                                        si => si.Id == requestActivity.ServiceInstance_Request.ServiceInstance.Id);
                                ssSsrvicceInstance.Status = ServiceInstanceStatus.Retired;
                            }
                            break;
                        case RequestActionStatus.Complete_TimeOut:
                        case RequestActionStatus.TimeOut:
                        case RequestActionStatus.TimeOut_Started:
                            requestActivity.ServiceInstance_Request.Status = ServiceInstanceRequestStatus.TimedOut;
                            break;
                    }
                    requestActivity.ActivityLogs.Add(new ActivityLog { Timestamp = DateTime.Now, RunTicker = null, Severity = 4, Message = String.Format("Service instance request status set to {0}", requestActivity.ServiceInstance_Request.Status) });
                }
            }
            finally
            {
                waiterMutex.ReleaseMutex();
            }
            // This stage looks at every activity of every service instance request under the
            // parent request, not only the siblings checked above. For example, if one activity is
            // Complete_Rejected and all others are Complete, the service instance request becomes
            // Rejected while the parent request still becomes Completed.
            var requestActivityForTheRequest = requestActivity.ServiceInstance_Request.Request.ServiceInstance_Requests.SelectMany(sr => sr.RequestActivities);
            if (requestActivityForTheRequest.All(ra => ra.Status == RequestActionStatus.Complete
                                                       || ra.Status == RequestActionStatus.ManuallySkipped
                                                       || ra.Status == RequestActionStatus.Complete_Rejected
                                                       || ra.Status == RequestActionStatus.Complete_TimeOut
                                                       || ra.Status == RequestActionStatus.Complete_Approved
                                                       || ra.Status == RequestActionStatus.Complete_Disabled
                                                       || ra.Status == RequestActionStatus.ConditionallySkipped))
            {
                requestActivity.ServiceInstance_Request.Request.Status = RequestStatus.Completed;
                requestActivity.ActivityLogs.Add(new ActivityLog { Timestamp = DateTime.Now, RunTicker = null, Severity = 4, Message = String.Format("Request status set to {0}", requestActivity.ServiceInstance_Request.Request.Status) });
            }
            else
            {
                // Unlike the completed branch, this branch adds no activity log.
                requestActivity.ServiceInstance_Request.Request.Status = RequestStatus.Submitted;
            }
            // One save writes the status changes, the new activity logs and any instance reloaded
            // in the rejection case. The context must therefore be the one that tracks this
            // activity.
            context.SaveChanges();
        }
        
        /// <summary>
        /// Key of the Settings row that holds the authorization cache time stamp.
        /// </summary>
        private static readonly string CacheTimeStampSettingsName = "InternalCacheTimeStamp";
        /// <summary>
        /// Authorizes the database time stamp.
        /// </summary>
        /// <returns>System.DateTimeOffset.</returns>
        public static DateTimeOffset AuthorizationDBTimeStamp()
        {
            DateTimeOffset result;
            using (var context = new DomainContainer())
            {
                // When no row has this key, the setting is created and saved at once, so the value
                // added below can be attached to a stored row.
                var setting = context.Settings.FirstOrDefault(s => s.Key == CacheTimeStampSettingsName);
                if (setting == null)
                {
                    setting = new Setting
                    {
                        Key = CacheTimeStampSettingsName,
                        Type = "System.DateTimeOffset",
                        Category = "General",
                        Protected = true,
                        Origin = "Default",
                        KeyDisplayName = "Authorization cache time stamp",
                        KeyDescription = "Used for authorization caching throughout the system."

                    };
                    context.Settings.Add(setting);
                    context.SaveChanges();
                }
                // A setting with no values gets the current time, written in the round-trip "o"
                // format. Only the first value is read, so when a setting has several values the
                // rest are ignored.
                if (setting.SettingValues.Count == 0)
                {
                    var settingValue = new SettingValue
                    {
                        Value = DateTimeOffset.Now.ToString("o")
                    };
                    setting.SettingValues.Add(settingValue);
                    context.SaveChanges();
                }
                // A stored value that does not parse is overwritten with the current time instead
                // of throwing. Readers then see a fresh time stamp.
                if (!DateTimeOffset.TryParse(setting.SettingValues.First().Value, out result))
                {
                    setting.SettingValues.First().Value = DateTimeOffset.Now.ToString("o");
                    context.SaveChanges();
                    // Parse is expected to succeed because the value was just written in the
                    // round-trip format, which also keeps the fractions of a second.
                    result = DateTimeOffset.Parse(setting.SettingValues.First().Value);
                }
            }

            return result;
        }
        /// <summary>
        /// Sets the authorization database time stamp.
        /// </summary>
        /// <param name="timeStamp">The time stamp.</param>
        public static void SetAuthorizationDBTimeStamp(DateTimeOffset timeStamp)
        {
            using (var context = new DomainContainer())
            {
                // The row is found or created the same way as in AuthorizationDBTimeStamp, so
                // either method can run first.
                var setting = context.Settings.FirstOrDefault(s => s.Key == CacheTimeStampSettingsName);
                if (setting == null)
                {
                    setting = new Setting
                    {
                        Key = CacheTimeStampSettingsName,
                        Type = "System.DateTimeOffset",
                        Category = "General",
                        Protected = true,
                        Origin = "Default",
                        KeyDisplayName = "Authorization cache time stamp",
                        KeyDescription = "Used for authorization caching throughout the system."


                    };
                    context.Settings.Add(setting);
                    context.SaveChanges();
                }
                // This queries the database for values by SettingId instead of using the
                // navigation collection. After the save above, a newly created setting already has
                // its key, so the query also works for it.
                if (!context.SettingValues.Any(s => s.SettingId == setting.Id))
                {
                    var settingValue = new SettingValue
                    {
                        Value = timeStamp.ToString("o")
                    };
                    setting.SettingValues.Add(settingValue);
                    context.SaveChanges();
                }
                else
                {
                    // Only the first value found is overwritten; any other values of the setting
                    // stay as they are.
                    var settingValue = context.SettingValues.First(s => s.SettingId == setting.Id);
                    settingValue.Value = timeStamp.ToString("o");
                    context.SaveChanges();
                }
            }
        }
        /// <summary>
        /// Clones the specified source by serialization.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="source">The source.</param>
        /// <returns></returns>
        public static T Clone<T>(T source)
        {
            // The deep copy is made by serializing with DataContractSerializer, so only members
            // that this serializer writes for T are carried over.
            var serializer = new DataContractSerializer(typeof(T));
            using (var ms = new MemoryStream())
            {
                serializer.WriteObject(ms, source);
                // The stream is rewound after writing; otherwise reading would start at the end of
                // the written data.
                ms.Seek(0, SeekOrigin.Begin);
                return (T)serializer.ReadObject(ms);
            }
        }
        /// <summary>
        /// Shallows the copy entity.
        /// Source: http://msdn.microsoft.com/en-us/library/system.memberwiseclone.aspx
        /// </summary>
        /// <typeparam name="TEntity">The type of the entity.</typeparam>
        /// <param name="source">The source.</param>
        /// <returns>TEntity.</returns>
        public static TEntity ShallowCopyEntity<TEntity>(TEntity source) where TEntity : class, new()
        {
            // Only public properties with both a getter and a setter are copied. Values are
            // assigned as they are, so properties of reference type point to the same objects in
            // the source and the copy.
            IEnumerable<PropertyInfo> pinfos = typeof(TEntity).GetProperties().Where(p => p.CanRead && p.CanWrite);
            // The new() constraint lets the copy be built with the parameterless constructor
            // before its properties are filled.
            var target = new TEntity();
            foreach (var p in pinfos)
            {
                p.SetValue(target, p.GetValue(source, null), null);
            }
            return target;
        }
    }
}
