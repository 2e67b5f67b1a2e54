using System;
using System.IO;
using System.Runtime.Serialization;

namespace ADImportServiceLib.Data {
    [Serializable]
    [DataContract]
    public class ExchangeServerLoginInfo {
        /// <summary>
        /// Gets or sets the login.
        /// </summary>
        /// <value>The login.</value>
        [DataMember]
        public string Login { get; set; }

        /// <summary>
        /// Gets or sets the password.
        /// </summary>
        /// <value>The password.</value>
        [DataMember]
        public string Password { get; set; }

        /// <summary>
        /// Gets or sets the domain.
        /// </summary>
        /// <value>The domain.</value>
        [DataMember]
        public string Domain { get; set; }

        /// <summary>
        /// Gets the full login.
        /// </summary>
        /// <value>The full login.</value>
        public string FullLogin {
            // "CORP" and "admin" give "CORP\admin"; with an empty Domain only Login is returned.
            // This value has no DataMember and is not serialized.
            get { return !string.IsNullOrEmpty(this.Domain) ? this.Domain + '\\' + this.Login : this.Login; }
        }

        /// <summary>
        /// Clones this instance.
        /// </summary>
        /// <returns></returns>
        public object Clone() {
            // Copies the three stored members; FullLogin follows from them.
            return new ExchangeServerLoginInfo {
                                                   Login = this.Login,
                                                   Password = this.Password,
                                                   Domain = this.Domain
                                               };
        }

        /// <summary>
        /// Writes DataContract XML encoded as Base64. Password is a DataMember, so it is part of
        /// the output.
        /// </summary>
        public string GetSerialized() {
            using (var ms = new MemoryStream()) {
                var serializer = new DataContractSerializer(typeof (ExchangeServerLoginInfo));
                serializer.WriteObject(ms, this);
                return Convert.ToBase64String(ms.ToArray());
            }
        }

        /// <summary>
        /// Reverses GetSerialized. Invalid Base64 throws FormatException, and malformed XML throws
        /// SerializationException.
        /// </summary>
        public static ExchangeServerLoginInfo FromSerializedString(string serialized) {
            using (var ms = new MemoryStream(Convert.FromBase64String(serialized))) {
                var serializer = new DataContractSerializer(typeof (ExchangeServerLoginInfo));
                return (ExchangeServerLoginInfo) serializer.ReadObject(ms);
            }
        }
    }
}
