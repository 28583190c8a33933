using System;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.IO;
using CTE.Models;
using CTE.Models.Data;
using CTE.Models.Repositories;

namespace CTM.Tests.Models
{
    /// <summary>
    /// One test's database: a fresh file that the config's CteDbTestInitializer sets up, and the
    /// data classes composed through MEF as App composes them, with <see cref="Clock"/> exported
    /// as ITimeService in place of TimeService.
    /// </summary>
    internal sealed class CteData : IDisposable
    {
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "CTM.Tests", Guid.NewGuid().ToString("N"));
        private readonly CompositionContainer _container;

        static CteData()
        {
            WpfTypes.Register();
        }

        public CteData()
        {
            Directory.CreateDirectory(_folder);
            AppDomain.CurrentDomain.SetData("DataDirectory", _folder);
            Initialize();
            _container = Compose(Clock);
        }

        /// <summary>Starts on a Wednesday at 10:00.</summary>
        public TestClock Clock { get; } = new TestClock { Now = new DateTime(2024, 1, 10, 10, 0, 0) };

        public IRepository Repository => _container.GetExportedValue<IRepository>();

        public UserService Users => _container.GetExportedValue<UserService>();

        public SettingService Settings => _container.GetExportedValue<SettingService>();

        /// <summary>
        /// EF runs an initializer once per connection string in a process unless forced, and the
        /// connection string stays the same while the file changes.
        /// </summary>
        public static void Initialize()
        {
            using (var context = new CteDbContext())
            {
                context.Database.Initialize(true);
            }
        }

        /// <summary>The parts App's catalog holds for data, and the clock; a new container reads afresh.</summary>
        public static CompositionContainer Compose(ITimeService clock)
        {
            var container = new CompositionContainer(new TypeCatalog(
                typeof(CteRepository), typeof(UserService), typeof(SettingService), typeof(TimeMonitor)));
            container.ComposeExportedValue(clock);
            return container;
        }

        public User AddUser(string name, params TimeWindow[] windows)
        {
            var user = new User { Name = name };
            foreach (TimeWindow window in windows)
            {
                user.TimeWindows.Add(window);
            }
            Repository.Add(user);
            Repository.SaveChanges();
            return user;
        }

        public static TimeWindow Window(double startHour, double endHour, double allowedHours)
        {
            return new TimeWindow
            {
                StartTime = TimeSpan.FromHours(startHour),
                EndTime = TimeSpan.FromHours(endHour),
                AllowedTime = TimeSpan.FromHours(allowedHours)
            };
        }

        public void Dispose()
        {
            _container.Dispose();
            Directory.Delete(_folder, true);
        }
    }

    internal sealed class TestClock : ITimeService
    {
        public DateTime Now { get; set; }
    }
}
