using System.Collections.Generic;

namespace ADImportServiceLib.PsWrapper {
    /// <summary>
    /// Represents wraper for powershell result object
    /// </summary>
    public class PsResult {
        /// <summary>
        /// A key may be missing or hold null, so readers here check both before use.
        /// </summary>
        private readonly Dictionary<string, object> _properties = new Dictionary<string, object>();

        /// <summary>
        /// Gets the properties loaded from resul object.
        /// </summary>
        /// <value>The properties.</value>
        public Dictionary<string,object> Properties {
            get { return this._properties; }
        }
    }
}
