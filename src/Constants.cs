static class Constants
{
    /// <summary>
    /// Sensors are found only at this fixed address, so changing it means rebuilding.
    /// </summary>
    public const string SENSOR_IP = "192.168.1.10";
    public const string GODLLPATH = "GoSdk.dll";
    public const string KAPIDLLPATH = "kApi.dll";
}
