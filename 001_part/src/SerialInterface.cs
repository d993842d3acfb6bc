using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Threading;
using UnityEngine;

/// <summary>
/// The USB link: a serial port chosen from the scanned list. A background thread reads.
/// </summary>
public class SerialInterface : StreamInterface, IComInterface
{
    public int BaudRate = 115200;
    /// <summary>
    /// An extra port to list, such as the link a pseudo-terminal bridge makes; empty for none.
    /// </summary>
    public string PortPath = string.Empty;

    private SerialPort port;
    private List<string> deviceNames = new List<string>();

    protected override string LinkName { get { return "USB link"; } }
    protected override Stream Output { get { SerialPort p = port; return p != null ? p.BaseStream : null; } }

    public SerialInterface GetInstance()
    {
        return this;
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
        ClearReceived();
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
            Debug.Log(LinkName + ": " + e.Message);
        }
    }

    private void Run(SerialPort p)
    {
        try
        {
            ReadAll(p.BaseStream);
        }
        catch (Exception e)
        {
            if (port == p) Debug.Log(LinkName + ": " + e.Message);
        }
        // A port that can no longer be read is closed, so a dropped link is noticed.
        if (port == p) Disconnect();
    }

    public override void Disconnect()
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
}
