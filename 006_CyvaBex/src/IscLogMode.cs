namespace CyvaBex;

/// <summary>
/// Log mode the connector host sets with "OnLogModeChanged" (one byte).
/// </summary>
internal enum IscLogMode : byte
{
    Basic = 0,
    Extended = 1
}
