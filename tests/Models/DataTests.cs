using System;
using System.Linq;
using CTE.Models;
using CTE.Models.Data;
using Xunit;

namespace CTM.Tests.Models
{
    [Collection("Database")]
    public class DataTests : IDisposable
    {
        private readonly CteData _data = new CteData();

        public void Dispose()
        {
            _data.Dispose();
        }

        [Fact]
        public void Initialize_GivesAFreshFileTheSchemaAndSeedOnce()
        {
            CteData.Initialize();

            using (var context = new CteDbContext())
            {
                User admin = Assert.Single(context.Users);
                Assert.Equal(Environment.UserName, admin.Name);
                Assert.True(admin.IsAdmin);
                Setting setting = Assert.Single(context.Settings);
                Assert.Equal(SettingNames.TimeWarningMinutes, setting.Name);
                Assert.Equal("5", setting.Value);
                TimeWindow window = Assert.Single(context.TimeWindows);
                Assert.Equal(TimeSpan.Zero, window.StartTime);
                Assert.Equal(TimeSpan.Zero, window.EndTime);
                Assert.Equal(127, (int)window.WeekDays);
            }
        }

        [Fact]
        public void TimeWarningMinutes_IsSavedAndReadBack()
        {
            _data.Settings.TimeWarningMinutes = 7;
            _data.Repository.SaveChanges();

            using (var container = CteData.Compose(_data.Clock))
            {
                Assert.Equal(7, container.GetExportedValue<SettingService>().TimeWarningMinutes);
            }
        }

        [Fact]
        public void TimeWarningMinutes_ThrowsWhenTheSettingIsMissing()
        {
            _data.Repository.Delete(_data.Repository.Query<Setting>().ToArray());
            _data.Repository.SaveChanges();

            var error = Assert.Throws<ApplicationException>(() => _data.Settings.TimeWarningMinutes);
            Assert.Equal(@"Could not find setting ""TimeWarningMinutes"".", error.Message);
        }

        [Fact]
        public void SaveChanges_StampsModifiedOn()
        {
            TimeWindow window = _data.Repository.Query<TimeWindow>().Single();
            DateTime before = DateTime.Now;
            window.AllowedTime = TimeSpan.FromHours(1);

            _data.Repository.SaveChanges();

            Assert.InRange(window.ModifiedOn, before, DateTime.Now);
        }
    }
}
