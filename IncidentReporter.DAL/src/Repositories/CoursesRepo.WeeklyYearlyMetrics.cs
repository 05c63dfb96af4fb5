/*
 * Copies per-site training figures from dynamic query rows into site-indexed collections on a
 * TrainingMetrics object, with one method for weekly rows and one for yearly rows. Each row writes
 * by its SiteId, so a repeated site keeps the last row's values.
 */
using IncidentReporter.DAL.Models;
using Dapper;
using MySql.Data.MySqlClient;
using System.Collections.Generic;

namespace IncidentReporter.DAL.Repositories
{
  public partial class CoursesRepo : BaseRepo
  {
    private static void BuildWeeklyMetrics(TrainingMetrics metrics, List<object> results)
    {
      foreach(dynamic row in results)
      {
        // SiteId is cast directly instead of going through ToInt like the other columns, so it
        // must arrive as a value convertible to int.
        int site = (int)row.SiteId;
        int onRoleTrainedCount = ToInt(row.OnRoleTrainedCount);
        int offRoleTrainedCount = ToInt(row.OffRoleTrainedCount);
        double onRoleHours = ToDouble(row.OnRoleHours);
        double offRoleHours = ToDouble(row.OffRoleHours);
        int onRolePeopleCount = ToInt(row.OnRoleTotalPeople);

        metrics.SiteOnRoleTrainedCount[site] = onRoleTrainedCount;
        metrics.SiteOffRoleTrainedCount[site] = offRoleTrainedCount;
        metrics.SiteOnRoleHours[site] = onRoleHours;
        metrics.SiteOffRoleHours[site] = offRoleHours;
        metrics.SiteOnRolePeopleCount[site] = onRolePeopleCount;
      }
    }

    private static void BuildYearlyMetrics(TrainingMetrics metrics, List<object> results)
    {
      foreach (dynamic row in results)
      {
        int site = (int)row.SiteId;
        int onRoleTotalPeople = ToInt(row.OnRoleTotalPeople);
        int peopleComplete8Hrs = ToInt(row.PeopleCompleted8Hrs);
        double totalOnRoleHours = ToDouble(row.TotalOnRoleHours);
        metrics.SiteYearlyOnRoleTotalPeople[site] = onRoleTotalPeople;
        metrics.SiteYearlyPeopleCompleted8Hrs[site] = peopleComplete8Hrs;
        metrics.SiteYearlyOnRoleHours[site] = totalOnRoleHours;
        // The average is guarded so a site with no people gets 0 instead of Infinity or NaN; for
        // example, 24 hours over 3 people gives 8.
        metrics.SiteAverageTrainingHours[site] = onRoleTotalPeople > 0 ? totalOnRoleHours / onRoleTotalPeople : 0;
      }
    }
  }
}
