namespace HardwareInverter.SunSpec.Definitions.Models
{
  /// <summary>
  /// SunSpec model ids that have a model definition (160 with its groups, meters 201 - 204 and 211 - 214).
  /// </summary>
  public static class ModelDefinitions
  {
    public const ushort MODEL_ID_160 = 160;
    public const ushort MODEL_ID_201 = 201;
    public const ushort MODEL_ID_202 = 202;
    public const ushort MODEL_ID_203 = 203;
    public const ushort MODEL_ID_204 = 204;
    public const ushort MODEL_ID_211 = 211;
    public const ushort MODEL_ID_212 = 212;
    public const ushort MODEL_ID_213 = 213;
    public const ushort MODEL_ID_214 = 214;
  }
}
