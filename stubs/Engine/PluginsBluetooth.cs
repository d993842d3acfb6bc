// Stand-in for the Bluetooth LE plug-in (global static class BluetoothLEHardwareInterface): there is no radio, so
// each call does nothing and no callback is ever made. Bluetooth is switched off in ConfigManager.Awake.
using System;

public static class BluetoothLEHardwareInterface
{
    public static void Initialize(bool asCentral, bool asPeripheral, Action action, Action<string> errorAction, Action<byte[]> dataAction) { }
    public static void DeInitialize(Action action) { }
    public static void Log(string message) { }
    public static void StopScan() { }
    public static void ScanForPeripheralsWithServices(string[] serviceUUIDs, Action<string, string> action) { }
    public static void ConnectToPeripheral(string name, Action<string> connectAction, Action<string, string> serviceAction, Action<string, string, string> characteristicAction, Action<string> disconnectAction) { }
    public static void DisconnectPeripheral(string name, Action<string> action) { }
    public static void RequestMtu(string name, int mtu, Action<string, int> action) { }
    public static void SubscribeCharacteristicWithDeviceAddress(string name, string service, string characteristic, Action<string, string> notificationAction, Action<string, string, byte[]> action) { }
    public static void UnSubscribeCharacteristic(string name, string service, string characteristic, Action<string> action) { }
    public static bool GetSubscriptionNotify() { return false; }
    public static void WriteCharacteristic(string name, string service, string characteristic, byte[] data, int length, bool withResponse, Action<string> action) { }
}
