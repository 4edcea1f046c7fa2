using System;
using System.Collections.Generic;
using OBDEREN.Common.Utils;

namespace OBDEREN.Common.MethodParse
{
    /// <summary>PLACEHOLDER until the command language is written.</summary>
    public static class MethodProcessing
    {
        public static bool ExecuteLines(IEnumerable<string> lines,
            IEnumerable<KeyValuePair<string, ObjectContainer<object, InvokeRequiredDelegate, InvokeDelegate>>> objects,
            Action<string> info, Action<string> error, Func<bool> isCancellationPending)
        {
            throw new NotImplementedException();
        }

        public static IEnumerable<string> GetAutoCompleteStrings(
            IEnumerable<KeyValuePair<string, ObjectContainer<object, InvokeRequiredDelegate, InvokeDelegate>>> objects,
            Type[] excludeTypes)
        {
            throw new NotImplementedException();
        }
    }
}
