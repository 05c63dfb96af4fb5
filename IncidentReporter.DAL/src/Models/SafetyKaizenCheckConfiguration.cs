/*
 * Holds a check's column and row items as untyped objects of any shape.
 */
namespace IncidentReporter.DAL.Models
{
    public class SafetyKaizenCheckConfiguration
    {
        public object columnItems {get;set;}
        public object rowItems {get;set;}
    }
}
