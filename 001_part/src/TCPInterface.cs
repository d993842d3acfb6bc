using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using UnityEngine;

/// <summary>
/// The WiFi link: a socket to the board at BKResources.WiFiAddress and WiFiPort. A background
/// thread connects and reads; Update hands what it read to the app on the main thread.
/// </summary>
public class TCPInterface : MonoBehaviour, IComInterface
{
    private TcpClient client;
    private NetworkStream stream;
    private volatile bool _connected;
    private List<byte> incoming = new List<byte>(); // filled by the reader thread, under lock
    private List<byte> buffer = new List<byte>();   // read by the app on the main thread

    public TCPInterface GetInstance()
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
        lock (incoming) incoming.Clear();
        buffer.Clear();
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
            byte[] chunk = new byte[4096];
            int n;
            // Read returns 0 once the board closes its end.
            while ((n = s.Read(chunk, 0, chunk.Length)) > 0)
            {
                lock (incoming) incoming.AddRange(new ArraySegment<byte>(chunk, 0, n));
            }
        }
        catch (Exception e)
        {
            if (client == c) Debug.Log("WiFi link: " + e.Message);
        }
        finally
        {
            // A reader of an earlier connection leaves the current one alone.
            lock (incoming) if (client == c) _connected = false;
            c.Close();
        }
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
        NetworkStream s = stream;
        if (s == null) return;
        try
        {
            s.Write(data, 0, data.Length);
        }
        catch (Exception e)
        {
            // A write that fails means the link is gone.
            Debug.Log("WiFi link: " + e.Message);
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
