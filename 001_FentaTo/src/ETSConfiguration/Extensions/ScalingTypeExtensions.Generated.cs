namespace FentaTo.ETSConfiguration.Extensions
{
    using System;
    using System.CodeDom.Compiler;

    [GeneratedCode("AppGenerator.GetETSConfiguration", "1.0")]
    public static class ScalingTypeExtensions
    {
        public static double Factor(this EtsChargePoint.ScalingType @this)
        {
            return @this switch
            {
                EtsChargePoint.ScalingType.Div1000 => 0.001,
                EtsChargePoint.ScalingType.Div100 => 0.01,
                EtsChargePoint.ScalingType.Div10 => 0.1,
                EtsChargePoint.ScalingType.Unity => 1.0,
                EtsChargePoint.ScalingType.Mult10 => 10.0,
                EtsChargePoint.ScalingType.Mult100 => 100.0,
                EtsChargePoint.ScalingType.Mult1000 => 1000.0,
                _ => throw new ArgumentOutOfRangeException(nameof(@this), @this, null),
            };
        }
    }
}
