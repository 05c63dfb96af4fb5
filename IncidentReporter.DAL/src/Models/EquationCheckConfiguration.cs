/*
 * Describes an equation check as two expressions joined by an operator. Expression nodes nest
 * recursively through Left and Right, and each carries a Type string plus an optional numeric
 * Value or Name.
 */
namespace IncidentReporter.DAL.Models
{
    public class EquationCheckConfiguration
    {
        public string? Operator { get; set; } 
        public Expression Left { get; set; }
        public Expression Right { get; set; }
    }

    public class Expression
    {
        public string? Operator { get; set; } 
        public Expression Left { get; set; }  
        public Expression Right { get; set; } 
        public string Type { get; set; } 
        
        public double? Value { get; set; }
        
        public string? Name { get; set; } 
    }
}
