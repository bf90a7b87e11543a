using System;
using System.Linq;
using System.Xml;
using Welronix.Remote.Service;
using Welronix.Xml;
using Xunit;

namespace GalnelorValneLix.Tests.Remote.Cloud
{
    public class ServiceConfigurationTests
    {
        [Fact]
        public void EveryServiceTypeSurvivesAnXmlRoundTripAndUpdatesOnlyOnAChange()
        {
            var types = DomainServiceFactory.ListServices().Select(p => p.First).OrderBy(t => t).ToArray();
            Assert.Equal(new[] { "androidemm", "appledep", "applevpp", "devicepush", "extender", "windowsstore" }, types);
            foreach (string type in types)
            {
                IDomainService service = DomainServiceFactory.CreateInitializedService(type);
                service.Name = "service " + type;
                IDomainService copy = (IDomainService)service.Clone();
                Assert.Equal(service.GetType(), copy.GetType());
                Assert.Equal(service.Name, copy.Name);
                // Device push picks a new start minute within the hour before WakeUpFromHour on every read.
                if (type == "devicepush")
                    Assert.Equal(7, copy.ScheduleConfig.StartTime.Hours);
                else
                    Assert.Equal(service.GetChecksum(), copy.GetChecksum());
            }

            // Without its element, signature validation stays on.
            XmlNode store = DomainServiceFactory.CreateInitializedService("windowsstore").XmlWrite(new XmlDocument(), XmlWriteType.AllChildren);
            XmlNode validation = store.SelectSingleNode(".//signaturevalidation");
            validation.ParentNode.RemoveChild(validation);
            Assert.False(((WindowsStoreService)DomainServiceFactory.CreateService(store)).DisableSignatureValidation);

            var dep = (AppleDepService)DomainServiceFactory.CreateInitializedService("AppleDEP");
            dep.AddProfile("P1", "Staff", true, false);
            dep.DeviceGroup = "Macs";
            dep.AccessTokenExpiry = new DateTime(2030, 1, 1);
            var read = (AppleDepService)DomainServiceFactory.CreateService(dep.XmlWrite(new XmlDocument(), XmlWriteType.AllChildren));
            Assert.Equal(new[] { "P1:Staff:True" }, read.Profiles.Select(p => p.Id + ":" + p.Name + ":" + p.Default));
            Assert.Equal(dep.GetChecksum(), read.GetChecksum());

            read.DeviceGroup = "iPads";
            Assert.True(dep.Update(read));
            Assert.Equal("iPads", dep.DeviceGroup);
            Assert.False(dep.Update(read));
        }
    }
}
