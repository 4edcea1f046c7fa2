namespace OBDEREN.ComInterfaces
{
    /// <summary>
    /// Handle of a command sent with Cmd_WriteAndRead; CmdOk tells whether it went out.
    /// </summary>
    public class TaggedObject
    {
        public bool CmdOk;
    }
}
