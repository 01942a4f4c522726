namespace IscAppConnectorHost
{
    /// <summary>
    /// The app's lifecycle as the host and the connector see it.
    /// </summary>
    public enum AppState
    {
        None,
        Running,
        Exit
    }
}
