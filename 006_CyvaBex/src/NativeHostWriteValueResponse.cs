namespace CyvaBex;

/// <summary>
/// Reasons the connector host gives in Response.Error when it rejects a WriteValue.
/// </summary>
internal enum NativeHostWriteValueResponse
{
    CoNotActive = 1,
    InvalidValueType = 2,
    ValueOutOfRange = 3
}
