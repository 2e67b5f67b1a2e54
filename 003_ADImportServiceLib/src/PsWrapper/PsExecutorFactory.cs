using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using ADImportServiceLib.Interfaces;

namespace ADImportServiceLib.PsWrapper {
    /// <summary>
    /// Represents factory for powershell executors
    /// </summary>
    public static class PsExecutorFactory {
        /// <summary>
        /// Creates ps executor of type specified by "ExecutorType" parameter in parameters dictionary.
        /// If no such parameter found <see cref="LocalPsExecutor"/> is created as default
        /// </summary>
        /// <param name="parameters">The parameters.</param>
        /// <returns></returns>
        public static IPsExecutor CreatePsExecutor(Dictionary<string, object> parameters) {
            // ExecutorType is resolved with throwOnError set to true. The type needs a public
            // parameterless constructor and must implement IPsExecutor, or the cast throws.
            // Without the key, a LocalPsExecutor is used. The whole dictionary, including
            // ExecutorType, goes to Initialize.
            IPsExecutor executor;
            if (parameters.ContainsKey(PsInitParametersNames.ExecutorType)) {
                var executorType = Type.GetType(parameters[PsInitParametersNames.ExecutorType].ToString(), true);
                if (executorType == null)
                    throw new InvalidOperationException("Invalid executor type: " + parameters[PsInitParametersNames.ExecutorType]);
                executor = (IPsExecutor) Activator.CreateInstance(executorType);
            } else {
                executor = new LocalPsExecutor();
            }

            executor.Initialize(parameters);
            return executor;
        }

        public static Type[] GetAvailableExecutorTypes() {
            // Scans this assembly only and matches the interface by its simple name. Abstract
            // implementers are listed too.
            var asm = Assembly.GetAssembly(typeof (PsExecutorFactory));
            return asm.GetTypes().Where(type => type.GetInterface("IPsExecutor") != null).ToArray();
        }
    }
}
