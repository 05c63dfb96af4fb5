/*
 * Data shapes for packages and pricing. A package has monthly prices in USD and INR, a feature
 * list and quantity discounts. A price breakdown holds price, discount and total in USD, INR and
 * GBP. A coupon holds a percentage with a per-currency maximum. Small request and lookup records
 * complete the set. The types only hold values, and no calculation happens here.
 */
using System;
using System.Collections.Generic;

namespace IncidentReporter.DAL.Models
{
    public class PackagesDBO
    {
        public int? Id { get; set; }
        public int? OrgId { get; set; }
        public string PackageName { get; set; }
        /// <summary>
        /// Package prices cover USD and INR only, while PriceDBO and CouponsDBO also carry GBP.
        /// </summary>
        public double? PricePerMonthUSD { get; set; }     
        public double? PricePerMonthINR { get; set; }
        public bool? IsExpired { get; set; }
        public List<FeaturesDBO> Features { get; set; }
        public List<PackageDiscountsDBO> PackageDiscounts {get; set; }
        public int? HighestPackageId { get; set; }
    }

    public class FeaturesDBO
    {
        public int? Id{ get; set; }
        public int? PackageId{ get; set; }
        public string FeatureName{ get; set; }
        /// <summary>
        /// Kept as text rather than a number.
        /// </summary>
        public string FeatureThreshold{ get; set; }
        public bool? Enabled{ get; set; }
    }

    public class PackageDiscountsDBO
    {
        public int? Id {get; set;}
        public int? PackageId {get; set;}
        /// <summary>
        /// Both are ints, so a discount tier is a whole-number quantity with a whole-number
        /// percentage.
        /// </summary>
        public int MinQty {get; set;}
        public int DiscountPercentage {get; set;}
    }

    public class PriceDBO
    {
        public int? Id { get; set; }
        public int? PackageId { get; set; }
        public string PackageName { get; set; }
        public int NoOfMonths { get; set; }
        public double PriceUSD { get; set; }
        public double DiscountUSD { get; set; }
        public double TotalUSD { get; set; }
        public double PriceINR { get; set; }
        public double DiscountINR { get; set; }
        public double TotalINR { get; set; }       
        public double PriceGBP { get; set; }
        public double DiscountGBP { get; set; }
        public double TotalGBP { get; set; }        
    }

    public class PriceDiscountDBO
    {
        public int? PackageId { get; set; }
        /// <summary>
        /// Pairs with MinQty in the same way as PackageDiscountsDBO, but holds the value in a field
        /// named Discount.
        /// </summary>
        public int Discount { get; set; }
        public int MinQty { get; set; }
    }

    public class CouponsDBO
    {
        public int? Id { get; set; }     
        /// <summary>
        /// One percentage is paired with a separate maximum amount for each of the three
        /// currencies.
        /// </summary>
        public int DiscountPercentage { get; set; }
        public double MaxDiscountUSD { get; set; }
        public double MaxDiscountINR { get; set; }
        public double MaxDiscountGBP { get; set; }
        public DateTime? StartDate { get; set; }
        public DateTime? EndDate { get; set; }
        public int NoOfUsers { get; set; }
        public int CouponUsage { get; set; }
    }
    
    public class CouponRequest
    {
        public string CouponCode { get; set; }
    }
    
    public class HighestPackageDbo
    {
        public int OrgId { get; set; }
        public int PackageId { get; set; } 
    }
}
