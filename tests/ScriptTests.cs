/*
 * Runs PowerShell code through PowershellScript and PsScriptInterpreter and checks how outputs,
 * errors and state come back. Scripts share a small library that defines Get-Answer, and each test
 * sees it only after the library is set on that script or interpreter. Synchronous calls either
 * throw PsScriptExecutionException or return error text, depending on the method. The asynchronous
 * calls report through callbacks, which the tests wait on with a 30-second limit.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Intel.PVT.ApplicationModel.Script;
using Intel.PVT.ApplicationModel.Script.Exceptions;
using Microsoft.PowerShell;
using Xunit;

namespace Intel.PVT.ApplicationModel.Tests
{
    /// <summary>
    /// PowerShell scripts run through PowershellScript and PsScriptInterpreter.
    /// </summary>
    public class ScriptTests
    {
        /// <summary>
        /// Get-Answer is defined only in this library. Code calling it fails unless the library was
        /// set on the same script or interpreter.
        /// </summary>
        private const string SCRIPT_LIB = "function Get-Answer { 42 }";

        [Fact]
        public void PowershellScript_EvaluatesWithItsScriptLibrary()
        {
            var script = new PowershellScript { Code = "Get-Answer; 'done'" };
            script.SetScriptLib(SCRIPT_LIB);

            // The code outputs 42 then "done". Eval<string> gives "done", Invoke gives both items,
            // and EvalStr writes each item followed by a newline.
            Assert.Equal("done", script.Eval<string>());
            Assert.Equal(2, script.Invoke().Count);
            Assert.Equal("42" + Environment.NewLine + "done" + Environment.NewLine, script.EvalStr());
            Assert.Equal(42, new PowershellScript { Code = "Get-Answer" }.WithLib(SCRIPT_LIB).Eval<int>());
        }

        [Fact]
        public void Verify_NeedsExactlyTrue()
        {
            // Verify is true only for a single boolean true. The string 'true' and two trues both
            // give false.
            Assert.True(new PowershellScript { Code = "$true" }.Verify());
            Assert.False(new PowershellScript { Code = "'true'" }.Verify());
            Assert.False(new PowershellScript { Code = "$true; $true" }.Verify());
            Assert.Equal("False", new PowershellScript { Code = "1 -eq 2" }.VerifyRetValue());
        }

        [Fact]
        public void ScriptError_ThrownFromInvokeAndEval_ReturnedAsTextFromEvalStr()
        {
            var script = new PowershellScript { Code = "Get-Item '/no/such/file'" };

            // Invoke and Eval throw with the script's message and the PowerShell exception type
            // name. EvalStr instead returns the error as text that starts with the wrong-type
            // exception name.
            var ex = Assert.Throws<PsScriptExecutionException>(() => script.Invoke());
            Assert.Contains("/no/such/file", ex.ScriptErrorMessage);
            Assert.Equal("ItemNotFoundException", ex.ScriptErrorType);
            Assert.Throws<PsScriptExecutionException>(() => script.Eval<string>());
            Assert.StartsWith("PsScriptExecutionException: ", script.EvalStr());
        }

        [Fact]
        public void Eval_WrongReturnTypeThrows()
        {
            // Eval has three outcomes here: an output of the wrong type throws, no output gives
            // null, and a script with no Code throws ArgumentNullException.
            Assert.Throws<PsScriptInvalidReturnTypeException>(() => new PowershellScript { Code = "42" }.Eval<string>());
            Assert.Null(new PowershellScript { Code = "if ($false) { 1 }" }.Eval<string>());
            Assert.Throws<ArgumentNullException>(() => new PowershellScript().Eval<string>());
        }

        [Fact]
        public void Reset_RecreatedStateDropsScriptLibrary()
        {
            var script = new PowershellScript { Code = "Get-Answer" }.WithLib(SCRIPT_LIB);

            // Reset(false) keeps the library, so Get-Answer still works. Reset(true) drops it, so
            // the same call then fails.
            script.Reset(false);
            Assert.Equal(42, script.Eval<int>());

            script.Reset(true);
            Assert.Throws<PsScriptExecutionException>(() => script.Eval<int>());
        }

        [Fact]
        public void ExecutionPolicy_ReadsPolicyName()
        {
            var script = new PowershellScript();

            Assert.Equal(ExecutionPolicy.Unrestricted, script.GetExecutionPolicy());
            Assert.True(script.AreScriptsEnabled());
            // PowerShell on Linux refuses to change the policy.
            Assert.Throws<PsScriptExecutionException>(() => script.SetExecutionPolicy(ExecutionPolicy.Restricted));
        }

        [Fact]
        public void PowershellScript_BeginInvokeReportsOutputAndEnd()
        {
            var output = new List<string>();
            var ended = new ManualResetEventSlim();
            var script = new PowershellScript { Code = "'one'; Get-Answer" }.WithLib(SCRIPT_LIB);

            // BeginInvoke returns true once the run has started. Output items reach the first
            // callback in script order, and the second callback fires at the end.
            Assert.True(script.BeginInvoke(output.Add, (ok, ex) => ended.Set(), ex => { }));

            Assert.True(ended.Wait(TimeSpan.FromSeconds(30)));
            Assert.Equal(new[] { "one", "42" }, output);
            Assert.True(script.StopBeginInvoke());
        }

        [Fact]
        public void Interpreter_RunsLibraryAndAddedScripts()
        {
            using (var interpreter = new PsScriptInterpreter())
            {
                interpreter.SetScriptLib(SCRIPT_LIB);
                interpreter.AddScript("function Get-Double { 2 * (Get-Answer) }");

                // The library and the added script share one session, so Get-Double can call
                // Get-Answer and gives 84.
                Assert.Equal(84, interpreter.Eval<int>("Get-Double"));
                Assert.Equal(2, interpreter.Invoke("1; 2", false).Count);
                // The string overload of Invoke returns output as text and reports errors as text
                // rather than throwing.
                Assert.Equal("84", interpreter.Invoke("Get-Double", ""));
                Assert.StartsWith("PsScriptExecutionException: ", interpreter.Invoke("Get-Item '/no/such/file'", ""));
                Assert.False(interpreter.CanRunAsynchronous());
                // An empty library is rejected with PsScriptException.
                Assert.Throws<PsScriptException>(() => interpreter.SetScriptLib(string.Empty));
            }
        }

        [Fact]
        public void Interpreter_BeginInvokeReportsErrorsThenEnd()
        {
            var errors = new List<PsScriptExecutionException>();
            var output = new List<string>();
            bool? success = null;
            var ended = new ManualResetEventSlim();
            using (var interpreter = new PsScriptInterpreter())
            {
                interpreter.SetOutputHandler(output.Add);
                interpreter.SetErrorHandler(errors.Add);
                interpreter.SetEndInvokeHandler((ok, ex) =>
                                                {
                                                    success = ok;
                                                    ended.Set();
                                                });

                // Get-Item on a missing path is a non-terminating error. The error handler
                // receives it once, the script goes on to output 'after', and the end handler
                // still reports success.
                Assert.True(interpreter.BeginInvoke("Get-Item '/no/such/file'; 'after'"));

                Assert.True(ended.Wait(TimeSpan.FromSeconds(30)));
                Assert.True(success);
                Assert.Single(errors);
                Assert.Equal(new[] { "after" }, output);
            }
        }
    }

    internal static class ScriptExtensions
    {
        /// <summary>
        /// Sets the library and returns the same script instance, so it can be chained after an
        /// object initializer.
        /// </summary>
        public static PowershellScript WithLib(this PowershellScript script, string lib)
        {
            script.SetScriptLib(lib);
            return script;
        }
    }
}
