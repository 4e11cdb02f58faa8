/*
 * Bindable model for one patient case upload, raising PropertyChanged on most setters; User and
 * Password are plain auto-properties and raise nothing. Its indexer flags any public property
 * whose text is empty, and Error returns the first such message, while IsValid applies the
 * narrower test the upload window uses before sending.
 */
using System.Runtime.CompilerServices;
using System.Reflection;
using System.ComponentModel;

namespace WelneVia
{
    public class UploadCaseModel : INotifyPropertyChanged, IDataErrorInfo
    {
        string _name, _token, _filePath, _transactionId;
        int _age, _gender;
        public string Name { get { return _name; } set { _name = value; OnPropertyChanged("Name"); } }
        public int Age { get { return _age; } set { _age = value; OnPropertyChanged("Age"); } }
        public int Gender { get { return _gender; } set { _gender = value; OnPropertyChanged("Gender"); } }
        /// <summary>
        /// Any Gender other than 0 reads as Female, matching the 0/1 mapping the upload window
        /// writes.
        /// </summary>
        public string GenderString { get { return (_gender == 0) ? "Male" : "Female"; } }
        public string Token { get { return _token; } set { _token = value; OnPropertyChanged("Token"); } }
        public string User { get; set; }
        public string Password { get; set; }

        public string TransactionId { get { return _transactionId; } set { _transactionId = value; OnPropertyChanged("TransactionId"); } }

        public string FilePath { get { return _filePath; } set { _filePath = value; OnPropertyChanged("FilePath"); } }

        #region IDataErrorInfo
		public string Error {
			get { 
				string error = string.Empty;
                PropertyInfo[] props = this.GetType().GetProperties();
                foreach (PropertyInfo prop in props)
                {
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
                // Age and Gender are ints and GenderString is never empty, so only the string
                // properties can yield "Invalid value"; an unknown columnName makes GetProperty
                // return null and throws here.
                object propertyValue = this.GetType().GetProperty(columnName).GetValue(this, null);
                if (string.IsNullOrWhiteSpace(propertyValue == null ? null : propertyValue.ToString()))
                    error = "Invalid value";
                return error;
			}
		}
        #endregion

        public bool IsValid()
        {
            // Requires only FilePath and Token, so a case can upload before TransactionId, User or
            // Password are set even though Error still reports them.
            return !(string.IsNullOrWhiteSpace(FilePath) || string.IsNullOrWhiteSpace(Token));
        }

        #region INotifyPropertyChanged
        public event PropertyChangedEventHandler PropertyChanged;
        void OnPropertyChanged(string prop)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(prop));
        }
        #endregion

        public override string ToString()
        {
            // With the window's defaults this gives Patient Name: New Patient, Patient Age: 22,
            // Patient Gender: Male, separated by blank lines.
            return string.Format("Patient Name: {0}\n\nPatient Age: {1}\n\nPatient Gender: {2}", Name, Age, GenderString);
        }
    }
}
