/*
 * Plans course batches across a date range, then seats nominated users in them. DistributeBatches
 * counts the working days in the range, spreads batch targets evenly over them, and moves each
 * batch to the nearest working day with the lowest load in the caller's per-day ledger, updating
 * that ledger as it goes. A working day skips the given weekdays and the holidays that the static
 * constructor loads once into a process-wide list. AllocateUsersRoundRobin then deals users into
 * the returned batches.
 */
using IncidentReporter.DAL.Models;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using IncidentReporter.DAL;
using NLog;
using System.Configuration;
using System.Web.Hosting;

namespace IncidentReporter.API.Helpers
{

    /// <summary>
    /// Represents a nominated user and their department.
    /// </summary>
    public class UserDepartment
    {
        public string UserId { get; set; }
        public string DepartmentId { get; set; }
        public string UserName { get; set; }
    }

    /// <summary>
    /// Represents the result output of a scheduled batch.
    /// </summary>
    public class BatchSchedule
    {
        public int Id { get; set; }
        public string BatchName { get; set; }
        public DateTime ScheduledDate { get; set; }
        public int MaxCapacity { get; set; }
        public List<UserDepartment> AssignedUsers { get; set; }

        public BatchSchedule()
        {
            AssignedUsers = new List<UserDepartment>();
        }
    }

    /// <summary>
    /// Core logic helper that distributes training batches across a validity range.
    /// </summary>
    public class BatchDistributionHelper
    {
        /// <summary>
        /// Holds date-only values, so any time part written in the file is ignored by the
        /// working-day check.
        /// </summary>
        private static readonly List<DateTime> _holidays; // Global holidays loaded from physical CSV file

        /// <summary>
        /// Runs once before first use. Only the first comma-separated field of each non-blank line
        /// is parsed, with the current culture. Lines that fail to parse are skipped, and any
        /// exception is swallowed, which leaves whatever holidays were loaded so far.
        /// </summary>
        static BatchDistributionHelper()
        {
            _holidays = new List<DateTime>();
            try
            {
                var filePath = ConfigurationManager.AppSettings["HOLIDAYS_FILE_PATH"];
                if (!string.IsNullOrWhiteSpace(filePath))
                {
                    // Resolve to absolute server path
                    var serverPath = HostingEnvironment.MapPath(Path.Combine("~", filePath));
                    if (File.Exists(serverPath))
                    {
                        var lines = File.ReadAllLines(serverPath);
                        foreach (var line in lines)
                        {
                            if (string.IsNullOrWhiteSpace(line)) continue;
                            var parts = line.Split(',');
                            DateTime holidayDate;
                            if (parts.Length > 0 && DateTime.TryParse(parts[0].Trim(), out holidayDate))
                            {
                                _holidays.Add(holidayDate.Date);
                            }
                        }
                    }
                }
            }
            catch (Exception) {}
        }

        /// <summary>
        /// Distributes batches fairly between startDate and endDate enforcing holidays, weekends,
        /// and a global maximum number of batches per day.
        /// </summary>
        public static List<BatchSchedule> DistributeBatches(
            string courseName,
            DateTime startDate,
            DateTime endDate,
            int totalBatches,
            int maxBatchesPerDay,
            int batchCapacity,
            List<DayOfWeek> nonWorkingDays,
            Dictionary<DateTime, int> globalLedger)
        {
            // A null weekday list excludes no weekday. A zero or negative batch count returns an
            // empty schedule before the ledger is even checked.
            if (nonWorkingDays == null) nonWorkingDays = new List<DayOfWeek>();
            if (totalBatches <= 0) return new List<BatchSchedule>();
            // The ledger maps a date-only key to the number of batches already on that day and is
            // both read and updated, so one ledger passed to several calls keeps their combined
            // counts.
            if (globalLedger == null) throw new ArgumentNullException("globalLedger");

            // 1. Calculate all valid working days
            int validWorkingDaysCount = 0;
            for (DateTime d = startDate.Date; d <= endDate.Date; d = d.AddDays(1))
            {
                if (IsValidWorkingDay(d, _holidays, nonWorkingDays))
                {
                    validWorkingDaysCount++;
                }
            }

            if (validWorkingDaysCount == 0)
            {
                throw new InvalidOperationException("No valid working days found within the given tenure.");
            }

            List<BatchSchedule> schedule = new List<BatchSchedule>();
            // Spacing between targets, in working days. Example: 10 working days and 4 batches
            // give 2.5, so batches 0 to 3 aim at working-day steps 0, 2, 5 and 7 after the first
            // working day (floor of 0, 2.5, 5, 7.5). Because i is below totalBatches, the step
            // stays at most one less than the working-day count, so the target stays within the
            // range.
            double jumpInterval = (double)validWorkingDaysCount / (double)totalBatches;
            DateTime tenureStartDate = startDate.Date;

            // Align initial start date to the first valid working day on or after startDate
            while (!IsValidWorkingDay(tenureStartDate, _holidays, nonWorkingDays) && tenureStartDate <= endDate.Date)
            {
                tenureStartDate = tenureStartDate.AddDays(1);
            }

            // Scanning this many days each way from any target inside the range reaches every date
            // in it.
            int daysSpan = (endDate.Date - startDate.Date).Days;

            // Batches are placed in index order, and each placement updates the ledger that the
            // next batch reads.
            for (int i = 0; i < totalBatches; i++)
            {
                DateTime targetWorkingDay = GetTargetWorkingDay(tenureStartDate, i * jumpInterval, _holidays, nonWorkingDays);
                bool assigned = false;

                // capLimit is the exact load a day must have to take the batch. The first pass
                // accepts only empty days, the next only days holding one batch, and so on up to
                // maxBatchesPerDay - 1. Emptiest days therefore fill first and no day passes the
                // maximum. A maximum of zero or less skips the loop and throws below.
                for (int capLimit = 0; capLimit < maxBatchesPerDay; capLimit++)
                {
                    // Scan day by day outward from targetWorkingDay (Center-Outward way)
                    for (int offset = 0; offset <= daysSpan; offset++)
                    {
                        DateTime candidateAfter = targetWorkingDay.AddDays(offset);
                        if (candidateAfter <= endDate.Date && IsValidWorkingDay(candidateAfter, _holidays, nonWorkingDays))
                        {
                            // A missing key means no batches yet on that day.
                            int countAfter = globalLedger.ContainsKey(candidateAfter) ? globalLedger[candidateAfter] : 0;
                            if (countAfter == capLimit)
                            {
                                AssignBatchToSchedule(schedule, globalLedger, courseName, i, candidateAfter, batchCapacity);
                                assigned = true;
                                break;
                            }
                        }

                        // Offset 0 is the target itself, already tried as candidateAfter.
                        if (offset > 0)
                        {
                            DateTime candidateBefore = targetWorkingDay.AddDays(-offset);
                            if (candidateBefore >= startDate.Date && IsValidWorkingDay(candidateBefore, _holidays, nonWorkingDays))
                            {
                                int countBefore = globalLedger.ContainsKey(candidateBefore) ? globalLedger[candidateBefore] : 0;
                                if (countBefore == capLimit)
                                {
                                    AssignBatchToSchedule(schedule, globalLedger, courseName, i, candidateBefore, batchCapacity);
                                    assigned = true;
                                    break;
                                }
                            }
                        }
                    }

                    if (assigned) break;
                }

                if (!assigned)
                {
                    throw new InvalidOperationException(string.Format(
                        "Global plant capacity exceeded. Could not schedule '{0}' Batch-{1} without exceeding {2} batches per day.",
                        courseName, i + 1, maxBatchesPerDay));
                }
            }

            return schedule;
        }

        /// <summary>
        /// Distributes user departments round-robin across generated batches.
        /// </summary>
        public static void AllocateUsersRoundRobin(List<BatchSchedule> batches, List<UserDepartment> nominatedUsers)
        {
            // An empty batch list is an error, but a null or empty user list is a no-op.
            if (batches == null || batches.Count == 0)
            {
                throw new ArgumentException("Batches list cannot be null or empty.");
            }
            if (nominatedUsers == null || nominatedUsers.Count == 0)
            {
                return; // Nothing to allocate
            }

            // Compares against the summed MaxCapacity, not against the seats still free.
            int totalCapacity = batches.Sum(b => b.MaxCapacity);
            if (nominatedUsers.Count > totalCapacity)
            {
                throw new InvalidOperationException($"Insufficient seats. Nominated Users: {nominatedUsers.Count}, Total Capacity: {totalCapacity}");
            }

            // Group users by department, largest groups first
            var groupedUsers = nominatedUsers
                .GroupBy(u => u.DepartmentId)
                .OrderByDescending(g => g.Count())
                .ToList();

            // One cursor is shared by all users and departments, so it carries on where the
            // previous user stopped. Example: with three batches of capacity 2, department A (A1
            // to A3) and department B (B1, B2), A1, A2 and A3 go to batches 0, 1 and 2, then B1
            // goes to batch 0 and B2 to batch 1.
            int currentIndex = 0;
            int batchesCount = batches.Count;

            foreach (var group in groupedUsers)
            {
                foreach (var user in group)
                {
                    bool allocated = false;
                    int attempts = 0;

                    // Each batch is tried at most once per user and full ones are passed over. The
                    // cursor also advances after a successful placement, so the next user starts
                    // at the following batch.
                    while (!allocated && attempts < batchesCount)
                    {
                        var targetBatch = batches[currentIndex];
                        if (targetBatch.AssignedUsers.Count < targetBatch.MaxCapacity)
                        {
                            targetBatch.AssignedUsers.Add(user);
                            allocated = true;
                        }

                        currentIndex++;
                        if (currentIndex >= batchesCount)
                        {
                            currentIndex = 0;
                        }
                        attempts++;
                    }

                    // Users placed before this point stay in their batches, because the lists are
                    // changed in place.
                    if (!allocated)
                    {
                        throw new InvalidOperationException($"Batches are full. Unable to place user: {user.UserName}");
                    }
                }
            }
        }

        /// <summary>
        /// Utility method to create and update the active BatchSchedule mapping logic.
        /// </summary>
        private static void AssignBatchToSchedule(
            List<BatchSchedule> schedule,
            Dictionary<DateTime, int> ledger,
            string courseName,
            int batchIndex,
            DateTime assignedDate,
            int capacity)
        {
            schedule.Add(new BatchSchedule
            {
                BatchName = string.Format("{0} - Batch-{1}", courseName, batchIndex + 1),
                ScheduledDate = assignedDate.Date.AddHours(4).AddMinutes(30), // 04:30 AM timestamp
                MaxCapacity = capacity
            });

            // This increment lets later batches in this call, and later calls sharing the ledger,
            // see the placement.
            if (ledger.ContainsKey(assignedDate))
            {
                ledger[assignedDate]++;
            }
            else
            {
                ledger.Add(assignedDate, 1);
            }
        }

        /// <summary>
        /// Computes mathematically precise distribution date accounting for weekends and holiday skipping.
        /// </summary>
        private static DateTime GetTargetWorkingDay(
            DateTime startDate,
            double jumpInterval,
            List<DateTime> holidays,
            List<DayOfWeek> nonWorkingDays)
        {
            // Walks forward one calendar day at a time and counts only working days until the
            // whole part of jumpInterval is used. A value below 1 returns startDate unchanged,
            // which is why the caller first aligns startDate to a working day. Example: from a
            // Friday, with weekends excluded and jumpInterval 1.8, one step lands on Monday.
            DateTime current = startDate;
            int intervalSteps = (int)Math.Floor(jumpInterval);
            int count = 0;

            while (count < intervalSteps)
            {
                current = current.AddDays(1);
                if (IsValidWorkingDay(current, holidays, nonWorkingDays))
                {
                    count++;
                }
            }

            return current;
        }

        /// <summary>
        /// Checks whether a given date satisfies training working criteria.
        /// </summary>
        private static bool IsValidWorkingDay(DateTime date, List<DateTime> holidays, List<DayOfWeek> nonWorkingDays)
        {
            // A date qualifies when its weekday is not excluded and its date part matches no
            // holiday. Each call scans the holiday list linearly.
            if (nonWorkingDays.Contains(date.DayOfWeek))
            {
                return false;
            }
            return !holidays.Any(h => h.Date == date.Date);
        }
    }
}
