/*
 * Connection states, one of which marks that a proxy exists.
 */
namespace SelraBex.Lib.Enums
{
    public enum ConnectionStatus
    {
        Connected,
        NoConnection,
        ProxyExists
    }
}
