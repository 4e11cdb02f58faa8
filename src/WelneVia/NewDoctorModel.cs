/*
 * Bindable sign-up model for a doctor that raises PropertyChanged on every set and reports
 * validation text through IDataErrorInfo. Setting Email or Password recomputes Token, so Token
 * follows the latest pair. Validation uses reflection: Error asks the indexer about each public
 * property and returns the first non-empty message.
 */
using System.Runtime.CompilerServices;
using System.Reflection;
using System.ComponentModel;
using BrilaVoBridge;

namespace WelneVia
{
    public class NewDoctorModel : INotifyPropertyChanged, IDataErrorInfo
    {
        string _fname, _lname, _phone, _email, _password, _token;
        int _credits;
        public string Fname { get { return _fname; } set { _fname = value; OnPropertyChanged("Fname"); } }
        public string Lname { get { return _lname; } set { _lname = value; OnPropertyChanged("Lname"); } }
        public string Phone { get { return _phone; } set { _phone = value; OnPropertyChanged("Phone"); } }
        public string Email { get { return _email; } set { _email = value; OnPropertyChanged("Email"); UpdateToken(); } }
        public string Password { get { return _password; } set { _password = value; OnPropertyChanged("Password"); UpdateToken(); } }
        public string Token { get { return _token; } set { _token = value; OnPropertyChanged("Token"); } }
        public int Credits { get { return _credits; } set { _credits = value; OnPropertyChanged("Credits"); } }

        void UpdateToken()
        {
            // Built from the current values even while the other one is still null, since string
            // concatenation treats null as empty.
            this.Token = (Email + "+" + Password).CreateBase64();
        }

        #region IDataErrorInfo
		public string Error {
			get { 
				string error = string.Empty;
                PropertyInfo[] props = this.GetType().GetProperties();
                foreach (PropertyInfo prop in props)
                {
                    // Skips Error itself and the indexer, which has an index parameter, so the
                    // loop neither recurses nor calls GetValue without arguments.
                    if (prop.Name == "Error" || prop.GetIndexParameters().Length > 0)
                        continue;
                    string errorMessage = this[prop.Name];
                    if (!string.IsNullOrWhiteSpace(errorMessage))
                        return errorMessage;
                }
                return error;
			}
		}

		public string this [string columnName] {
			get { 
				string error = string.Empty;
                // columnName must name a public property, or GetProperty returns null and this
                // line throws; Credits is an int, so its text, such as "0", is never empty and
                // never fails.
                object propertyValue = this.GetType().GetProperty(columnName).GetValue(this, null);
                string propString = (propertyValue == null ? null : propertyValue.ToString());
                if (string.IsNullOrWhiteSpace(propString))
                    error = "Can not be empty";
                else if (columnName == "Email" && !propString.IsValidEmailAddress())
                    error = "Should be valid e-mail address";
                return error;
			}
		}
        #endregion

        #region INotifyPropertyChanged
        public event PropertyChangedEventHandler PropertyChanged;
        void OnPropertyChanged(string prop)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(prop));
        }
        #endregion
    }
}
