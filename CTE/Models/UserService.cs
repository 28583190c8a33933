/*
 * Looks up users in the repository, records their usage as time marks and works out how much time
 * a user has left right now. GetCurrent picks a name and falls back to an unsaved User when none
 * matches. GetEffectiveTimeRange projects the user's time windows onto today and tomorrow and
 * subtracts the usage that GetUsedTime sums from the time marks. AddTimeMark opens a zero-length
 * mark and UpdateTimeMark stretches the newest one to now, logging an error if no mark exists.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using System.Text.RegularExpressions;
using Peldenor.Core;
using Peldenor.Core.Diagnostics;

namespace CTE.Models
{
  [Export(typeof(UserService))]
  public class UserService : DomainServiceBase<UserService>
  {
    /// <summary>
    /// Accepts 1 to 24 characters. The first must be an ASCII letter. The last must be a letter or
    /// digit, or an underscore that doesn't follow '-' or '.'. For example "a" matches, and "a-_"
    /// does not.
    /// </summary>
    private static readonly Regex _validUserNameRegEx = new Regex(@"^(?=[a-zA-Z])[-\w.]{0,23}([a-zA-Z\d]|(?<![-.])_)$");
    /// <summary>
    /// When set, GetCurrent uses the fixed name "testuser" instead of the environment user name.
    /// </summary>
    private static readonly bool _isTestingNonAdmin = false;
    /// <summary>
    /// One lock shared by every repository query and time-mark change, so these operations run one
    /// at a time.
    /// </summary>
    private readonly object _operationLocker = new object();

    private string _overrideUserName;

    public string OverrideUserName
    {
      get { return _overrideUserName; }
      // Raises OnPropertyChanged only when the value really changes. A null or empty value makes
      // GetCurrent fall back to the environment name.
      set
      {
        if (_overrideUserName == value) { return; }
        _overrideUserName = value;
        OnPropertyChanged("OverrideUserName");
      }
    }

    public User GetCurrent()
    {
      // A non-empty override wins; otherwise the test name or Environment.UserName is used.
      string userName = string.IsNullOrEmpty(OverrideUserName) ?
        _isTestingNonAdmin ? "testuser" : Environment.UserName :
        OverrideUserName;

      User user = Get(userName);

      if (user == null)
      {
        // The fallback user is not added to the repository.
        return new User { Name = userName };
      }

      return user;
    }

    public User Get(string name)
    {
      lock (_operationLocker)
      {
        // Matches case-insensitively under the current culture, so with names differing only in
        // case the first one found is returned.
        return Repository.Query<User>().FirstOrDefault(u => u.Name.Equals(name, StringComparison.CurrentCultureIgnoreCase));
      }
    }

    public TimeRange GetEffectiveTimeRange(User user, bool isTimerRunning = true)
    {
      lock (_operationLocker)
      {
        if (user.IsNew)
        {
          return TimeRange.Unlimited;
        }

        DateTime now = TimeService.Now;

        // Keeps an override window through the whole day of its expire date.
        IEnumerable<TimeWindow> relevantWindows = user.TimeWindows.
          Where(w => !w.IsOverride || now.Date <= w.OverrideExpireDate.Date);

        // Drops a non-override window that has a twin with the same start and end. Each remaining
        // window is projected onto today, every window is also projected onto tomorrow, and ranges
        // already ended are discarded.
        TimeRange[] timeRanges = relevantWindows.
          Where(w => w.IsOverride || !relevantWindows.Any(o => o != w && o.StartTime == w.StartTime && o.EndTime == w.EndTime)).
          Select(w => new TimeRange(w, now)).
            Concat(user.TimeWindows.Select(w => new TimeRange(w, now.AddDays(1)))).
          Where(r => r.EndTime > now).
          OrderBy(r => r.StartTime).
          ToArray();

        TimeRange[] currentTimeRanges = timeRanges.
          Where(r => r.StartTime <= now).
          OrderBy(r => r.StartTime).
          ToArray();

        if (currentTimeRanges.Count() == 0)
        {
          return TimeRange.Empty;
        }

        TimeSpan minimumRemaining = TimeSpan.MaxValue;
        DateTime allowedWorkingTimeEndTime = DateTime.MinValue;

        foreach (TimeRange currentRange in currentTimeRanges)
        {
          if (allowedWorkingTimeEndTime < currentRange.EndTime)
          {
            allowedWorkingTimeEndTime = currentRange.EndTime;
          }

          TimeSpan usedTime = GetUsedTime(user, currentRange, isTimerRunning);

          TimeSpan remaining = currentRange.AllowedTime - usedTime;

          DateTime fullyAllowedWorkingTime = currentRange.EndTime;
          IOrderedEnumerable<TimeRange> futureRelevantWindows = timeRanges.Where(r => r.StartTime > now).OrderBy(r => r.StartTime);
          TimeRange nextRelevantWindow = futureRelevantWindows.FirstOrDefault();
          // Caps the current range at the start of the next upcoming range when they overlap.
          if (nextRelevantWindow != null && nextRelevantWindow.StartTime < currentRange.EndTime)
          {
            fullyAllowedWorkingTime = nextRelevantWindow.StartTime;
          }
          TimeSpan timeToFullyAllowedEnd = fullyAllowedWorkingTime - now;

          // If the allowance outlasts the capped range, it chains into adjacent ranges. Example:
          // range 9–12 allows 3h, now 10:00, nothing used, so 3h ≥ 2h and remaining becomes 2h. A
          // range 12–14 allowing 2h adds 2h, giving 4h. The loop goes on only while each added
          // range allows its full length.
          if (remaining >= timeToFullyAllowedEnd)
          {
            remaining = timeToFullyAllowedEnd;

            TimeRange previousSibling = currentTimeRanges.
              OrderByDescending(r => r.StartTime).
              FirstOrDefault(r => r != currentRange && r.StartTime < currentRange.StartTime);
            if (previousSibling != null)
            {
              usedTime = GetUsedTime(user, previousSibling, isTimerRunning);
              remaining = previousSibling.AllowedTime - usedTime;
            }

            TimeRange futureAdjacentRange = currentRange;
            do
            {
              futureAdjacentRange = futureRelevantWindows.
                Where(r => r.StartTime <= fullyAllowedWorkingTime && r.EndTime > fullyAllowedWorkingTime).
                OrderBy(r => r.StartTime).
                FirstOrDefault();

              if (futureAdjacentRange != null)
              {
                remaining += futureAdjacentRange.AllowedTime;
                if (allowedWorkingTimeEndTime < futureAdjacentRange.EndTime)
                {
                  allowedWorkingTimeEndTime = futureAdjacentRange.EndTime;
                }
                fullyAllowedWorkingTime = futureAdjacentRange.EndTime;
              }
            } while (futureAdjacentRange != null && futureAdjacentRange.AllowedTime >= futureAdjacentRange.EndTime - futureAdjacentRange.StartTime);
          }

          if (remaining < TimeSpan.Zero) { remaining = TimeSpan.Zero; }

          // Ranges are ordered by start, so the latest-starting override replaces the minimum.
          // Non-override ranges only lower it.
          if (currentRange.IsOverride) { minimumRemaining = remaining; }
          else if (minimumRemaining > remaining) { minimumRemaining = remaining; }
        }

        // Starts at the latest current range, ends after the minimum remaining time, and allows
        // exactly that time.
        return new TimeRange(
          currentTimeRanges.Last().StartTime,
          now + minimumRemaining,
          minimumRemaining);
      }
    }

    private TimeSpan GetUsedTime(User user, TimeRange range, bool isTimerRunning)
    {
      // Picks marks that start or end inside the half-open range.
      TimeMark[] relevantTimeMarks = user.TimeMarks.Where(
        m => m.StartTime >= range.StartTime && m.StartTime < range.EndTime ||
          m.EndTime >= range.StartTime && m.EndTime < range.EndTime).ToArray();

      // Each span runs from the later of the mark start and the range start to the mark end.
      var spans = relevantTimeMarks.Select(m => m.EndTime - m.StartTime.Max(range.StartTime));
      TimeSpan usedTimeMarksTime = spans.Count() == 0 ? 
        TimeSpan.Zero :
        TimeSpan.FromMilliseconds(spans.Sum(s => s.TotalMilliseconds));

      // if the timer is still running the last time mark is untouched
      if (isTimerRunning && relevantTimeMarks.Count() != 0)
      {
        // A running timer has not yet pushed the last mark's end forward, so the time from the
        // latest end until now is added.
        usedTimeMarksTime += TimeService.Now - relevantTimeMarks.Max(m => m.EndTime);
      }

      return usedTimeMarksTime;
    }

    public void AddTimeMark(User user)
    {
      lock (_operationLocker)
      {
        DateTime now = TimeService.Now;

        // Marks that ended more than two days ago are removed from the user and deleted from the
        // repository before the new mark is saved.
        DateTime oldestTime = now.AddDays(-2);
        TimeMark[] oldTimeMarks = user.TimeMarks.Where(m => m.EndTime < oldestTime).ToArray();
        foreach (TimeMark timeMark in oldTimeMarks)
        {
          user.TimeMarks.Remove(timeMark);
        }

        Repository.Delete(oldTimeMarks);

        user.TimeMarks.Add(new TimeMark { StartTime = now, EndTime = now });

        Repository.SaveChanges();
      }
    }

    public void UpdateTimeMark(User user)
    {
      lock (_operationLocker)
      {
        DateTime now = TimeService.Now;

        // The newest mark by start time is the one that AddTimeMark opened.
        TimeMark timeMark = user.TimeMarks.OrderByDescending(m => m.StartTime).FirstOrDefault();
        if (timeMark == null)
        {
          Tracer.WriteError("Time mark was not found to update for user {0}.", user.Name);
          return;
        }

        timeMark.EndTime = now;

        Repository.SaveChanges();
      }
    }

    public bool IsValidUserName(string userName)
    {
      return _validUserNameRegEx.IsMatch(userName);
    }
  }
}
