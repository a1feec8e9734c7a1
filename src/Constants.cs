static class Constants
{
    /// <summary>
    /// The sensor address used when no command-line argument gives one.
    /// </summary>
    public const string SENSOR_IP = "192.168.1.10";
    public const string GODLLPATH = "GoSdk.dll";
    public const string KAPIDLLPATH = "kApi.dll";
}
