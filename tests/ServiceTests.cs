/*
 * Checks two things about the Alranor sync service. A service started with an enabled
 * configuration leaves no objects file and no contacts in the in-memory store. Its configuration
 * also survives an XML round trip, and a missing or broken file falls back to defaults.
 */
using System;
using System.IO;
using System.Threading;
using PELDEBEX.ServerCluster.Client;
using PELDEBEX.ServerCluster.Database;
using PELDEBEX.ServerCluster.Sync.Alranor;
using Xunit;

namespace Tests
{
    public class ServiceTests
    {
        [Fact]
        public void StartedServiceStaysBehindTheLicenceCheckAndStops()
        {
            TestHost.StartHost();
            // Deleting the file first means the later assertion reflects only what the service
            // itself wrote.
            File.Delete(Constant.AlranorObject);
            var configuration = new AlranorConfigurationDao("enabled-config.xml");
            configuration.Save(new AlranorConfiguration
            {
                IsEnabled = true,
                Interval = 1,
                UserId = TestHost.UserId,
                MainCategoryId = TestHost.MainCategoryId,
                SecondaryCategoryId = TestHost.SecondaryCategoryId,
            });
            var service = new AlranorSyncService(configuration);

            service.Start();
            // The pause lets the started service act before Stop is called.
            Thread.Sleep(TimeSpan.FromSeconds(2));
            service.Stop();

            Assert.False(File.Exists(Constant.AlranorObject));
            Assert.Empty(MemoryStore.Rows<ContactLong>());
        }

        [Fact]
        public void ConfigurationIsSavedAndReadBackWithDefaultsForAMissingOrBrokenFile()
        {
            var dao = new AlranorConfigurationDao("saved-config.xml");
            var saved = new AlranorConfiguration { IsEnabled = true, Interval = 25, UserId = Guid.NewGuid(), MainCategoryId = Guid.NewGuid(), SecondaryCategoryId = Guid.NewGuid() };

            dao.Save(saved);
            var read = dao.Get();

            // Comparing tuples checks all five fields in one assertion.
            Assert.Equal((true, 25, saved.UserId, saved.MainCategoryId, saved.SecondaryCategoryId),
                (read.IsEnabled, read.Interval, read.UserId, read.MainCategoryId, read.SecondaryCategoryId));
            // Truncated XML makes Get face a parse failure, not just an absent file; both cases
            // expect disabled with interval 10.
            File.WriteAllText("broken-config.xml", "<AlranorConfiguration><Interval>");
            foreach (var file in new[] { "missing-config.xml", "broken-config.xml" })
            {
                var fallback = new AlranorConfigurationDao(file).Get();
                Assert.Equal((false, 10), (fallback.IsEnabled, fallback.Interval));
            }
        }
    }
}
