using System;
using CTE.Models;
using Xunit;
using static CTM.Tests.Models.CteData;

namespace CTM.Tests.Models
{
    [Collection("Database")]
    public class UserServiceTests : IDisposable
    {
        private readonly CteData _data = new CteData();

        public void Dispose()
        {
            _data.Dispose();
        }

        private TimeRange GetRange(params TimeWindow[] windows)
        {
            return _data.Users.GetEffectiveTimeRange(_data.AddUser("kid", windows));
        }

        [Fact]
        public void TimeMarks_AreSavedAndTakenFromTheAllowance()
        {
            User user = _data.AddUser("kid", Window(8, 20, 2));
            DateTime old = _data.Clock.Now.AddDays(-3);
            user.TimeMarks.Add(new TimeMark { StartTime = old, EndTime = old.AddHours(1) });
            _data.Repository.SaveChanges();

            _data.Users.AddTimeMark(user);
            _data.Clock.Now = _data.Clock.Now.AddMinutes(30);
            _data.Users.UpdateTimeMark(user);

            using (var container = Compose(_data.Clock))
            {
                var users = container.GetExportedValue<UserService>();
                User saved = users.Get("kid");
                TimeMark mark = Assert.Single(saved.TimeMarks);
                Assert.Equal(new DateTime(2024, 1, 10, 10, 0, 0), mark.StartTime);
                Assert.Equal(new DateTime(2024, 1, 10, 10, 30, 0), mark.EndTime);
                Assert.Equal(TimeSpan.FromMinutes(90), users.GetEffectiveTimeRange(saved).AllowedTime);
            }
        }

        [Fact]
        public void GetEffectiveTimeRange_IsUnlimitedForANewUser()
        {
            Assert.Same(TimeRange.Unlimited, _data.Users.GetEffectiveTimeRange(new User { Name = "kid" }));
        }

        [Fact]
        public void GetEffectiveTimeRange_IsEmptyOutsideTheWindows()
        {
            Assert.Same(TimeRange.Empty, GetRange(Window(12, 16, 2)));
        }

        [Fact]
        public void GetEffectiveTimeRange_TakesAnOverrideInPlaceOfTheRegularWindowOfTheSameHours()
        {
            TimeWindow extra = Window(8, 20, 3);
            extra.IsOverride = true;
            extra.OverrideExpireDate = _data.Clock.Now.Date;

            Assert.Equal(TimeSpan.FromHours(3), GetRange(extra, Window(8, 20, 1)).AllowedTime);
        }

        [Fact]
        public void GetEffectiveTimeRange_DropsAnExpiredOverride()
        {
            TimeWindow extra = Window(8, 20, 3);
            extra.IsOverride = true;
            extra.OverrideExpireDate = _data.Clock.Now.Date.AddDays(-1);

            Assert.Equal(TimeSpan.FromHours(1), GetRange(extra, Window(8, 20, 1)).AllowedTime);
        }

        [Fact]
        public void GetEffectiveTimeRange_GivesNothingOnADisabledWeekday()
        {
            TimeWindow window = Window(8, 20, 2);
            window.AppliesToWednesday = false;

            Assert.Equal(TimeSpan.Zero, GetRange(window).AllowedTime);
        }

        [Fact]
        public void GetEffectiveTimeRange_EndsAWindowOverMidnightInTheMorning()
        {
            _data.Clock.Now = new DateTime(2024, 1, 11, 1, 0, 0);

            TimeRange range = GetRange(Window(22, 2, 3));

            Assert.Equal(TimeSpan.FromHours(1), range.AllowedTime);
            Assert.Equal(new DateTime(2024, 1, 11, 2, 0, 0), range.EndTime);
        }

        [Fact]
        public void GetEffectiveTimeRange_CarriesOnIntoAWindowThatJoins()
        {
            TimeRange range = GetRange(Window(8, 12, 4), Window(12, 16, 1));

            Assert.Equal(TimeSpan.FromHours(3), range.AllowedTime);
            Assert.Equal(new DateTime(2024, 1, 10, 13, 0, 0), range.EndTime);
        }

        [Fact]
        public void Get_FindsAUserWhateverTheCaseOfTheName()
        {
            User user = _data.AddUser("Kid");

            Assert.Equal(user.Id, _data.Users.Get("kID").Id);
        }

        [Fact]
        public void GetCurrent_GivesANewUserForAnUnknownName()
        {
            _data.Users.OverrideUserName = "stranger";

            User user = _data.Users.GetCurrent();

            Assert.True(user.IsNew);
            Assert.Equal("stranger", user.Name);
        }
    }

    public class UserNameTests
    {
        [Theory]
        [InlineData("kid", true)]
        [InlineData("Mary.Ann-2", true)]
        [InlineData("bob_", true)]
        [InlineData("2kids", false)]
        [InlineData("kid-", false)]
        [InlineData("kid._", false)]
        [InlineData("kid name", false)]
        [InlineData("", false)]
        public void IsValidUserName_TakesGoodNamesAndRefusesBadOnes(string name, bool isValid)
        {
            Assert.Equal(isValid, new UserService().IsValidUserName(name));
        }
    }
}
