/*
 * Turns HTML templates in a fixed folder into one page file per TV slot. Configure first gives the
 * folder's files read rights through a shell chmod on Unix. It then picks a template by mode and
 * passes it to LoadFileAndChangeContent. That method replaces every "default" in the template with
 * the HTML-encoded payload, makes sure the slot's file exists, and overwrites it. Read and write
 * errors are logged and rethrown.
 */
using log4net;
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;

namespace HbbtvWebsiteProvider
{
  public class HbbTvWebserverConfiguration : IHbbTvWebsiteConfiguration
  {
    /// <summary>
    /// Paths are built by plain concatenation with this folder, so it must keep its trailing slash
    /// and callers must pass bare file names.
    /// </summary>
    private const string _fileLocationPath = @"/opt/userdata/app_www/";
    private static readonly ILog Logger = LogManager.GetLogger("HbbTvWebserverConfiguration");

    /// <summary>
    /// Starts the program, blocks until it exits, then returns all it wrote to standard output;
    /// standard error is not captured.
    /// </summary>
    private static string Bash(string fileName, string arguments)
    {
      var procStartInfo = new ProcessStartInfo()
      {
        FileName = fileName,
        Arguments = arguments,
        RedirectStandardOutput = true,
        UseShellExecute = false,
        CreateNoWindow = true,
      };

      using var proc = new Process() { StartInfo = procStartInfo };
      proc.Start();
      proc.WaitForExit();

      return proc.StandardOutput.ReadToEnd();
    }

    private string ReadFile(string filename)
    {
      try
      {
        string result;
        byte[] fileContentBytes = File.ReadAllBytes(_fileLocationPath + filename);
        result = System.Text.Encoding.UTF8.GetString(fileContentBytes, 0, fileContentBytes.Length);
        Logger.Info($"Reading works return:{result} ");
        return result;
      }
      catch (Exception ex)
      {
        Logger.Error($"Reading file failed. ex: {ex}");
        throw ex;
      }
    }

    private void WriteIntoFile(string path, string filename, string data)
    {
      try
      {
        // FileMode.Truncate opens only an existing file and throws if it is missing, which is why
        // callers run CheckIfFileExist first; it also empties the file, so a shorter new text
        // leaves none of the old tail.
        using (var fsOutput = new FileStream(path + filename, System.IO.FileMode.Truncate, System.IO.FileAccess.Write))
        {
          byte[] writeData = Encoding.UTF8.GetBytes(data);

          fsOutput.Write(writeData, 0, writeData.Length);

          fsOutput.Close();
        }
      }
      catch (Exception ex)
      {
        Logger.Error($"Reading file failed. ex: {ex}");
        throw ex;
      }
    }

    private void DeleteAllTempFiles()
    {
      for (uint tvIndex = 0; tvIndex < 4; tvIndex++)
      {
        if (File.Exists(_fileLocationPath + $"OSD_URL_{tvIndex}.html"))
        {
          File.Delete(_fileLocationPath + $"OSD_URL_{tvIndex}.html");
          Logger.Info($"File successfully deleted: OSD_URL_{tvIndex}.html");
        }
      }
    }

    private void ChangeFolderRightsUnix()
    {
      if (Environment.OSVersion.Platform == PlatformID.Unix)
      {
        try
        {
          // Quotes are escaped so the command fits inside the -c argument's double quotes; this
          // command has none, so it passes unchanged.
          string rwxRights = $"chmod -R 755 /opt/userdata/app_www/*".Replace("\"", "\\\"");
          string argument = $"-c \"{rwxRights}\"";
          // The shell path comes from SHELL; if the process cannot start, the error is only logged
          // and configuring continues without the rights change.
          Bash(Environment.GetEnvironmentVariable("SHELL"), argument);
        }
        catch (Exception ex)
        {
          Logger.Error($"chmod command doesnt work, Exception-Message: {ex}");
        }
      }
    }

    /// <summary>
    /// A missing file is created empty and the rights are reapplied so it is readable too; an
    /// existing file is left alone.
    /// </summary>
    private void CheckIfFileExist(string fullPath)
    {
      if (!File.Exists(fullPath))
      {
        using (FileStream fs = new FileStream(fullPath, FileMode.Create))
        {
          ChangeFolderRightsUnix();
          fs.Close();
        }
      }
    }

    public void LoadFileAndChangeContent(string filename, string content, uint tvindex)
    {
      try
      {
        string fileContentCopy = "";
        // The OSD path fills the text template into the slot's OsdTextcopy<slot>.htm and copies
        // OsdPage.htm to the slot file pointing at it; the URL path fills the template straight
        // into the slot file.
        if (filename == "OsdPage.htm")
        {
          fileContentCopy = ReadFile($"OsdText.htm");
          // The payload is HTML-encoded before it replaces each "default", e.g. "a<b" is written
          // as "a&lt;b".
          var fileContent = fileContentCopy.Replace("default", WebUtility.HtmlEncode($"{content}"));
          // For slot 2 the text goes to OsdTextcopy2.htm and the page to OSD_URL_2.html, so slots
          // never share files.
          var textCopy = $"OsdTextcopy{tvindex}.htm";
          CheckIfFileExist(_fileLocationPath + textCopy);
          WriteIntoFile(_fileLocationPath, textCopy, fileContent);
          var URLorOSD = $"OSD_URL_{tvindex}.html";
          fileContentCopy = ReadFile(filename);
          CheckIfFileExist(_fileLocationPath + URLorOSD);
          WriteIntoFile(_fileLocationPath, URLorOSD, fileContentCopy.Replace("OsdTextcopy.htm", textCopy));
        }
        else
        {
          fileContentCopy = ReadFile(filename);
          var URLorOSD = $"OSD_URL_{tvindex}.html";
          CheckIfFileExist(_fileLocationPath + URLorOSD);
          var fileContent = fileContentCopy.Replace("default", WebUtility.HtmlEncode($"{content}"));
          WriteIntoFile(_fileLocationPath, URLorOSD, fileContent);
        }   
      }
      catch (Exception ex)
      {
        // Failures are logged and rethrown, so the caller launches no page that was not written.
        Logger.Error($"Writing/Reading File {filename} failed. ex: {ex.Message}");
        throw;
      }
    }

    public void Configure(string payload, Mode mode, IPAddress deviceIp, uint tvIndex)
    {
      ChangeFolderRightsUnix();
      // Only the two defined modes write a file; any other value leaves the files unchanged.
      switch (mode)
      {
        case Mode.Osd:
          {
            LoadFileAndChangeContent("OsdPage.htm", payload, tvIndex);
            break;
          }
        case Mode.Url:
          {
            LoadFileAndChangeContent("UrlCamPage.htm", payload, tvIndex);
            break;
          }
      }
    }
  }
}
