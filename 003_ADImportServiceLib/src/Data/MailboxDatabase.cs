using System.Text;
using ADImportServiceLib.PsWrapper;

namespace ADImportServiceLib.Data {
    /// <summary>
    /// Mailbox Database
    /// </summary>
    public class MailboxDatabase {
        public string Name { get; set; }
        public string Server { get; set; }
        public string StorageGroup { get; set; }

        private Logging _log = new Logging();

        public MailboxDatabase() { }

        /// <summary>
        /// Only keys that are present and non-null are read. Server is cleared when the storage
        /// group already contains it, when there is no server, or when there is no storage group,
        /// so the full name never lists the server twice.
        /// </summary>
        public MailboxDatabase(PsResult result) {
            if (result.Properties.ContainsKey("Name") && result.Properties["Name"] != null)
                this.Name = result.Properties["Name"].ToString();
            if (result.Properties.ContainsKey("Server") && result.Properties["Server"] != null)
                this.Server = result.Properties["Server"].ToString();
            if (result.Properties.ContainsKey("StorageGroup") && result.Properties["StorageGroup"] != null) {
                this.StorageGroup = result.Properties["StorageGroup"].ToString();
                if (this.Server == null || this.StorageGroup.Contains(this.Server)) 
                    this.Server = string.Empty;
            } else 
                this.Server = string.Empty;
            this._log.Debug("MailboxDatabase", "Created mailbox database " + this);
        }

        /// <summary>
        /// Joins the parts that are set with backslashes. For example, Server "EX01", StorageGroup
        /// "SG1" and Name "DB1" give "EX01\SG1\DB1". If Name is empty, the result ends with a
        /// backslash.
        /// </summary>
        public string GetFullName() {
            var sb = new StringBuilder();
            if (!string.IsNullOrEmpty(this.Server)) sb.Append(this.Server + "\\");
            if (!string.IsNullOrEmpty(this.StorageGroup)) sb.Append(this.StorageGroup + "\\");
            if (!string.IsNullOrEmpty(this.Name)) sb.Append(this.Name);
            return sb.ToString();
        }

        public override string ToString() {
            return this.GetFullName();
        }
    }
}
