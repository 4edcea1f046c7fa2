namespace OBDEREN.Controls.Alerts.AlertCtrl
{
    /// <summary>
    /// Answer to an alert response address (ARA) request, published by the device as
    /// ObsVal&lt;AlertSlaveResponse, byte&gt; with the responding slave address.
    /// </summary>
    public enum AlertSlaveResponse
    {
        No_Response,
        SPI,
        AnotherSlave,
        OBDEREN2947,
    }
}
