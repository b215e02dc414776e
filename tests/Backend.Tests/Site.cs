using System;
using System.IO;
using System.Net.Http;
using System.Xml.Linq;

namespace Backend.Tests
{
    /// <summary>
    /// The running site on 127.0.0.1:8080, and the repository it runs from.
    /// </summary>
    public static class Site
    {
        public static readonly HttpClient Http = new HttpClient { BaseAddress = new Uri("http://127.0.0.1:8080/") };

        public static readonly string Root = FindRoot();

        private static string FindRoot()
        {
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            while (!File.Exists(Path.Combine(dir.FullName, "Backend.csproj")))
            {
                dir = dir.Parent;
            }
            return dir.FullName;
        }

        public static string Get(string path)
        {
            var response = Http.GetAsync(path).Result;
            response.EnsureSuccessStatusCode();
            return response.Content.ReadAsStringAsync().Result;
        }

        public static string Post(string path, HttpContent content)
        {
            var response = Http.PostAsync(path, content).Result;
            response.EnsureSuccessStatusCode();
            return response.Content.ReadAsStringAsync().Result;
        }

        public static XElement GetXml(string path)
        {
            return XElement.Parse(Get(path));
        }

        /// <summary>
        /// The number in a reply's &lt;Result&gt;.
        /// </summary>
        public static int Result(XElement reply)
        {
            return (int)reply.Element("Result");
        }
    }
}
