/*
 * Push device platform codes named after Amazon SNS platform types, numbered 0 to 6.
 */
namespace IncidentReporter.DAL.Models
{
    public enum AWSSNSDevicePlatfrom
    {
        GCM = 0,
        APNS = 1,
        ADM =2,
        WNS=3,
        MPNS=4,
        APNS_SANDBOX=5,
        BAIDU=6
    }
}
