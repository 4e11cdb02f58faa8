/*
 * These tests check, without any server, the token format, the models' validation messages through
 * their indexers and Error, and the image fields read from command-line arguments.
 */
using System;
using BrilaVoBridge;
using WelneVia;
using Xunit;

namespace BrilaVoBridge.Tests
{
    public class ModelTests
    {
        [Fact]
        public void NewDoctorTokenCarriesThePasswordThatAccountSettingsReadsBack()
        {
            var model = new NewDoctorModel { Email = "dr.jones@example.com", Password = "se+cret" };

            // The token is the Base64 of the email, a '+' and the password, and the password's own
            // '+' is kept as it is.
            Assert.Equal(Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes("dr.jones@example.com+se+cret")), model.Token);
            // as ManageAccountWindow reads it: the password follows the first '+'
            var token = BrilaVoBridge.Extensions.DecodeBase64(model.Token);
            Assert.Equal("se+cret", token.Substring(token.IndexOf('+') + 1));
        }

        [Fact]
        public void NewDoctorValidationRefusesEmptyFieldsAndBadEmail()
        {
            var model = new NewDoctorModel { Email = "not-an-email", Password = "p", Fname = " " };

            // The indexer gives one field's message, or empty text when that field is valid, and a
            // name of only whitespace counts as empty.
            Assert.Equal("Should be valid e-mail address", model["Email"]);
            Assert.Equal("Can not be empty", model["Fname"]);
            Assert.Equal("", model["Password"]);
            model.Email = "dr.jones@example.com";
            Assert.Equal("", model["Email"]);
            // Error still reports an empty field, since Fname is only whitespace and Lname and
            // Phone are unset, and it clears once all of them are filled.
            Assert.Equal("Can not be empty", model.Error);
            model.Fname = "Ann";
            model.Lname = "Jones";
            model.Phone = "555";
            Assert.Equal("", model.Error);
        }

        [Fact]
        public void UploadCaseNeedsFileAndTokenAndDescribesThePatient()
        {
            var model = new UploadCaseModel { Name = "Doe Jane", Age = 41, Gender = 1, FilePath = "x.jpg" };

            // Without a token the model is not valid, even when name, age, gender and file are all
            // given.
            Assert.False(model.IsValid());
            model.Token = "dG9rZW4=";
            Assert.True(model.IsValid());
            model.User = "dr.jones@example.com";
            model.Password = "p";
            model.TransactionId = "t1";
            Assert.Equal("", model.Error);
            // ToString puts a blank line between the patient's fields, and Gender 1 prints as
            // Female.
            Assert.Equal("Patient Name: Doe Jane\n\nPatient Age: 41\n\nPatient Gender: Female", model.ToString());
        }

        [Fact]
        public void CommandLineGivesTheImageTheUploadWindowReads()
        {
            IUploadImage image = UploadImage.FromCommandLine(new[] { @"C:\scans\jane.jpg", "Doe", "Jane", "05.11.1983", "F" });

            Assert.Equal(@"C:\scans\jane.jpg", image.FileName);
            Assert.Equal("Doe Jane", image.LastName + " " + image.FirstName);
            Assert.Equal(new DateTime(1983, 11, 5), DateTime.ParseExact(image.DateOfBirth, "dd.MM.yyyy", null));
            // Sex "F" only has to differ from "M", which the interface reads as female.
            Assert.NotEqual("M", image.Sex.Trim());
            // Fewer than five arguments give null.
            Assert.Null(UploadImage.FromCommandLine(new string[0]));
        }
    }
}
