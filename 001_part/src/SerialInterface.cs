using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Text;
using System.Threading;
using UnityEngine;

/// <summary>
/// The USB link: a serial port chosen from the scanned list. A background thread reads; Update
/// hands what it read to the app on the main thread.
/// </summary>
public class SerialInterface : MonoBehaviour, IComInterface
{
    public int BaudRate = 115200;
    /// <summary>
    /// An extra port to list, such as the link a pseudo-terminal bridge makes; empty for none.
    /// </summary>
    public string PortPath = string.Empty;

    private SerialPort port;
    private List<byte> incoming = new List<byte>(); // filled by the reader thread, under lock
    private List<byte> buffer = new List<byte>();   // read by the app on the main thread
    private List<string> deviceNames = new List<string>();

    public SerialInterface GetInstance()
    {
        return this;
    }

    System.Action OnDataCallback;
    /// <summary>
    /// The link has one listener: a new method replaces the last one, and null clears it.
    /// </summary>
    public void SetOnDataCallback(System.Action method)
    {
        OnDataCallback = method;
    }

    /// <summary>
    /// Lists the ports at once, so the list is complete when BKManager looks for it on the next
    /// frame: the system's serial ports, the pseudo-terminals under /dev/pts and PortPath.
    /// </summary>
    public void ScanDevices()
    {
        deviceNames.Clear();
        deviceNames.AddRange(SerialPort.GetPortNames());
        if (Directory.Exists("/dev/pts"))
        {
            foreach (string pts in Directory.GetFiles("/dev/pts"))
            {
                int n;
                if (int.TryParse(Path.GetFileName(pts), out n)) deviceNames.Add(pts);
            }
        }
        if (PortPath != string.Empty && File.Exists(PortPath) && !deviceNames.Contains(PortPath))
            deviceNames.Add(PortPath);
    }

    public bool IsActiveScan()
    {
        return false;
    }

    public List<string> GetDeviceNames()
    {
        return deviceNames;
    }

    public void ConnectDevice(string name)
    {
        Disconnect();
        lock (incoming) incoming.Clear();
        buffer.Clear();
        try
        {
            SerialPort p = new SerialPort(name, BaudRate);
            p.Open();
            port = p;
            Thread reader = new Thread(() => Run(p));
            reader.IsBackground = true;
            reader.Start();
        }
        catch (Exception e)
        {
            // The port stays closed and BKManager reports the failure after its timeout.
            Debug.Log("USB link: " + e.Message);
        }
    }

    private void Run(SerialPort p)
    {
        byte[] chunk = new byte[4096];
        try
        {
            int n;
            while ((n = p.BaseStream.Read(chunk, 0, chunk.Length)) > 0)
            {
                lock (incoming) incoming.AddRange(new ArraySegment<byte>(chunk, 0, n));
            }
        }
        catch (Exception e)
        {
            if (port == p) Debug.Log("USB link: " + e.Message);
        }
        // A port that can no longer be read is closed, so a dropped link is noticed.
        if (port == p) Disconnect();
    }

    void Update()
    {
        bool received = false;
        lock (incoming)
        {
            if (incoming.Count > 0)
            {
                buffer.AddRange(incoming);
                incoming.Clear();
                received = true;
            }
        }
        if (received && OnDataCallback != null)
            OnDataCallback.Invoke();
    }

    public void Disconnect()
    {
        SerialPort p = port;
        port = null;
        if (p != null) p.Close();
    }

    public bool IsDeviceConnected()
    {
        SerialPort p = port;
        return p != null && p.IsOpen;
    }

    public bool Available()
    {
        return buffer.Count != 0;
    }

    public byte[] Read()
    {
        byte[] response = buffer.ToArray();
        buffer.Clear();
        return response;
    }

    public string ReadString()
    {
        string response = Encoding.UTF8.GetString(buffer.ToArray());
        buffer.Clear();
        return response;
    }

    public void SendData(byte[] data)
    {
        SerialPort p = port;
        if (p == null) return;
        try
        {
            p.Write(data, 0, data.Length);
        }
        catch (Exception e)
        {
            Debug.Log("USB link: " + e.Message);
            Disconnect();
        }
    }

    public void SendString(string value)
    {
        SendData(Encoding.UTF8.GetBytes(value));
    }

    public void SendByte(byte value)
    {
        SendData(new byte[] { value });
    }
}
