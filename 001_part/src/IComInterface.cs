using System.Collections.Generic;

/// <summary>
/// The link to the board: Bluetooth LE, USB serial or WiFi. Received bytes are buffered until
/// Read or ReadString drains them, and the data callback runs on the main thread.
/// </summary>
public interface IComInterface
{
    void SetOnDataCallback(System.Action method);
    void ScanDevices();
    bool IsActiveScan();
    List<string> GetDeviceNames();
    void ConnectDevice(string name);
    bool IsDeviceConnected();
    void Disconnect();
    bool Available();
    byte[] Read();
    string ReadString();
    void SendData(byte[] data);
    void SendString(string value);
    void SendByte(byte value);
}
