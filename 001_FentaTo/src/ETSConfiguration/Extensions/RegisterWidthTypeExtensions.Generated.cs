namespace FentaTo.ETSConfiguration.Extensions
{
    using System.CodeDom.Compiler;
    [GeneratedCode("AppGenerator.GetETSConfiguration", "1.0")]
    public static class RegisterWidthTypeExtensions
    {
        public static uint Bits(this EtsChargePoint.RegisterWidthType @this) => (uint)@this * 16;
    }
}
