/*
 * Talks to the WebDAV folder described by a CloudConfig through HttpWebRequest. It can check that
 * the folder exists, list the .tap files directly inside it, upload a local file into it, and
 * prove write access with a throwaway file. Request builds each request with the shared
 * authorization header and fixed timeouts, while the other methods add their own headers and body
 * and judge the status code. HTTP errors that HttpWebRequest raises as WebException pass through
 * to the caller, and FriendlyError turns such an exception chain into a German message for
 * display.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Xml;

namespace PlasmaTapUploader {
  internal static class WebDav {
    /// <summary>
    /// One .tap entry from ListPrograms. Name is the unescaped file name relative to the folder,
    /// Size is 0 when the server reports no length or an unparsable one, and Modified is local time
    /// or null.
    /// </summary>
    public sealed class RemoteProgram {
      public string Name;
      public long Size;
      public DateTime? Modified;
    }

    /// <summary>
    /// Redirects are not followed, so a 3xx comes back as a response, which the callers' status
    /// checks then reject. The 30-second limits apply to GetResponse and GetRequestStream and to
    /// each stream read or write, and every request opens its own connection.
    /// </summary>
    public static HttpWebRequest Request(CloudConfig config, string url, string method) {
      HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
      request.Method = method;
      request.AllowAutoRedirect = false;
      request.Timeout = 30000;
      request.ReadWriteTimeout = 30000;
      request.KeepAlive = false;
      request.Headers[HttpRequestHeader.Authorization] = config.Authorization;
      return request;
    }

    /// <summary>
    /// Depth 0 asks only about the folder itself, with an empty body. Anything other than 200 or
    /// 207 that GetResponse returns without throwing, such as a redirect, is reported as an error.
    /// </summary>
    public static void CheckFolder(CloudConfig config) {
      HttpWebRequest request = Request(config, config.BaseUrl, "PROPFIND");
      request.Headers["Depth"] = "0";
      request.ContentLength = 0;
      using (HttpWebResponse response = (HttpWebResponse)request.GetResponse()) {
        int status = (int)response.StatusCode;
        if (status != 200 && status != 207) {
          throw new InvalidOperationException("Nextcloud antwortet mit HTTP " + status + ".");
        }
      }
    }

    /// <summary>
    /// Depth 1 returns one response element for the folder and one for each direct child, and the
    /// body requests only the type, length and modification date.
    /// </summary>
    public static List<RemoteProgram> ListPrograms(CloudConfig config) {
      HttpWebRequest request = Request(config, config.BaseUrl, "PROPFIND");
      request.Headers["Depth"] = "1";
      request.ContentType = "application/xml; charset=utf-8";
      byte[] body = Encoding.UTF8.GetBytes(
        "<?xml version=\"1.0\" encoding=\"utf-8\"?>" +
        "<d:propfind xmlns:d=\"DAV:\"><d:prop><d:resourcetype/><d:getcontentlength/><d:getlastmodified/></d:prop></d:propfind>");
      request.ContentLength = body.Length;
      using (Stream output = request.GetRequestStream()) {
        output.Write(body, 0, body.Length);
      }

      using (HttpWebResponse response = (HttpWebResponse)request.GetResponse()) {
        if (response.StatusCode != (HttpStatusCode)207) {
          throw new InvalidOperationException("Nextcloud antwortet auf die Ordnerliste mit HTTP " + (int)response.StatusCode + ".");
        }
        // Parsing forbids DTDs and external resolution and fails beyond 20,000,000 characters.
        XmlDocument xml = new XmlDocument { XmlResolver = null };
        using (XmlReader reader = XmlReader.Create(response.GetResponseStream(),
          new XmlReaderSettings {
            DtdProcessing = DtdProcessing.Prohibit,
            XmlResolver = null,
            MaxCharactersInDocument = 20000000
          })) {
          xml.Load(reader);
        }

        XmlNamespaceManager namespaces = new XmlNamespaceManager(xml.NameTable);
        namespaces.AddNamespace("d", "DAV:");
        List<RemoteProgram> programs = new List<RemoteProgram>();
        Uri baseUri = new Uri(config.BaseUrl);
        string basePath = Uri.UnescapeDataString(baseUri.AbsolutePath);

        // Each href, often a server-absolute path, is resolved against the base URL and must stay
        // on the same host and port. Its unescaped path must then begin with the unescaped base
        // path, and the remainder is the entry's name.
        foreach (XmlNode responseNode in xml.SelectNodes("/d:multistatus/d:response", namespaces)) {
          XmlNode hrefNode = responseNode.SelectSingleNode("d:href", namespaces);
          Uri itemUri;
          if (hrefNode == null || !Uri.TryCreate(baseUri, hrefNode.InnerText, out itemUri) ||
              !string.Equals(itemUri.Host, baseUri.Host, StringComparison.OrdinalIgnoreCase) ||
              itemUri.Port != baseUri.Port) {
            continue;
          }

          string itemPath = Uri.UnescapeDataString(itemUri.AbsolutePath);
          if (!itemPath.StartsWith(basePath, StringComparison.Ordinal)) {
            continue;
          }
          string name = itemPath.Substring(basePath.Length);
          // The folder's own entry leaves an empty name and is skipped, as are deeper paths and
          // names that do not end in .tap in any letter case.
          if (name.Length == 0 || name.IndexOf('/') >= 0 || !name.EndsWith(".tap", StringComparison.OrdinalIgnoreCase)) {
            continue;
          }

          // Only a propstat whose status line contains " 200 ", as in HTTP/1.1 200 OK, is used,
          // and entries marked as collections are skipped.
          XmlNode propNode = responseNode.SelectSingleNode("d:propstat[d:status[contains(., ' 200 ')]]/d:prop", namespaces);
          if (propNode == null || propNode.SelectSingleNode("d:resourcetype/d:collection", namespaces) != null) {
            continue;
          }

          long size = 0;
          XmlNode sizeNode = propNode.SelectSingleNode("d:getcontentlength", namespaces);
          XmlNode modifiedNode = propNode.SelectSingleNode("d:getlastmodified", namespaces);
          if (sizeNode != null) {
            long.TryParse(sizeNode.InnerText, out size);
          }
          DateTime modified;
          DateTime? modifiedValue = modifiedNode != null && DateTime.TryParse(modifiedNode.InnerText, out modified)
            ? modified.ToLocalTime() : (DateTime?)null;
          programs.Add(new RemoteProgram { Name = name, Size = size, Modified = modifiedValue });
        }

        // Sorted by name, ignoring case under the current culture.
        programs.Sort((left, right) => StringComparer.CurrentCultureIgnoreCase.Compare(left.Name, right.Name));
        return programs;
      }
    }

    /// <summary>
    /// ContentLength is set to the file size up front, so the body streams from disk in chunks of
    /// up to 64 KiB. The progress callback receives the byte count of each chunk, not a running
    /// total; a 150,000-byte file usually reports 65536, 65536 and then 18928.
    /// </summary>
    public static void Upload(CloudConfig config, string path, Action<int> progress) {
      FileInfo file = new FileInfo(path);
      string url = config.BaseUrl + Uri.EscapeDataString(file.Name);
      HttpWebRequest request = Request(config, url, "PUT");
      request.ContentType = "application/octet-stream";
      request.ContentLength = file.Length;

      using (FileStream input = file.OpenRead())
      using (Stream output = request.GetRequestStream()) {
        byte[] buffer = new byte[65536];
        int read;
        while ((read = input.Read(buffer, 0, buffer.Length)) > 0) {
          output.Write(buffer, 0, read);
          progress(read);
        }
      }

      using (HttpWebResponse response = (HttpWebResponse)request.GetResponse()) {
        int status = (int)response.StatusCode;
        if (status != 200 && status != 201 && status != 204) {
          throw new InvalidOperationException("Upload fehlgeschlagen: HTTP " + status + ".");
        }
      }
    }

    /// <summary>
    /// Checks the folder first, then PUTs a short file under a random GUID name. The finally block
    /// always attempts to DELETE that file, whether or not the upload succeeded.
    /// </summary>
    public static void WriteTest(CloudConfig config) {
      CheckFolder(config);
      string testUrl = config.BaseUrl + ".tap-uploader-check-" + Guid.NewGuid().ToString("N") + ".tmp";
      byte[] content = Encoding.ASCII.GetBytes("Plasma TAP-Uploader Schreibtest");

      try {
        HttpWebRequest request = Request(config, testUrl, "PUT");
        request.ContentType = "application/octet-stream";
        request.ContentLength = content.Length;
        using (Stream output = request.GetRequestStream()) {
          output.Write(content, 0, content.Length);
        }
        using (HttpWebResponse response = (HttpWebResponse)request.GetResponse()) {
          int status = (int)response.StatusCode;
          if (status != 200 && status != 201 && status != 204) {
            throw new InvalidOperationException("Test-Upload fehlgeschlagen: HTTP " + status + ".");
          }
        }
      } finally {
        HttpWebRequest deleteRequest = Request(config, testUrl, "DELETE");
        try {
          using (deleteRequest.GetResponse()) {}
        } catch (WebException error) {
          HttpWebResponse response = error.Response as HttpWebResponse;
          if (response == null || response.StatusCode != HttpStatusCode.NotFound) {
            throw;
          }
          response.Close();
        }
      }
    }

    /// <summary>
    /// Walks to the innermost exception first, because the WebException may be wrapped. When that
    /// exception carries an HTTP response, the response is closed and the status code picks the
    /// message: 401, 403, 404 and 507 get specific texts, and any other code is shown as a bare
    /// number.
    /// </summary>
    public static string FriendlyError(Exception error) {
      while (error.InnerException != null) {
        error = error.InnerException;
      }

      WebException webError = error as WebException;
      if (webError != null && webError.Response != null) {
        int status = (int)((HttpWebResponse)webError.Response).StatusCode;
        webError.Response.Close();
        if (status == 401) {
          return "Zugangsdaten wurden von Nextcloud abgelehnt (HTTP 401).";
        }
        if (status == 403) {
          return "Keine Schreibberechtigung im Nextcloud-Ordner (HTTP 403).";
        }
        if (status == 404) {
          return "Nextcloud-Ordner nicht gefunden (HTTP 404).";
        }
        if (status == 507) {
          return "Nextcloud hat keinen freien Speicher (HTTP 507).";
        }
        return "Nextcloud meldet HTTP " + status + ".";
      }
      // Without an HTTP response, for example on a timeout or a name-resolution failure, the
      // innermost exception's own message is returned.
      return error.Message;
    }
  }
}
