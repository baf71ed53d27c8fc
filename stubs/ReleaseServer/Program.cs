// A stand-in for GitHub's release service, so the updater's release check and update can run on
// this machine. It serves one release of any owner/repo on 127.0.0.1: FOLDER's content, zipped
// at start-up into the asset named ASSET, under the tag TAG.
//
//     ReleaseServer PORT TAG ASSET FOLDER
using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Text;

namespace ReleaseServer
{
    internal static class Program
    {
        private static void Main(string[] args)
        {
            string tag = args[1], asset = args[2];
            string zipPath = Path.Combine(Path.GetTempPath(), "ReleaseServer-" + Guid.NewGuid().ToString("N") + ".zip");
            ZipFile.CreateFromDirectory(args[3], zipPath);
            byte[] zip = File.ReadAllBytes(zipPath);
            File.Delete(zipPath);

            string root = "http://127.0.0.1:" + args[0] + "/";
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(root);
            listener.Start();
            Console.WriteLine("Serving " + asset + " (" + tag + ") on " + root);

            // The zip's address for a repository, where the release data and the redirect point.
            Func<string, string, string> download = (owner, repo) =>
                root + owner + "/" + repo + "/releases/download/" + tag + "/" + asset;

            while (true)
            {
                HttpListenerContext ctx = listener.GetContext();
                HttpListenerResponse res = ctx.Response;
                string[] p = ctx.Request.Url.AbsolutePath.Trim('/').Split('/');
                byte[] body = new byte[0];

                // GET /repos/{owner}/{repo}/releases/latest: the release, one line of JSON.
                if (p.Length == 5 && p[0] == "repos" && p[3] == "releases" && p[4] == "latest")
                {
                    body = Encoding.UTF8.GetBytes("{\"tag_name\":\"" + tag + "\",\"assets\":[{\"name\":\"" + asset
                        + "\",\"browser_download_url\":\"" + download(p[1], p[2]) + "\"}]}");
                    res.ContentType = "application/json";
                }
                // GET /{owner}/{repo}/releases/download/TAG/ASSET: the zip.
                else if (p.Length == 6 && p[2] == "releases" && p[3] == "download" && p[4] == tag && p[5] == asset)
                {
                    body = zip;
                    res.ContentType = "application/zip";
                }
                // GET /{owner}/{repo}/releases/latest/download/ASSET: a redirect to the zip.
                else if (p.Length == 6 && p[2] == "releases" && p[3] == "latest" && p[4] == "download" && p[5] == asset)
                {
                    res.StatusCode = 302;
                    res.RedirectLocation = download(p[0], p[1]);
                }
                else res.StatusCode = 404;

                res.ContentLength64 = body.Length;
                res.OutputStream.Write(body, 0, body.Length);
                res.Close();
            }
        }
    }
}
