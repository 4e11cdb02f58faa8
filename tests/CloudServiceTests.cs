using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using BrilaVoBridge;
using WelneVia;
using Xunit;

namespace BrilaVoBridge.Tests
{
    /// <summary>
    /// CloudService as the windows call it, against the stand-in server started on a free port of this machine
    /// </summary>
    public class CloudServiceTests : IDisposable
    {
        /// <summary>
        /// This is short enough that the readiness test waits only two seconds, yet long enough
        /// that a case is still under review right after its upload.
        /// </summary>
        private static readonly TimeSpan ReviewTime = TimeSpan.FromSeconds(2);
        private readonly CloudServer.CloudServer _server;
        private readonly CloudService _cloudService;
        /// <summary>
        /// The password holds a '+', so the token's email+password works only if the server splits
        /// it at the first '+'.
        /// </summary>
        private readonly NewDoctorModel _doctor = new NewDoctorModel { Fname = "Ann", Lname = "Jones", Email = "ann.jones@example.com", Password = "s3cret+1" };

        public CloudServiceTests()
        {
            // Port 0 lets the system pick a free port, which is read and then released so the
            // server can listen on it.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            _server = new CloudServer.CloudServer("http://localhost:" + port + "/", ReviewTime);
            _server.Start();
            // Unlike the server's prefix, this address has no trailing slash, because CloudService
            // adds one.
            _cloudService = new CloudService("http://localhost:" + port);
        }

        public void Dispose()
        {
            _server.Stop();
        }

        private void Register()
        {
            int brilavoId;
            bool alreadyExists;
            _cloudService.CreateNewDoctor(_doctor.Fname, _doctor.Lname, _doctor.Phone, _doctor.Email, _doctor.Password, _doctor.Credits, out brilavoId, out alreadyExists);
        }

        private void Upload(string token, out HttpWebResponse response, out bool? isReady, out string transactionId)
        {
            // A three-byte temporary file is the uploaded body, and Gender 1 appears as Female on
            // the result page.
            var file = Path.GetTempFileName();
            File.WriteAllBytes(file, new byte[] { 1, 2, 3 });
            string redirectUrl;
            _cloudService.UploadCase(token, "Doe Jane", 41, 1, file, out response, out isReady, out redirectUrl, out transactionId);
            File.Delete(file);
        }

        [Fact]
        public void RegisterGivesAnAccountThatSignsInAndRefusesTheSameEmailAgain()
        {
            int brilavoId;
            bool alreadyExists, loginResult;

            _cloudService.CreateNewDoctor(_doctor.Fname, _doctor.Lname, _doctor.Phone, _doctor.Email, _doctor.Password, _doctor.Credits, out brilavoId, out alreadyExists);
            // A created account gets an id from the answer, so the value is not the -1 used for a
            // missing id.
            Assert.True(brilavoId > -1);
            Assert.False(alreadyExists);
            _cloudService.Login(_doctor.Email, _doctor.Password, out loginResult);
            Assert.True(loginResult);

            // Reusing the email with other fields gets a 409 answer, which has no id, sets
            // alreadyExists and names the email in its message.
            var message = _cloudService.CreateNewDoctor("Bob", "Smith", null, _doctor.Email, "other", 0, out brilavoId, out alreadyExists);
            Assert.Equal(-1, brilavoId);
            Assert.True(alreadyExists);
            Assert.Contains(_doctor.Email, message);
        }

        [Fact]
        public void SignInWithWrongPasswordOrNoServiceFailsWithAMessage()
        {
            bool loginResult;
            Register();

            Assert.False(string.IsNullOrWhiteSpace(_cloudService.Login(_doctor.Email, "wrong", out loginResult)));
            Assert.False(loginResult);

            // With the server stopped, Send gets no response, so the message is the WebException's
            // own text and loginResult stays false because there is no result field.
            _server.Stop();
            Assert.False(string.IsNullOrWhiteSpace(_cloudService.Login(_doctor.Email, _doctor.Password, out loginResult)));
            Assert.False(loginResult);
        }

        [Fact]
        public void UploadWithTheModelTokenGivesATransactionAndWithNoAccountIsUnauthorized()
        {
            HttpWebResponse response;
            bool? isReady;
            string transactionId;
            Register();

            Upload(_doctor.Token, out response, out isReady, out transactionId);
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            Assert.False(string.IsNullOrWhiteSpace(transactionId));
            // isReady is false rather than null, because the upload answer carries isReady and two
            // seconds haven't yet passed.
            Assert.False(isReady);

            // A token built from the right email and a wrong password matches no account, so the
            // answer is 401 with no transactionId.
            Upload(new NewDoctorModel { Email = _doctor.Email, Password = "wrong" }.Token, out response, out isReady, out transactionId);
            Assert.Equal(HttpStatusCode.Unauthorized, response.StatusCode);
            Assert.Null(transactionId);
        }

        [Fact]
        public void CheckStatusTurnsReadyAfterTheReviewAndThenGivesTheResultAddress()
        {
            HttpWebResponse response;
            bool? isReady;
            string transactionId, redirectUrl;
            Register();
            Upload(_doctor.Token, out response, out isReady, out transactionId);

            _cloudService.CheckIfReady(_doctor.Token, transactionId, out isReady);
            Assert.False(isReady);
            // Asking for the result before the review ends gives an error answer, which has a
            // message but no redirectUrl.
            Assert.False(string.IsNullOrWhiteSpace(_cloudService.GetCeph(_doctor.Token, transactionId, out redirectUrl)));
            Assert.Null(redirectUrl);
            // An unknown transaction gives a 404 answer without isReady, so the three-state value
            // is null.
            Assert.False(string.IsNullOrWhiteSpace(_cloudService.CheckIfReady(_doctor.Token, "unknown", out isReady)));
            Assert.Null(isReady);

            // Sleeping for the full review time means the next status call sees at least
            // ReviewTime since the upload.
            Thread.Sleep(ReviewTime);
            _cloudService.CheckIfReady(_doctor.Token, transactionId, out isReady);
            Assert.True(isReady);
            _cloudService.GetCeph(_doctor.Token, transactionId, out redirectUrl);
            // The address already has transactionId as its query, so the user and password below
            // are appended with '&'.
            Assert.True(redirectUrl.IsValidUrl());
            // as UploadImageWindow opens it
            Assert.Contains("Doe Jane", Get(redirectUrl + "&user=" + WebUtility.UrlEncode(_doctor.Email) + "&password=" + WebUtility.UrlEncode(_doctor.Password.CreateMD5())));
        }

        [Fact]
        public void GoToMyAccountAddressOpensTheAccountPageOnlyWithThePassword()
        {
            Register();
            // as TrayHelper builds it from the registry's email and MD5 password
            var url = _cloudService.AccountsUrl + @"?action=login&user=" + WebUtility.UrlEncode(_doctor.Email) + "&password=";

            // The page accepts only the lower-case hex MD5 of the password. The plain password
            // gets a 403, which WebClient raises as a WebException.
            Assert.Contains("Ann Jones", Get(url + WebUtility.UrlEncode(_doctor.Password.CreateMD5())));
            Assert.Throws<WebException>(() => Get(url + _doctor.Password));
        }

        private static string Get(string url)
        {
            using (var client = new WebClient())
                return client.DownloadString(url);
        }
    }
}
