/*
 * Result of the gateway's StartEventing, telling whether initialization left an error.
 */
namespace ErrorHandler.Interfaces
{
    public enum InitialState
    {
        NoError = 0,

        HasInitializationError = 1
    }
}
