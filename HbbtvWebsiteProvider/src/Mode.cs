/*
 * Selects which template gets filled and declares the configuration entry point.
 */
using System.Net;

namespace HbbtvWebsiteProvider
{
  public enum Mode
  {
    Osd,
    Url
  }

  public interface IHbbTvWebsiteConfiguration
  {
    void Configure(string payload, Mode mode, IPAddress deviceIp, uint tvIndex);
  }
}
