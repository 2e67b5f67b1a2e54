namespace UserImportTool
{
    /// <summary>
    /// The server properties every import needs; they are always listed and can't be removed.
    /// </summary>
    public static class MandatoryFieldsHelper
    {
        /// <summary>
        /// Directory account: its account name and password.
        /// </summary>
        public static readonly string[] ADMandatoryFields = { "sAMAccountName", "Password" };

        /// <summary>
        /// Mailbox: what New-Mailbox takes besides the database and the OU.
        /// </summary>
        public static readonly string[] ExchangeMandatoryFields = { "Name", "Alias", "SamAccountName", "Password", "FirstName", "Initials", "LastName" };
    }
}
