using System;

namespace OBDEREN.Common.MethodParse
{
    /// <summary>Whether a call on the object must be marshalled (e.g. Control.InvokeRequired).</summary>
    public delegate bool InvokeRequiredDelegate();

    /// <summary>Marshals a call (fits Control.Invoke).</summary>
    public delegate object InvokeDelegate(Delegate method);
}
