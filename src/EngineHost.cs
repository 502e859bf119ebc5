/*
 * Runs the embedded Engine.ps1 script in a fresh PowerShell runspace on each call and collects
 * what it produced into an EngineResult. Run passes the action name, the bridge and every non-null
 * extra parameter to the script. It copies error-stream records into the result and also sends
 * them to the bridge as WARN lines. An exception raised while building or invoking the runspace is
 * stored in the result instead of propagating, and Find and FirstString then pick values out of
 * the collected output.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Management.Automation;
using System.Management.Automation.Runspaces;

namespace EdgeManager
{
    /// <summary>Résultat d'une exécution du moteur.</summary>
    public sealed class EngineResult
    {
        public Collection<PSObject> Output;
        public Exception Error;
        public readonly List<string> Errors = new List<string>();

        /// <summary>
        /// Scans backwards, so the last emitted object that has the property wins; for output
        /// [text, {Results}, {Results}] it returns the third item.
        /// </summary>
        public PSObject Find(string property)
        {
            if (Output == null) return null;
            for (int i = Output.Count - 1; i >= 0; i--)
            {
                var o = Output[i];
                if (o != null && o.Properties[property] != null) return o;
            }
            return null;
        }

        /// <summary>
        /// Unlike Find, this returns the earliest string in the output.
        /// </summary>
        public string FirstString()
        {
            if (Output == null) return null;
            foreach (var o in Output)
                if (o != null && o.BaseObject is string) return (string)o.BaseObject;
            return null;
        }
    }

    /// <summary>Exécute Engine.ps1 dans un Runspace PowerShell.</summary>
    public static class Engine
    {
        private static string _script;
        /// <summary>
        /// The script text is loaded on first use and then reused by every later run.
        /// </summary>
        public static string Script { get { return _script ?? (_script = Res.Text("Engine.ps1")); } }

        public static EngineResult Run(string action, IDictionary<string, object> parameters, EngineBridge bridge)
        {
            var result = new EngineResult();
            // Guarantees that the script always receives a Bridge object to call Log and Progress
            // on.
            bridge = bridge ?? new EngineBridge();

            try
            {
                var iss = InitialSessionState.CreateDefault();
                iss.ExecutionPolicy = Microsoft.PowerShell.ExecutionPolicy.Bypass;
                using (var rs = RunspaceFactory.CreateRunspace(iss))
                {
                    rs.Open();

                    using (var ps = PowerShell.Create())
                    {
                        ps.Runspace = rs;
                        ps.AddScript(Script);
                        ps.AddParameter("Action", action);
                        ps.AddParameter("Bridge", bridge);
                        // Null values are not passed at all, so the script's own parameter
                        // defaults apply to them.
                        if (parameters != null)
                            foreach (var kv in parameters)
                                if (kv.Value != null) ps.AddParameter(kv.Key, kv.Value);

                        // Raised for each error record while Invoke runs; the lock guards the
                        // shared list while records are added from the pipeline.
                        ps.Streams.Error.DataAdded += (s, e) =>
                        {
                            try
                            {
                                var err = ps.Streams.Error[e.Index].ToString();
                                lock (result.Errors) result.Errors.Add(err);
                                if (bridge != null) bridge.Log("WARN", err);
                            }
                            catch { }
                        };

                        // Blocks until the script finishes and keeps every object it wrote to the
                        // output stream.
                        result.Output = ps.Invoke();
                    }
                }
            }
            catch (Exception ex)
            {
                // When this happens, Output stays null, which Find and FirstString treat as empty
                // output.
                result.Error = ex;
            }

            return result;
        }
    }
}
