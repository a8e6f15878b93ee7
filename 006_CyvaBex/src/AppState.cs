/*
 * Lifecycle state of the app, carried in each status message.
 */
namespace CyvaBex;

public enum AppState
{
    None = 0,
    Uninitialized = 1,
    Running = 2,
    Exit = 3
}
