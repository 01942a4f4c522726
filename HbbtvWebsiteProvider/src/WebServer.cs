/*
 * Serves in-memory HTML strings over HTTP. SetContextData maps a URI prefix to the text it
 * returns, and Run asks the listener for an incoming request. ListenerCallback looks up the
 * request's path in that map and writes the match, or an empty 404 body.
 */
using System;
using System.Collections.Generic;
using log4net;
using System.Net;
using System.Text;

namespace HbbtvWebsiteProvider
{
  public class WebServer
  {
    private readonly HttpListener _listener = new HttpListener();
    private readonly Dictionary<string, string> _prefixToWebsiteMap = new Dictionary<string, string>();
    private static readonly ILog Logger = LogManager.GetLogger("WebServer");

    public WebServer()
    {
      if (!HttpListener.IsSupported)
      {
        throw new NotSupportedException("Needs Windows XP SP2, Server 2003 or later.");
      }

      // Started with no prefixes; prefixes added later through SetContextData take effect on the
      // running listener.
      _listener.Start();
    }
    /// <summary>
    /// Registering a known prefix again only replaces its text, so the listener never gets a
    /// duplicate prefix.
    /// </summary>
    internal void SetContextData(string prefix, string website)
    {
        if (String.IsNullOrEmpty(prefix))
        {
          throw new ArgumentException("URI prefix are required");
        }
        if (!_listener.Prefixes.Contains(prefix))
        {
          _listener.Prefixes.Add(prefix);
          _prefixToWebsiteMap.Add(prefix, website);
        }
        else
        {
            _prefixToWebsiteMap[prefix] = website; 
        }
    }

    /// <summary>
    /// BeginGetContext takes one request, and the callback does not call it again, so each Run call
    /// serves a single request.
    /// </summary>
    internal void Run()
    {
      try
      {
        _listener.BeginGetContext(ListenerCallback, _listener);
      }
      catch (Exception ex)
      {
        Logger.Error($"Coudl not display text or URL! ex: {ex.Message}");
      }
    }

    private void ListenerCallback(IAsyncResult result)
    {
      var context = _listener.EndGetContext(result);
      var request = context.Request;
      var response = context.Response;
      var uri = request.Url.GetLeftPart(UriPartial.Path);
      // Lookup uses the request URI without its query, so a request for a registered prefix is
      // found with or without one; any other URI is answered 404.
      string website;
      if (!_prefixToWebsiteMap.TryGetValue(uri, out website))
      {
        response.StatusCode = (int)HttpStatusCode.NotFound;
        website = String.Empty;
      }
      var buffer = Encoding.UTF8.GetBytes(website);

      response.ContentLength64 = buffer.Length;
      var output = response.OutputStream;  
      output.Write(buffer, 0, buffer.Length);
      output.Close();
     }

    /// <summary>
    /// Does nothing if the listener is not running.
    /// </summary>
    public void Stop()
    {
      if (_listener.IsListening)
      {
        Logger.Info("Stopping the listener");
        _listener.Stop();
        _listener.Abort();
      }
    }
  }
}
