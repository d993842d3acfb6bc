using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using UnityEngine;

/// <summary>
/// The WiFi link: a socket to the board at BKResources.WiFiAddress and WiFiPort. A background
/// thread connects and reads.
/// </summary>
public class TCPInterface : StreamInterface, IComInterface
{
    private TcpClient client;
    private NetworkStream stream;
    private volatile bool _connected;

    protected override string LinkName { get { return "WiFi link"; } }
    protected override Stream Output { get { return stream; } }

    public TCPInterface GetInstance()
    {
        return this;
    }

    /// <summary>
    /// WiFi never scans: the user joins the board's network and the app connects by fixed name.
    /// </summary>
    public void ScanDevices()
    {
    }

    public bool IsActiveScan()
    {
        return false;
    }

    public List<string> GetDeviceNames()
    {
        return new List<string>();
    }

    /// <summary>
    /// The name is not used: there is one device, at the configured address. The link is up once
    /// IsDeviceConnected turns true.
    /// </summary>
    public void ConnectDevice(string name)
    {
        Disconnect();
        ClearReceived();
        TcpClient c = new TcpClient();
        client = c;
        Thread reader = new Thread(() => Run(c));
        reader.IsBackground = true;
        reader.Start();
    }

    private void Run(TcpClient c)
    {
        try
        {
            c.Connect(BKResources.WiFiAddress, BKResources.WiFiPort);
            c.NoDelay = true;
            NetworkStream s = c.GetStream();
            lock (incoming)
            {
                if (client != c) return;
                stream = s;
                _connected = true;
            }
            ReadAll(s);
        }
        catch (Exception e)
        {
            if (client == c) Debug.Log(LinkName + ": " + e.Message);
        }
        finally
        {
            // A reader of an earlier connection leaves the current one alone.
            lock (incoming) if (client == c) _connected = false;
            c.Close();
        }
    }

    public override void Disconnect()
    {
        TcpClient c = client;
        lock (incoming)
        {
            client = null;
            stream = null;
            _connected = false;
        }
        if (c != null) c.Close();
    }

    public bool IsDeviceConnected()
    {
        return _connected;
    }
}
