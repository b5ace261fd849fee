using System;
using Microsoft.Xrm.Sdk;

namespace Plugins.Tests
{
    // The context CRM hands a plug-in step, run by the user of the tests.
    internal static class Step
    {
        /// <summary>
        /// Created once per run, so every context shares the same user.
        /// </summary>
        public static readonly Guid UserId = Guid.NewGuid();

        public static RemoteExecutionContext Context(string messageName, object target)
        {
            Stubs.Program.Start();
            // Both ids match, so the step runs without impersonating another user.
            var context = new RemoteExecutionContext { MessageName = messageName, UserId = UserId, InitiatingUserId = UserId };
            context.InputParameters["Target"] = target;
            return context;
        }
    }
}
