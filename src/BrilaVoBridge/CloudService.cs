/*
 * Each public call names an API path and its fields, passes them through Send, and picks its
 * outputs from the answer's fields by name through Field. A missing field therefore comes out as
 * null, as -1 for the doctor id, or as a null isReady, rather than as an error. Send is the only
 * method that talks to the network, and it turns a service that gives no answer into a one-field
 * answer holding just the message. Only CreateNewDoctor and UploadCase use the HTTP response
 * itself.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;

namespace BrilaVoBridge
{
    /// <summary>
    /// Client of the BrilaVo cloud service. Each call is a POST to base address + path, its fields in the query string
    /// (an upload sends the image file as the body); the service answers fields as key=value pairs joined by '&amp;',
    /// always with a "message".
    /// </summary>
    public class CloudService
    {
        private readonly string _baseAddress;

        public CloudService(string baseAddress)
        {
            _baseAddress = baseAddress.TrimEnd('/') + "/";
        }

        /// <summary>
        /// The account web page
        /// </summary>
        public string AccountsUrl { get { return _baseAddress + "account"; } }

        public string Login(string email, string password, out bool loginResult)
        {
            HttpWebResponse response;
            var fields = Send("api/login", null, out response, "email", email, "password", password);
            // Only the exact text "true" signs in, so a missing result field, as when Send got no
            // answer, gives false.
            loginResult = Field(fields, "result") == "true";
            return Field(fields, "message");
        }

        public string CreateNewDoctor(string fname, string lname, string phone, string email, string password, int credits, out int brilavoId, out bool alreadyExists)
        {
            HttpWebResponse response;
            var fields = Send("api/doctors", null, out response, "fname", fname, "lname", lname, "phone", phone, "email", email, "password", password, "credits", credits.ToString());
            var id = Field(fields, "id");
            // A missing id, as in the 409 answer for a taken email, gives -1, and an id that isn't
            // an integer makes int.Parse throw out of this method.
            brilavoId = id == null ? -1 : int.Parse(id);
            // response is null only when Send got no HTTP answer at all.
            alreadyExists = response != null && response.StatusCode == HttpStatusCode.Conflict;
            return Field(fields, "message");
        }

        public string UploadCase(string token, string name, int age, int gender, string filePath, out HttpWebResponse response, out bool? isReady, out string redirectUrl, out string transactionId)
        {
            // The file's name goes in the query and its bytes in the body, and only the name is
            // sent, not the directory.
            var fields = Send("api/cases", filePath, out response, "token", token, "name", name, "age", age.ToString(), "gender", gender.ToString(), "file", Path.GetFileName(filePath));
            transactionId = Field(fields, "transactionId");
            isReady = ReadyField(fields);
            // The upload answer gives no result address, so it is left null here and GetCeph
            // fetches it later.
            redirectUrl = null;
            return Field(fields, "message");
        }

        public string CheckIfReady(string token, string transactionId, out bool? isReady)
        {
            HttpWebResponse response;
            var fields = Send("api/status", null, out response, "token", token, "transactionId", transactionId);
            isReady = ReadyField(fields);
            return Field(fields, "message");
        }

        public string GetCeph(string token, string transactionId, out string redirectUrl)
        {
            HttpWebResponse response;
            var fields = Send("api/result", null, out response, "token", token, "transactionId", transactionId);
            // redirectUrl is null whenever the answer lacks that field, as with an error answer.
            redirectUrl = Field(fields, "redirectUrl");
            return Field(fields, "message");
        }

        private static string Field(Dictionary<string, string> fields, string name)
        {
            string value;
            return fields.TryGetValue(name, out value) ? value : null;
        }

        private static bool? ReadyField(Dictionary<string, string> fields)
        {
            var isReady = Field(fields, "isReady");
            // There are three states: null when the answer has no isReady field, as with an error
            // or no answer, and otherwise true only for the text "true".
            return isReady == null ? (bool?)null : isReady == "true";
        }

        /// <summary>
        /// Posts the fields (name, value, name, value, ...) and the file, if any, and reads the fields of the answer.
        /// An error status of the service is an answer too; where no answer came, the message tells why.
        /// </summary>
        private Dictionary<string, string> Send(string path, string filePath, out HttpWebResponse response, params string[] nameValues)
        {
            // Pairs are taken two at a time, so ("token", "abc", "name", null) gives i = 0..1 and
            // "token=abc&name=", with the null value sent as empty text. An odd trailing name is
            // dropped by the integer division. Only values are escaped; names go in as given.
            var query = string.Join("&", Enumerable.Range(0, nameValues.Length / 2).Select(i => nameValues[2 * i] + "=" + Uri.EscapeDataString(nameValues[2 * i + 1] ?? "")));
            var request = (HttpWebRequest)WebRequest.Create(_baseAddress + path + "?" + query);
            request.Method = "POST";
            try
            {
                // The request stream is always opened and closed, so a body is written even when
                // filePath is null, and in that case it is empty.
                using (Stream body = request.GetRequestStream())
                {
                    if (filePath != null)
                        using (Stream file = File.OpenRead(filePath))
                            file.CopyTo(body);
                }
                response = (HttpWebResponse)request.GetResponse();
            }
            catch (WebException ex)
            {
                // An error status such as 401 or 409 arrives as a WebException that carries the
                // response, and its body is read below just like a success. When there is no
                // response, as with a refused connection, the method ends here with the
                // exception's message.
                response = ex.Response as HttpWebResponse;
                if (response == null)
                    return new Dictionary<string, string> { { "message", ex.Message } };
            }

            string answer;
            using (var reader = new StreamReader(response.GetResponseStream()))
                answer = reader.ReadToEnd();
            // The answer "id=3&message=The%20account%20was%20created." gives id → "3" and message
            // → "The account was created.". Pieces without '=' are skipped, splitting at the first
            // '=' keeps any later '=' inside the value, and a repeated key makes ToDictionary
            // throw.
            return answer.Split('&').Select(p => p.Split(new[] { '=' }, 2)).Where(p => p.Length == 2)
                .ToDictionary(p => p[0], p => Uri.UnescapeDataString(p[1]));
        }
    }
}
