
/*
 * Connection lifecycle states held as int values, Down = 0 through Error = 6.
 */
namespace SolmeRix.Communications
{
    public enum ConnectionStatus : int
    {
        Down,
        Idle,
        Connecting,
        Connected,
        Ready,
        Disconnecting,
        Error
    };
}
