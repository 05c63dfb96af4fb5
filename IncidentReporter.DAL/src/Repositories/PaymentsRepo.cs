/*
 * Reads subscription pricing data from MySQL through Dapper: packages, package features, quantity
 * discounts, single-package prices, the discount tier for a month count, and coupons. Every method
 * follows one pattern. It opens the connection inherited from BaseRepo, runs one query whose
 * column aliases match the target DBO's property names, and materialises the result. A finally
 * block then passes the value OpenConnection returned to CloseConnection. The methods share only
 * the base connection and can be called in any order.
 */
using System.Collections.Generic;
using System.Linq;
using Dapper;
using IncidentReporter.DAL.Models;
using MySql.Data.MySqlClient;

namespace IncidentReporter.DAL.Repositories
{
    public class PaymentsRepo : BaseRepo
    {
        public PaymentsRepo(MySqlConnection conn) : base(conn)
        {

        }
        public PaymentsRepo(string connectionString) : base(connectionString)
        {

        }
        public List<PackagesDBO> GetAllPackages()
        {
            // Starts false so that CloseConnection still gets a defined value when OpenConnection
            // itself throws.
            bool isOpen = false;
            try
            {
                isOpen = OpenConnection();
                // Dapper maps columns to properties by name, so each alias must match a
                // PackagesDBO property. The GBP price is not selected here, unlike in
                // GetPriceDetails. ToList reads every row before the finally block runs.
                return _conn.Query<PackagesDBO>(@"SELECT p.id as Id, 
                                        p.name as PackageName, 
                                        p.price_per_month_usd as PricePerMonthUSD,
                                        p.price_per_month_inr as PricePerMonthINR
                                        from packages as p").ToList();
            }
            finally
            {
                CloseConnection(isOpen);
            }
        }
        public List<FeaturesDBO> GetAllFeatures()
        {
            bool isOpen = false;
            try
            {
                isOpen = OpenConnection();
                // The inner join yields one row per package-feature pair, so a feature linked to
                // three packages appears three times and a feature with no package_features row is
                // left out. Rows that tie on sorting_order come back in no fixed order.
                return _conn.Query<FeaturesDBO>(@"SELECT f.id as Id,
                                        f.feature_name as FeatureName,
                                        pf.package_id as PackageId,
                                        pf.feature_threshold as FeatureThreshold,
                                        pf.enabled as Enabled                                      
                                        from features as f                                      
                                        join package_features as pf on pf.feature_id=f.id
                                        order by f.sorting_order").ToList();
            }
            finally
            {
                CloseConnection(isOpen);
            }
        }
        public List<PackageDiscountsDBO> GetAllPackageDiscounts()
        {
            bool isOpen = false;
            try
            {
                isOpen = OpenConnection();
                // Joining to packages drops any discount row whose package_id matches no package.
                return _conn.Query<PackageDiscountsDBO>(@"SELECT pd.id as Id,
                                        pd.package_id as PackageId,
                                        pd.min_qty as MinQty,
                                        pd.discount_percentage as DiscountPercentage                                        
                                        from packages p                                        
                                        join package_discounts as pd on pd.package_id=p.id").ToList();
            }
            finally
            {
                CloseConnection(isOpen);
            }
        }
        public PriceDBO GetPriceDetails(int pkgId)
        {
            bool isOpen = false;
            try
            {
                var sql = @"SELECT p.id as PackageId,
                                        p.name as PackageName,                                       
                                        p.price_per_month_usd as PriceUSD,
                                        p.price_per_month_inr as PriceINR,
                                        p.price_per_month_gbp as PriceGBP
                                        from packages p 
                                        where  p.id=@pkgId";
                var param = new { pkgId };
                isOpen = OpenConnection();
                // Returns null when no package has this id.
                return _conn.Query<PriceDBO>(sql, param).FirstOrDefault();
            }
            finally
            {
                CloseConnection(isOpen);
            }
        }
        public PriceDiscountDBO GetDiscountDetails(int noOfMonths, int pkgId)
        {
            bool isOpen = false;
            try
            {
                var param = new { noOfMonths, pkgId };
                isOpen = OpenConnection();
                // Keeps tiers with min_qty at or below the month count and sorts them ascending,
                // so FirstOrDefault returns the qualifying tier with the smallest min_qty. For
                // example, with tiers at 3, 6 and 12 months and noOfMonths 8, rows 3 and 6 match
                // and the 3-month tier is returned. The result is null when no tier qualifies,
                // such as noOfMonths 2.
                return _conn.Query<PriceDiscountDBO>(@"SELECT pd.package_id as PackageId,
                                        pd.discount_percentage as Discount,
                                        pd.min_qty as MinQty
                                        from package_discounts pd                                        
                                        where pd.package_id=@pkgId and pd.min_qty<=@noOfMonths
                                        order by pd.min_qty asc", param).FirstOrDefault();
            }
            finally
            {
                CloseConnection(isOpen);
            }
        }
        public CouponsDBO GetCoupon(string couponCode)
        {
            bool isOpen = false;
            try
            {
                var param = new { couponCode };
                isOpen = OpenConnection();
                // Only coupons with status 1 match. CouponUsage counts that coupon's coupon_usage
                // rows. The start and end dates and NoOfUsers are returned, not checked. If
                // several active coupons share a code, the query has no ORDER BY, so which one is
                // returned is not fixed. The result is null when none match.
                return _conn.Query<CouponsDBO>(@"SELECT c.id as Id,
                      c.discount_percentage as DiscountPercentage,
                      c.max_value_usd as MaxDiscountUSD,
                      c.max_value_inr as MaxDiscountINR,
                      c.max_value_gbp as MaxDiscountGBP,
                      c.start_date as StartDate,
                      c.end_date as EndDate,
                      c.no_of_users as NoOfUsers,
                      (select count(1) from coupon_usage where coupon_id=c.id) as CouponUsage
                      from coupons c                                        
                      where c.coupon_code=@couponCode and c.status=1", param).FirstOrDefault();
            }
            finally
            {
                CloseConnection(isOpen);
            }
        }
    }
}
