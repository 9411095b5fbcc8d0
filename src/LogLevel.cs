/// <summary>
/// Log severities, numbered in rising order from Debug at 1 to Error at 4.
/// </summary>
public enum LogLevel
{
    Debug = 1,
    Info = 2,
    Warning = 3,
    Error = 4
}
