/*
 * Constant column names, value type tags and length limits for precast elements. PrecastFieldMap
 * builds its writable and sortable sets from the names here. A name added here is therefore
 * neither writable nor sortable until it is also listed there.
 */
namespace IncidentReporter.DAL.Helpers
{
    /// <summary>
    /// Dedicated precast column names and value types.
    /// </summary>
    public static class PrecastColumnNames
    {
        public const string UniqueId = "unique_id";
        public const string SdId = "sd_id";
        /// <summary>
        /// full_id is sortable in PrecastFieldMap but not writable there.
        /// PrecastDerivations.DeriveFullId produces a value of this shape from sd_id and unique_id.
        /// </summary>
        public const string FullId = "full_id";
        public const string Level = "level";
        public const string Length = "length";
        public const string Width = "width";
        public const string Thickness = "thickness";
        public const string VolM3 = "vol_m3";
        public const string TonnageMt = "tonnage_mt";
        public const string Pour = "pour";
        public const string Grade = "grade";
        public const string PlanCastDate = "plan_cast_date";
        public const string CastedDate = "casted_date";
        public const string PlanDispatchDate = "plan_dispatch_date";
        public const string DispatchDate = "dispatch_date";
        public const string PlannedErectionDate = "planned_erection_date";
        public const string ErectionDate = "erection_date";
        public const string CastingRemarks = "casting_remarks";
        public const string DispatchRemarks = "dispatch_remarks";
        public const string ErectionRemarks = "erection_remarks";
        public const string ProjectId = "project_id";
        public const string TowerId = "tower_id";
    }

    /// <summary>
    /// Value type tags for precast columns.
    /// </summary>
    public static class PrecastDataTypes
    {
        public const string Text = "text";
        public const string Number = "number";
        public const string Date = "date";
    }

    /// <summary>
    /// Length limits for precast fields. A single Remarks limit serves the casting, dispatch and
    /// erection remarks.
    /// </summary>
    public static class PrecastFieldLengths
    {
        public const int ElementType = 30;
        public const int UniqueId = 50;
        public const int SdId = 50;
        public const int Level = 30;
        public const int Pour = 30;
        public const int Grade = 20;
        public const int Remarks = 500;
        public const int Label = 100;
        public const int DataType = 15;
        public const int Key = 60;
    }
}
