/*
 * Runs PowerShell commands in a local runspace loaded with one snap-in, and turns each output
 * object into a PsResult property bag. Initialize reads the snap-in and an optional domain
 * controller from the parameter dictionary, opens the runspace and builds a first pipeline.
 * RunCommand fills a pipeline, invokes it and throws on terminating or collected errors. Each
 * pipeline serves one invocation and is disposed afterward, so the Pipeline property is null
 * between calls and is recreated on demand. Dispose releases any pipeline and then the runspace.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Text;
using ADImportServiceLib.Interfaces;

namespace ADImportServiceLib.PsWrapper
{
    public class LocalPsExecutor : IPsExecutor
    {
        #region Protected Properties

        protected string SnapinName { get; set; }

        protected Runspace Runspace { get; set; }

        protected Pipeline Pipeline { get; set; }
        
        protected string DomainControllerName { get; set; }
        
        #endregion

        #region Private Members

        /// <summary>
        /// Set by Dispose(bool), so any later Dispose call does nothing.
        /// </summary>
        private bool _disposed;
        private RunspaceConfiguration _runspaceConfiguration;
        private readonly Logging _log = new Logging();
        #endregion

        #region IPsExecutor

        public LocalPsExecutor()
        {
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        public virtual void Initialize(Dictionary<string, object> parameters)
        {
        	// Initialize must run before RunCommand, which uses Runspace without a null check. A
        	// missing SnapinName throws ArgumentException. DomainControllerName is optional; when
        	// set, it is passed as DomainController to the commands.
        	if (!parameters.ContainsKey(PsInitParametersNames.SnapinName))
        	{
        		throw new ArgumentException("SnapinName parameter is required.");
        	}

			SnapinName = parameters[PsInitParametersNames.SnapinName].ToString();
			if (parameters.ContainsKey(PsInitParametersNames.DomainControllerName))
			{
				DomainControllerName = parameters[PsInitParametersNames.DomainControllerName].ToString();
				_log.Debug("LocalPsExecutor", "DomainControllerName set to " + DomainControllerName);
			}
        	_log.Debug("LocalPsExecutor", "Initializing with SnapinName " + SnapinName);
        	_runspaceConfiguration = RunspaceConfiguration.Create();
			PSSnapInException psException;
			_runspaceConfiguration.AddPSSnapIn(SnapinName, out psException);
			
            _log.Debug("LocalPsExecutor", "Snapin added to runspace");
        	// The runspace is built from the configuration that holds the snap-in, so every
        	// pipeline created from it can call the snap-in's commands.
        	Runspace = RunspaceFactory.CreateRunspace(_runspaceConfiguration);
        	Runspace.Open();
			_log.Debug("LocalPsExecutor", "runspace created");
        	Pipeline = Runspace.CreatePipeline();
			_log.Debug("LocalPsExecutor", "pipeline created");
			_log.Info("LocalPsExecutor", "Initialization finished");
        }

        public IEnumerable<PsResult> RunCommand(PsCommand command)
        {
			_log.Info("LocalPsExecutor-RunCommand", command.Command);
        	_log.Debug("LocalPsExecutor-RunCommand", "parameters:");
			// Initialize leaves a pipeline ready for the first call only; every finished call sets
			// Pipeline to null, so later calls build a new one here.
			if (Pipeline == null)
			{
				Pipeline = Runspace.CreatePipeline();
				_log.Debug("LocalPsExecutor-RunCommand", "recreated pipeline");
			}
			// In this branch command.Parameters are never added; only the first segment receives
			// DomainController.
			if (command.Command.Contains('|'))
			{
				//if string contains pipe char, then
				//this is a complicated one - command itself contains pipe
				//and power() would not work (it would pipe parameters)
				//http://social.technet.microsoft.com/Forums/en-US/winserverpowershell/thread/7dbf75cd-acb2-4142-bdda-0e0e4f369529
				_log.Debug("LocalPsExecutor-RunCommand", "pipe char detected");
				// For example, "A | B" becomes the commands "A" and "B", added in that order so
				// output flows from the first to the second. RemoveEmptyEntries drops the blank
				// part between the bars in "A||B".
				var commandParts = command.Command.Split(new char[] {'|'}, StringSplitOptions.RemoveEmptyEntries);
				var commandSet = false;
				foreach(var cmdStr in commandParts)
				{
					_log.Debug("LocalPsExecutor-RunCommand", "adding cmd " + cmdStr);
					var cmd = new Command(cmdStr.Trim());
					if (!commandSet)//the first command can be called with the DomainController (ParseSyntaxError if There's an error in the query string: '-AD:\$_.UserCertificate | Get-DomainController True'.) other commands do not accept Param
					{
						if (!string.IsNullOrEmpty(DomainControllerName))
						{
							cmd.Parameters.Add("DomainController", DomainControllerName);
						}
						commandSet = true;
					}
					Pipeline.Commands.Add(cmd);
				}
			}
			else
			{
				//basic scenario - one command, specified parameters
				var cmd = new Command(command.Command);
				if (!string.IsNullOrEmpty(DomainControllerName))
				{
					cmd.Parameters.Add("DomainController", DomainControllerName);
				}
				// Caller parameters are added after DomainController, and only in this
				// single-command branch.
				foreach (CommandParameter parameter in command.Parameters)
				{
					cmd.Parameters.Add(parameter.Name, parameter.Value);
					_log.Debug("LocalPsExecutor-RunCommand", parameter.Name + ": " + parameter.Value);
				}
				Pipeline.Commands.Add(cmd);
			}

            _log.Debug("LocalPsExecutor-RunCommand", "Invoking");

            Collection<PSObject> result;
            try
            {
                result = Pipeline.Invoke();
            }
            catch
            {
                // A terminating error leaves the pipeline spent; the next RunCommand creates a new one.
                Pipeline.Dispose();
                Pipeline = null;
                throw;
            }

		    // Non-terminating errors do not make Invoke throw; they collect in Pipeline.Error. All
		    // of them are joined into one InvalidDataException message, and any output already
		    // produced is discarded.
		    if (Pipeline.Error != null && Pipeline.Error.Count > 0)
		    {
                var sb = new StringBuilder();
                sb.AppendLine("ERROR: There were pipeline errors...\n");
		        foreach (var err in Pipeline.Error.ReadToEnd())
		        {
                    sb.AppendLine("Error: " + err + "\n");
		        }
                // A pipeline runs only once, so it is disposed before the next command.
                Pipeline.Dispose();
                Pipeline = null;

		        _log.Debug("LocalPsExecutor-RunCommand", "Failed to run command: " + sb);
		        throw new InvalidDataException(sb.ToString());
		    }

			_log.Info("LocalPsExecutor-RunCommand", "Results available");
            // A pipeline runs only once, so it is disposed before the next command.
            Pipeline.Dispose();
            Pipeline = null;
			// ToList runs CreateResult on every output object here, so the full result list exists
			// before the method returns.
			return result.Select(psObject => CreateResult(psObject, command.ResultPropertiesToLoad)).ToList();
        }

        #endregion

        #region Methods

        /// <summary>
        /// Copies the requested properties of one output object into a PsResult. A requested name
        /// the object lacks is logged as a warning and left out, rather than stored as null.
        /// </summary>
        private PsResult CreateResult(PSObject psObject, List<string> propertiesToGet)
        {
        	_log.Debug("LocalPsExecutor-CreateResult", "Creating result object");

        	// An empty list stands for all of this object's properties; the caller's list stays
        	// empty.
        	if (propertiesToGet.Count == 0)
            {
				propertiesToGet = psObject.Properties.Select(property => property.Name).ToList();
            }

            var result = new PsResult();

            foreach (string propertyName in propertiesToGet)
            {
                if (psObject.Properties[propertyName] != null)
                {
					var value = psObject.Properties[propertyName].Value;
					result.Properties.Add(propertyName, value);
                	_log.Debug("LocalPsExecutor-CreateResult", propertyName + ": " + value);
                }
                else
                {
					_log.Warning("LocalPsExecutor-CreateResult", propertyName + " is not available");	
                }
            }

            return result;
        }


        /// <summary>
        /// Disposes the pipeline before the runspace it was created from. When disposing is false,
        /// nothing is released, but the object is still marked as disposed.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                if (disposing)
                {
                    if (Pipeline != null)
                    {
                        Pipeline.Dispose();
                    }
					if (Runspace != null)
					{
						Runspace.Dispose();
					}
                }
            }
            _disposed = true;
        }

        #endregion

        
    }
}
