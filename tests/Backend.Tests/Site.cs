/*
 * Gives the tests one shared HttpClient aimed at the local site, the repository root found from
 * the test binaries, and helpers that send GET and POST requests, parse XML replies, replay Web
 * Forms pages and query the MySQL database directly. Every request blocks on its task and throws
 * unless the status is a success. A test therefore only sees replies the site answered with a 2xx
 * status, including those whose Result holds an error code.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using MySqlConnector;

namespace Backend.Tests
{
    /// <summary>
    /// The running site on 127.0.0.1:8080, and the repository it runs from.
    /// </summary>
    public static class Site
    {
        public static readonly HttpClient Http = new HttpClient { BaseAddress = new Uri("http://127.0.0.1:8080/") };

        /// <summary>
        /// Tests build file paths such as var/cache and var/log from this root.
        /// </summary>
        public static readonly string Root = FindRoot();

        /// <summary>
        /// Walks up from the test binaries' folder until a directory holds Backend.csproj, and
        /// returns that directory.
        /// </summary>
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
            // Blocking on Result makes each helper synchronous, so tests can call them in sequence
            // without await.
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
        /// A GET with the parameters URL-encoded.
        /// </summary>
        public static XElement GetXml(string path, params (string name, string value)[] parameters)
        {
            // Only the values are URL-encoded, not the names: ("id", "2"), ("version", "1") gives
            // path?id=2&version=1.
            return XElement.Parse(Get(path + "?" + Query(parameters)));
        }

        public static string Query(params (string name, string value)[] parameters)
        {
            return string.Join("&", parameters.Select(p => p.name + "=" + WebUtility.UrlEncode(p.value)));
        }

        /// <summary>
        /// Fills a Web Forms page's form as a browser would: its hidden state, then the given fields.
        /// </summary>
        public static string SubmitForm(string path, params (string name, string value)[] fields)
        {
            string page = Get(path);
            // Takes each hidden input whose attributes appear in the order type, name, id, value,
            // and HTML-decodes its value (an "&amp;" becomes "&") before it is sent back.
            var form = Regex.Matches(page, "<input type=\"hidden\" name=\"([^\"]+)\" id=\"[^\"]+\" value=\"([^\"]*)\"")
                .Select(m => new KeyValuePair<string, string>(m.Groups[1].Value, WebUtility.HtmlDecode(m.Groups[2].Value)))
                .Concat(fields.Select(f => new KeyValuePair<string, string>(f.name, f.value)));
            // Hidden state goes first and the given fields after it; a field whose name matches a
            // hidden one is sent twice.
            return Post(path, new FormUrlEncodedContent(form));
        }

        /// <summary>
        /// The site's database, for checking what a job stored.
        /// </summary>
        public static MySqlConnection Database()
        {
            // Opens before returning, so the caller owns an open connection and must dispose it.
            var connection = new MySqlConnection("Server=127.0.0.1;Port=3306;Database=LandaLin;User ID=landalin;Password=landalin");
            connection.Open();
            return connection;
        }

        public static object Scalar(string sql, params (string name, object value)[] parameters)
        {
            using (var connection = Database())
            using (var command = new MySqlCommand(sql, connection))
            {
                foreach (var p in parameters)
                {
                    command.Parameters.AddWithValue(p.name, p.value);
                }
                // Returns the first column of the first row as MySQL typed it, so COUNT(*) comes
                // back as a long.
                return command.ExecuteScalar();
            }
        }

        /// <summary>
        /// The number in a reply's &lt;Result&gt;.
        /// </summary>
        public static int Result(XElement reply)
        {
            // The explicit cast throws if the reply has no Result element or its text is not an
            // integer.
            return (int)reply.Element("Result");
        }
    }
}
