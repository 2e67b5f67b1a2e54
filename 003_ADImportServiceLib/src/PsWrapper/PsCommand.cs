using System.Collections.Generic;

namespace ADImportServiceLib.PsWrapper {
    /// <summary>
    /// Represents powershell command container
    /// </summary>
    public class PsCommand {
        /// <summary>
        /// Parameters are sent in insertion order.
        /// </summary>
        private readonly List<CommandParameter> _parameters = new List<CommandParameter>();
        /// <summary>
        /// Names of the result properties that callers here read back from PsResult.Properties.
        /// </summary>
        private readonly List<string> _resultPropertiesToLoad = new List<string>();

        /// <summary>
        /// Initializes a new instance of the <see cref="PsCommand"/> class.
        /// </summary>
        public PsCommand()
            : this(string.Empty) {

        }

        /// <summary>
        /// Initializes a new instance of the <see cref="PsCommand"/> class.
        /// </summary>
        /// <param name="command">The command.</param>
        public PsCommand(string command) {
            // The command text is kept exactly as given. The parameterless constructor leaves it
            // empty, so it must be set before running.
            this.Command = command;
        }

        /// <summary>
        /// Gets or sets the command.
        /// </summary>
        /// <value>The command.</value>
        public string Command { get; set; }

        /// <summary>
        /// Gets the parameters.
        /// </summary>
        /// <value>The parameters.</value>
        public List<CommandParameter> Parameters {
            get { return this._parameters; }
        }

        /// <summary>
        /// Gets the result properties to load.
        /// </summary>
        /// <value>The result properties to load.</value>
        public List<string> ResultPropertiesToLoad {
            get { return this._resultPropertiesToLoad; }
        }
    }
}
