/*
 * Shapes the data for two widgets. For lagging-indicator trends, LaggingIndicatorRawDataDto holds
 * one count per module, category, site and year. LaggingIndicatorTrendsResponseDto holds those
 * years as a Trend list of YearlyTrendDto, and ModuleQueryConfig holds, per module, a table name
 * and column names as strings. For the table widget, TableWidgetRawDataDto carries per-category
 * counts, and TableWidgetResponseDto nests counts as modules, departments and categories beside
 * chart series for reportable, non-reportable and department counts.
 */
using System;
using System.Collections.Generic;

namespace IncidentReporter.DAL.Models
{
    public class LaggingIndicatorTrendsResponseDto
    {
        public int ModuleId { get; set; }
        public int CategoryId { get; set; }
        public string CategoryName { get; set; }
        public int SiteId { get; set; }
        public List<YearlyTrendDto> Trend { get; set; }
        public string ModuleName { get; set; }
        public string SiteName { get; set; }
        public int OrgId { get; set; }
        public string OrgName { get; set; }
        public int Count { get; set; }
        /// <summary>
        /// WeightedScore is a decimal, unlike Count and the yearly values, which are ints.
        /// </summary>
        public decimal WeightedScore { get; set; }
    }

    public class YearlyTrendDto
    {
        public int Year { get; set; }
        /// <summary>
        /// Value is an int, the same type as the per-year Count in LaggingIndicatorRawDataDto.
        /// </summary>
        public int Value { get; set; }
    }

    public class LaggingIndicatorRawDataDto
    {
        public int ModuleId { get; set; }
        public int CategoryId { get; set; }
        public int SiteId { get; set; }
        public int Year { get; set; }
        public int Count { get; set; } // Count of records for that Year
        public string ModuleName { get; set; }
        public string SiteName { get; set; }
        public int OrgId { get; set; }
        public string OrgName { get; set; }
        public decimal WeightedScore { get; set; }
    }

    public class ModuleQueryConfig
    {
        public int ModuleId { get; set; }
        public string ModuleName { get; set; }
        /// <summary>
        /// Each of these strings is a database object name rather than a value to compare against.
        /// </summary>
        public string TableName { get; set; }
        public string CategoryColumn { get; set; }
        public string SiteColumn { get; set; }
        public string DateColumn { get; set; }
        public string OrgColumn { get; set; }
        public string StatusColumn { get; set; }
        public string DepartmentColumn { get; set; }
        public bool IsActive { get; set; }
        
        // Optional: For complex joins if direct column access fails (e.g. Category is in sub-table)
        public bool RequiresCategoryJoin { get; set; }
        public string CategoryJoinTable { get; set; }
        public string CategoryJoinForeignKey { get; set; }
        public string CategoryJoinCategoryColumn { get; set; }
    }

    // Table Widget DTOs - Core data structures for multi-module KPI table widget
    public class CategoryTableDataDto
    {
        public int CategoryId { get; set; }
        public string CategoryName { get; set; }
        /// <summary>
        /// Ftm and Ytd are both int counts for the same category.
        /// </summary>
        public int Ftm { get; set; }
        public int Ytd { get; set; } // Year to Date count
    }

    public class DepartmentTableDataDto
    {
        public int DeptId { get; set; }
        public string DeptName { get; set; }
        public List<CategoryTableDataDto> Categories { get; set; }
    }

    public class ModuleTableDataDto
    {
        public int ModuleId { get; set; }
        public string ModuleName { get; set; }
        /// <summary>
        /// A module carries its counts per category directly and also per department, each
        /// department with its own category list.
        /// </summary>
        public List<CategoryTableDataDto> Categories { get; set; }
        public List<DepartmentTableDataDto> Departments { get; set; }
    }

    public class TableWidgetRawDataDto
    {
        public int ModuleId { get; set; }
        public int CategoryId { get; set; }
        public int SiteId { get; set; }
        /// <summary>
        /// DepartmentId is nullable, so a raw row may have no department.
        /// </summary>
        public int? DepartmentId { get; set; }
        public int Ftm { get; set; }
        public int Ytd { get; set; }
        public string ModuleName { get; set; }
        /// <summary>
        /// Reportable is a nullable bool, so it has three states: true, false and null.
        /// </summary>
        public bool? Reportable { get; set; }
    }

    public class LaggingIndicatorTrendsRequestDto
    {
        public int? SiteId { get; set; }
        public List<int> Modules { get; set; }
        public DateTime? FromDate { get; set; }
        public DateTime? ToDate { get; set; }
    }

    public class TableWidgetRequestDto
    {
        /// <summary>
        /// SiteId is nullable here, unlike the int SiteId of the responses.
        /// </summary>
        public int? SiteId { get; set; }
        public List<int> Modules { get; set; }
        /// <summary>
        /// SelectedMonth is not nullable, so a request that leaves it out gets DateTime.MinValue.
        /// </summary>
        public DateTime SelectedMonth { get; set; }
    }

    public class TableWidgetResponseDto
    {
        public int OrgId { get; set; }
        public int SiteId { get; set; }
        public string SiteName { get; set; }
        public List<ModuleTableDataDto> Modules { get; set; }
        /// <summary>
        /// Each series is a pair of parallel lists: for example, Counts [4, 2] with Types ["A",
        /// "B"] means 4 for A and 2 for B.
        /// </summary>
        public ReportableData Reportable { get; set; }
        public ReportableData NonReportable { get; set; }
        public DepartmentData Department { get; set; }
    }

    /// <summary>
    /// One chart series of the table widget: Counts[i] belongs to Types[i].
    /// </summary>
    public class ReportableData
    {
        public List<int> Counts { get; set; }
        public List<string> Types { get; set; }
    }

    /// <summary>The table widget's department series, in the same shape.</summary>
    public class DepartmentData : ReportableData
    {
    }
}
