/*
 * Declares a try-style lookup of a TV endpoint's IP address.
 */
using System.Net;

namespace SyraTix
{
    public interface TvEndpoint
    {
        bool TryGetIP(out IPAddress ipAddress);
    }
}
