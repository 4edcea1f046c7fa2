/*
 * Kinds of published text messages; the testbench log records only observations named by one.
 */
namespace OBDEREN.Observables.Messaging
{
    public enum MsgType
    {
        OK,
        Info,
        Verbose,
        Debug,
        Warning,
        Error,
        Failure
    }
}
