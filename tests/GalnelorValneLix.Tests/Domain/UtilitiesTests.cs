using System;
using System.Linq;
using Galnelor.ValneLix.Domain;
using Xunit;

namespace GalnelorValneLix.Tests.Domain
{
    [Collection(DomainDatabase.Collection)]
    public class UtilitiesTests
    {
        /// <summary>A request with one ordered service instance (or none) and two activities; returns the second activity's id.</summary>
        private static int SeedRequest(RequestActionStatus first, RequestActionStatus second, bool withServiceInstance = true)
        {
            DomainDatabase.CreateFresh();
            using (var context = new DomainContainer())
            {
                var serviceInstanceRequest = new ServiceInstance_Request
                {
                    Request = new Request { Status = RequestStatus.Submitted },
                    ServiceInstance = withServiceInstance ? new ServiceInstance { Status = ServiceInstanceStatus.Ordered } : null,
                    Workflow = new Workflow { Name = "Order", Type = WorkflowType.Order }
                };
                serviceInstanceRequest.RequestActivities.Add(new RequestActivity { Prio = 1, Status = first });
                var activity = new RequestActivity { Prio = 2, Status = second };
                serviceInstanceRequest.RequestActivities.Add(activity);
                context.ServiceInstance_Requests.Add(serviceInstanceRequest);
                context.SaveChanges();
                return activity.Id;
            }
        }

        [Fact]
        public void CompletesTheServiceInstanceRequestAndTheRequestWhenAllActivitiesAreDone()
        {
            int id = SeedRequest(RequestActionStatus.ManuallySkipped, RequestActionStatus.Complete);
            using (var context = new DomainContainer())
            {
                Utilities.SetRequestStatus(context, context.RequestActivities.Single(r => r.Id == id));
            }
            using (var context = new DomainContainer())
            {
                var activity = context.RequestActivities.Single(r => r.Id == id);
                Assert.Equal(ServiceInstanceRequestStatus.Completed, activity.ServiceInstance_Request.Status);
                Assert.Equal(ServiceInstanceStatus.Active, activity.ServiceInstance_Request.ServiceInstance.Status);
                Assert.Equal(RequestStatus.Completed, activity.ServiceInstance_Request.Request.Status);
                Assert.Equal(new[] { "Service instance request status set to Complete", "Service instance status set to Active", "Request status set to Completed" },
                    context.ActivityLogs.Where(l => l.RequestActivity.Id == id && l.RunTicker == null).OrderBy(l => l.Id).Select(l => l.Message).ToArray());
            }
        }

        [Fact]
        public void SavesAnErrorOfADetachedActivity()
        {
            int id = SeedRequest(RequestActionStatus.Complete, RequestActionStatus.Started);
            Utilities.SetRequestStatus(new RequestActivity { Id = id, Status = RequestActionStatus.Error });
            using (var context = new DomainContainer())
            {
                var activity = context.RequestActivities.Single(r => r.Id == id);
                Assert.Equal(RequestActionStatus.Error, activity.Status);
                Assert.Equal(DateTime.MaxValue, activity.WaitUntil);
                Assert.Equal(ServiceInstanceRequestStatus.Error, activity.ServiceInstance_Request.Status);
                Assert.Equal(RequestStatus.Submitted, activity.ServiceInstance_Request.Request.Status);
                Assert.Equal(new[] { "Service instance status set to Ordered", "Service instance request status set to Error" },
                    activity.ActivityLogs.OrderBy(l => l.Id).Select(l => l.Message).ToArray());
            }
        }

        [Fact]
        public void SavesARejectedStepOfARequestWithoutAServiceInstance()
        {
            int id = SeedRequest(RequestActionStatus.Complete, RequestActionStatus.Rejected, false);
            Utilities.SetRequestStatus(new RequestActivity { Id = id, Status = RequestActionStatus.Rejected });
            using (var context = new DomainContainer())
            {
                var activity = context.RequestActivities.Single(r => r.Id == id);
                Assert.Equal(ServiceInstanceRequestStatus.Rejected, activity.ServiceInstance_Request.Status);
                Assert.Equal(new[] { "Service instance request status set to Rejected" }, activity.ActivityLogs.Select(l => l.Message).ToArray());
            }
        }

        [Fact]
        public void KeepsTheAuthorizationTimeStampInASetting()
        {
            DomainDatabase.CreateFresh();
            var first = Utilities.AuthorizationDBTimeStamp();
            Assert.InRange(first, DateTimeOffset.Now.AddMinutes(-1), DateTimeOffset.Now.AddMinutes(1));
            var stamp = new DateTimeOffset(2020, 5, 6, 7, 8, 9, TimeSpan.FromHours(2));
            Utilities.SetAuthorizationDBTimeStamp(stamp);
            Assert.Equal(stamp, Utilities.AuthorizationDBTimeStamp());
            using (var context = new DomainContainer())
            {
                Assert.Equal(1, context.SettingValues.Count(v => v.Setting.Key == "InternalCacheTimeStamp"));
            }
        }
    }
}
