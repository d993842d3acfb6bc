using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;

/// <summary>
/// What the USB and WiFi links share: a background thread reads the link's stream, Update hands
/// what it read to the app on the main thread, and writes go to the stream until one fails.
/// </summary>
public abstract class StreamInterface : MonoBehaviour
{
    protected List<byte> incoming = new List<byte>(); // filled by the reader thread, under lock
    private List<byte> buffer = new List<byte>();     // read by the app on the main thread

    /// <summary>The link's name in the log.</summary>
    protected abstract string LinkName { get; }

    /// <summary>The stream writes go to; null while the link is down.</summary>
    protected abstract Stream Output { get; }

    public abstract void Disconnect();

    System.Action OnDataCallback;
    /// <summary>
    /// The link has one listener: a new method replaces the last one, and null clears it.
    /// </summary>
    public void SetOnDataCallback(System.Action method)
    {
        OnDataCallback = method;
    }

    /// <summary>Drops what an earlier connection received.</summary>
    protected void ClearReceived()
    {
        lock (incoming) incoming.Clear();
        buffer.Clear();
    }

    /// <summary>Reads on the calling thread until the stream ends (Read returns 0) or throws.</summary>
    protected void ReadAll(Stream s)
    {
        byte[] chunk = new byte[4096];
        int n;
        while ((n = s.Read(chunk, 0, chunk.Length)) > 0)
        {
            lock (incoming) incoming.AddRange(new ArraySegment<byte>(chunk, 0, n));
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
        try
        {
            Stream s = Output;
            if (s == null) return;
            s.Write(data, 0, data.Length);
        }
        catch (Exception e)
        {
            // A write that fails means the link is gone.
            Debug.Log(LinkName + ": " + e.Message);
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
