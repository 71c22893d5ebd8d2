/*
 * Holds standalone link checks. validateUri accepts only absolute http or https URIs, and
 * validateFileExtension tests a name against the AllowedExtensions setting. A nested WebClientEx
 * can fetch only the headers of a URL to read its content type.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Windows;

namespace SimpleDownloader {
    class Validation {
        static bool validateUri(string uriName) {
            Uri uriResult; // URI results are used here to validate the URI
            return Uri.TryCreate(uriName, UriKind.Absolute, out uriResult)
            && (uriResult.Scheme == Uri.UriSchemeHttp || uriResult.Scheme == Uri.UriSchemeHttps);
        }

        /// <summary>
        /// Unlike the check in DownloadWindow, this one ignores LimitExtensions and always applies
        /// the list; the query string is cut first, so "x.png?y=1" matches ".png".
        /// </summary>
        static bool validateFileExtension(string filename) {
            
            if (filename.Contains('?')) { // Strip Query String
                filename = filename.Substring(0, filename.IndexOf('?'));
            }

            string[] sExtensions = Properties.Settings.Default.AllowedExtensions.Split(',');

            List<string> aExtensions = sExtensions.Select(s => s.Trim()).ToList();

            foreach (string extension in aExtensions) {
                if (filename.EndsWith(extension, true, CultureInfo.CurrentCulture))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Sends HEAD instead of GET while HeadOnly is set, and sets no request timeout of its own.
        /// </summary>
        public class WebClientEx : WebClient {
            public bool HeadOnly { get; set; }

            protected override WebRequest GetWebRequest(Uri address) {
                WebRequest req = base.GetWebRequest(address);
                if (HeadOnly && req.Method == "GET") {
                    req.Method = "HEAD";
                }
                return req;
            }

            /// <summary>
            /// Any failure returns an empty string; HeadOnly is reset afterwards so later requests
            /// use GET.
            /// </summary>
            public string GetMimeType(string URL) {
                string mimeType = "";
                HeadOnly = true;
                try {
                    DownloadData(URL);
                    mimeType = ResponseHeaders["content-type"];
                } catch { }
                HeadOnly = false;
                return mimeType;
            }
        }
    }
}
