/*
 * Lists the logging levels; only DEBUG, with value 0, is defined.
 */
namespace DiscoveryUtilityUI
{
    public enum ELogLevel
    {
        DEBUG = 0
    }
}
