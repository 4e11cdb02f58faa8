// Stand-in for the BrilaVo cloud service, which can't be had here: accounts and cases in memory, over HTTP on this machine.
// Each API call is a POST to /api/..., its fields in the query string (an upload's body is the image file); it answers
// key=value pairs joined by '&', always with a "message". The account and result pages are HTML for the browser.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace CloudServer
{
    public class CloudServer
    {
        private class Account
        {
            public int Id, Credits;
            public string Fname, Lname, Phone, Email, Password;
        }

        private class Case
        {
            public Account Account;
            public string Name, FileName;
            public int Age, Gender;
            public byte[] Image;
            public DateTime Uploaded;
        }

        private readonly HttpListener _listener = new HttpListener();
        private readonly TimeSpan _reviewTime;
        private readonly List<Account> _accounts = new List<Account>();
        private readonly Dictionary<string, Case> _cases = new Dictionary<string, Case>();

        /// <param name="prefix">Base address to listen at, such as http://localhost:8765/</param>
        /// <param name="reviewTime">How long after its upload a case is ready: stands for the service's own review</param>
        public CloudServer(string prefix, TimeSpan reviewTime)
        {
            _listener.Prefixes.Add(prefix);
            _reviewTime = reviewTime;
        }

        public void Start()
        {
            _listener.Start();
            new Thread(Listen) { IsBackground = true, Name = "Cloud Server" }.Start();
        }

        public void Stop()
        {
            _listener.Close();
        }

        private void Listen()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = _listener.GetContext();
                }
                catch (Exception)   // the listener was stopped
                {
                    return;
                }
                ThreadPool.QueueUserWorkItem(_ => Answer(context));
            }
        }

        private void Answer(HttpListenerContext context)
        {
            var request = context.Request;
            var path = request.Url.AbsolutePath;
            int status = 200;
            string answer;
            try
            {
                var body = new MemoryStream();
                request.InputStream.CopyTo(body);
                lock (_accounts)
                    answer = Route(path, request.QueryString, body.ToArray(), request.Url, ref status);
            }
            catch (Exception ex)
            {
                status = 500;
                answer = Fields("message", ex.Message);
            }

            try
            {
                var bytes = Encoding.UTF8.GetBytes(answer);
                context.Response.StatusCode = status;
                context.Response.ContentType = (path.StartsWith("/api/") ? "text/plain" : "text/html") + "; charset=utf-8";
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
            catch (Exception)   // the client is gone, or the listener has answered it already
            {
            }
        }

        private string Route(string path, NameValueCollection q, byte[] body, Uri url, ref int status)
        {
            Case found;
            string error;
            switch (path)
            {
                case "/api/login":
                    var account = _accounts.FirstOrDefault(a => a.Email == q["email"] && a.Password == q["password"]);
                    return account != null
                        ? Fields("result", "true", "message", "Signed in as " + account.Email + ".")
                        : Fields("result", "false", "message", "Wrong email or password.");

                case "/api/doctors":
                    if (_accounts.Any(a => a.Email == q["email"]))
                    {
                        status = 409;
                        return Fields("message", "An account with the email " + q["email"] + " already exists.");
                    }
                    account = new Account { Id = _accounts.Count + 1, Fname = q["fname"], Lname = q["lname"], Phone = q["phone"], Email = q["email"], Password = q["password"], Credits = int.Parse(q["credits"]) };
                    _accounts.Add(account);
                    return Fields("id", account.Id.ToString(), "message", "The account was created.");

                case "/api/cases":
                    account = FromToken(q["token"]);
                    if (account == null)
                    {
                        status = 401;
                        return Fields("message", "Unauthorized: the account could not be verified.");
                    }
                    var transactionId = Guid.NewGuid().ToString("N");
                    _cases[transactionId] = found = new Case { Account = account, Name = q["name"], Age = int.Parse(q["age"]), Gender = int.Parse(q["gender"]), FileName = q["file"], Image = body, Uploaded = DateTime.UtcNow };
                    return Fields("transactionId", transactionId, "isReady", IsReady(found) ? "true" : "false", "message", "The case was uploaded.");

                case "/api/status":
                    error = FindCase(q, ref status, out found);
                    return error ?? Fields("isReady", IsReady(found) ? "true" : "false", "message", IsReady(found) ? "The case is ready." : "The case is being reviewed.");

                case "/api/result":
                    error = FindCase(q, ref status, out found);
                    if (error != null)
                        return error;
                    if (!IsReady(found))
                    {
                        status = 409;
                        return Fields("message", "The case is not ready yet.");
                    }
                    return Fields("redirectUrl", url.GetLeftPart(UriPartial.Authority) + "/result?transactionId=" + q["transactionId"], "message", "The case is ready.");

                case "/account":
                    account = FromPage(q);
                    if (account == null)
                    {
                        status = 403;
                        return Page("Wrong user or password.");
                    }
                    return Page(account.Fname + " " + account.Lname, "BrilaVo id: " + account.Id, "Email: " + account.Email, "Phone: " + account.Phone,
                        "Credits: " + account.Credits, "Cases: " + _cases.Values.Count(c => c.Account == account));

                case "/result":
                    account = FromPage(q);
                    if (account == null || !_cases.TryGetValue(q["transactionId"] ?? "", out found) || found.Account != account)
                    {
                        status = 403;
                        return Page("Wrong user or password, or no such case.");
                    }
                    return Page("Case " + q["transactionId"], "Patient: " + found.Name, "Age: " + found.Age, "Gender: " + (found.Gender == 0 ? "Male" : "Female"),
                        "Image: " + found.FileName + " (" + found.Image.Length + " bytes)", IsReady(found) ? "Reviewed" : "Being reviewed");

                default:
                    status = 404;
                    return Fields("message", "Not found: " + path);
            }
        }

        private bool IsReady(Case c)
        {
            return DateTime.UtcNow - c.Uploaded >= _reviewTime;
        }

        /// <summary>The account whose Base64 token of "email+password" this is, or null</summary>
        private Account FromToken(string token)
        {
            string decoded;
            try
            {
                decoded = Encoding.UTF8.GetString(Convert.FromBase64String(token ?? ""));
            }
            catch (FormatException)
            {
                return null;
            }
            var split = decoded.IndexOf('+');
            return split < 0 ? null : _accounts.FirstOrDefault(a => a.Email == decoded.Substring(0, split) && a.Password == decoded.Substring(split + 1));
        }

        /// <summary>The account that a page's user and MD5 password name, or null</summary>
        private Account FromPage(NameValueCollection q)
        {
            using (var md5 = MD5.Create())
                return _accounts.FirstOrDefault(a => a.Email == q["user"]
                    && string.Concat(md5.ComputeHash(Encoding.UTF8.GetBytes(a.Password)).Select(b => b.ToString("x2"))) == q["password"]);
        }

        private string FindCase(NameValueCollection q, ref int status, out Case found)
        {
            var account = FromToken(q["token"]);
            if (account == null)
            {
                found = null;
                status = 401;
                return Fields("message", "Unauthorized: the account could not be verified.");
            }
            if (!_cases.TryGetValue(q["transactionId"] ?? "", out found) || found.Account != account)
            {
                status = 404;
                return Fields("message", "No such transaction: " + q["transactionId"]);
            }
            return null;
        }

        private static string Fields(params string[] nameValues)
        {
            return string.Join("&", Enumerable.Range(0, nameValues.Length / 2).Select(i => nameValues[2 * i] + "=" + Uri.EscapeDataString(nameValues[2 * i + 1])));
        }

        private static string Page(string title, params string[] lines)
        {
            return "<html><head><title>BrilaVo</title></head><body><h1>" + WebUtility.HtmlEncode(title) + "</h1>"
                + string.Concat(lines.Select(l => "<p>" + WebUtility.HtmlEncode(l) + "</p>")) + "</body></html>";
        }
    }
}
