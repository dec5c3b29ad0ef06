/*
 * Loads optional website settings from a release-services.json file beside the application, and
 * returns either an https origin or an empty default.
 */
using System;
using System.IO;
using System.Web.Script.Serialization;

namespace Norvetra
{
    internal sealed class ReleaseServices
    {
        public string Website = "";

        internal static ReleaseServices Load()
        {
            try
            {
                string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "release-services.json");
                // Files that are missing or larger than 4096 bytes are never read or deserialized.
                if (!File.Exists(path) || new FileInfo(path).Length > 4096)
                {
                    return new ReleaseServices();
                }

                ReleaseServices value = new JavaScriptSerializer().Deserialize<ReleaseServices>(File.ReadAllText(path));
                Uri website;
                // Only an absolute https URL with a root path and no user info, query or fragment
                // is accepted; a path segment or the http scheme causes rejection.
                if (value == null ||
                    !Uri.TryCreate(value.Website, UriKind.Absolute, out website) ||
                    website.Scheme != "https" ||
                    !String.IsNullOrEmpty(website.UserInfo) ||
                    website.AbsolutePath != "/" ||
                    website.Query.Length > 0 ||
                    website.Fragment.Length > 0)
                {
                    return new ReleaseServices();
                }
                // Keeps the scheme, host and any non-default port, and drops the trailing slash.
                value.Website = website.GetLeftPart(UriPartial.Authority);
                return value;
            }
            catch
            {
                // Read, parse and URI exceptions also yield the empty default.
                return new ReleaseServices();
            }
        }
    }
}
