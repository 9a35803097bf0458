// Stand-in for the update server that publishes releases to the installer. It serves one
// release folder on 127.0.0.1: /files.json is the manifest (a FileConfig per file) and
// /<md5>/<name> the release's file with that MD5 and form-decoded name, whose one leading space the
// installer leaves out of the request; anything else is 404.
// Both are computed from the folder on each request. Start: mono UpdateServer.exe <releaseFolder> <port>
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Web;
using Installer.DataModels;
using Installer.Helpers;
using Newtonsoft.Json;

namespace Installer.Stubs
{
    internal static class UpdateServer
    {
        private static int Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.Error.WriteLine("Usage: UpdateServer.exe <releaseFolder> <port>");
                return 1;
            }

            string releaseFolder = Path.GetFullPath(args[0]).TrimEnd(Path.DirectorySeparatorChar);
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + args[1] + "/");
            listener.Start();
            Console.WriteLine("Serving " + releaseFolder + " at http://127.0.0.1:" + args[1] + "/");

            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                try
                {
                    byte[] body = GetResponse(releaseFolder, context.Request.RawUrl.Split('?')[0]);
                    if (body == null)
                    {
                        context.Response.StatusCode = 404;
                    }
                    else
                    {
                        context.Response.ContentLength64 = body.Length;
                        context.Response.OutputStream.Write(body, 0, body.Length);
                    }
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine(ex);
                    context.Response.StatusCode = 500;
                }
                finally
                {
                    context.Response.Close();
                }
            }
        }

        private static byte[] GetResponse(string releaseFolder, string path)
        {
            List<FileConfig> manifest = Directory
                .EnumerateFiles(releaseFolder, "*", SearchOption.AllDirectories)
                .Select(file => new FileConfig
                {
                    MD5Hash = FileSystemHelper.GetMD5FromFile(file),
                    RelativePath = file.Substring(releaseFolder.Length + 1),
                    Size = new FileInfo(file).Length
                })
                .ToList();

            if (path == "/files.json")
            {
                return Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(manifest));
            }

            string[] parts = path.TrimStart('/').Split('/');
            string name = parts.Length != 2 ? null : HttpUtility.UrlDecode(parts[1]);
            FileConfig match = manifest.FirstOrDefault(config => config.MD5Hash == parts[0]
                && (Path.GetFileName(config.RelativePath) == name || Path.GetFileName(config.RelativePath) == " " + name));
            return match == null ? null : File.ReadAllBytes(Path.Combine(releaseFolder, match.RelativePath));
        }
    }
}
