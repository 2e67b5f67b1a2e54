/*
 * Contract for a disposable PowerShell runner: Initialize with named parameters before RunCommand
 * turns a PsCommand into PsResults.
 */
using System;
using System.Collections.Generic;
using ADImportServiceLib.PsWrapper;

namespace ADImportServiceLib.Interfaces
{
    public interface IPsExecutor : IDisposable
    {
        void Initialize(Dictionary<string, object> parameters);
        IEnumerable<PsResult> RunCommand(PsCommand command);
    }
}
