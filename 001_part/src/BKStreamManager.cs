/*
 * Moves data over the active com link in both directions, using the static Xmodem helper and the
 * shared Xmodem.state (1 started, 2 complete). To send, SetHelper and SetFilePath prepare the link
 * and the file. Each reply byte the device returns is then passed to SendData, which sends the
 * next payload, repeats the last one, or ends with EOT once packet_number reaches blocks. To
 * receive, StartReceive resets the counters, ReceiveData gathers chunks until a frame or EOT is
 * present, and ReceiveFrame appends pages to the static sector array. receiveComplete,
 * receivedBytes and GetPage report the result.
 */
using System;
using System.IO;
using UnityEngine;

public class BKStreamManager : MonoBehaviour
{
    public IComInterface helper;
    public bool isReceiveRequest = false;
    public bool isSendRequest = false;
    public bool isSendError = false;
    public int receivedBytes = 0;
    public int blocks = 0;

    private FileStream fs;
    public int packetSize = -1;
    /// <summary>
    /// Holds one outgoing payload of up to 512 bytes in mode 3, and also gathers incoming bytes;
    /// ReceiveData enlarges it when a chunk would overflow.
    /// </summary>
    private byte[] buffer = new byte[512 + 20];
    private int pageIdx = 0;
    private int rxCnt = 0;
    public byte mode = 1;
    private bool eotSent = false;

    /// <summary>
    /// Static, so every instance shares it. It grows in 65536-byte steps and is never cleared, so
    /// pages beyond the last received one can still hold earlier data.
    /// </summary>
    public static byte[] sector = new byte[65536];

    public bool receiveComplete { get; private set; }

    /// <summary>
    /// called by biosmanager to reset the receive interface
    /// </summary>
    public void StartReceive()
    {
        // Must run before each receive, since ReceiveData ignores all input while receiveComplete
        // stays true.
        receiveComplete = false;
        pageIdx = 0;
        rxCnt = 0;
    }

	// Use this for initialization
	public void Start ()
    {
    }

    // Update is called once per frame
    public void Update ()
    {
    }

    public void SetHelper(IComInterface com)
    {
        helper = com;
    }

    public void SetFilePath(string path)
    {
        // Closing the old stream first means a new path starts at position 0, which the opening C
        // check in SendData needs. If opening fails, fs stays null.
        fs?.Dispose();
        fs = null;
        eotSent = false;

        try
        {
            fs = File.OpenRead(path);
        }
        catch (Exception ex)
        {
            Debug.Log(ex.ToString());
        }
    }

    public void SendData(byte[] response)
    {
        // After a serial EOT, only the device's reply to that EOT matters: ACK finishes the
        // transfer and NAK repeats EOT.
        if (eotSent)
        {
            if (response[0] == Xmodem.ACK)
            {
                eotSent = false;
                Xmodem.state = 2;       // complete
            }
            else if (response[0] == Xmodem.NAK)
            {
                Debug.Log("RECEIVED NAK for EOT, sending it again");
                Xmodem.cmdXmodem[0] = Xmodem.EOTSEND;
                helper.SendData(Xmodem.cmdXmodem);
            }
            return;
        }
        // A C starts the transfer only before the first packet has been read from the file; a
        // later C is ignored.
        if ((Xmodem.packet_number == 0 && fs != null && fs.Position == 0 && response[0] == Xmodem.C)
            || response[0] == Xmodem.ACK
            || response[0] == Xmodem.NAK)
        {
            // Step scales the payload by mode: 1 sends 128 bytes, 2 sends 256 and 3 sends 512.
            // Packet_number counts 128-byte blocks, so mode 2 with blocks = 8 sends EOT after four
            // ACKs, and with blocks = 7 also after four.
            int step = 1;
            if (mode == 2) step = 2;
            else if (mode == 3) step = 4;

            if (response[0] == Xmodem.C)
            {
                Debug.Log("RECEIVED C");
                isSendError = false;
            }
            else if (response[0] == Xmodem.NAK)
            {
                Debug.Log("RECEIVED NAK");
            }
            else if (response[0] == Xmodem.ACK)
            {
                if (fs == null) return;

                Xmodem.packet_number += step;
                if (Xmodem.packet_number >= blocks)
                {
                    SendEOT();
                    return;
                }
            }
            // On NAK the buffer is left untouched, so Xmodem.Send repeats the previous payload.
            if (response[0] != Xmodem.NAK)
            {
                int at = 0;
                // Read may return fewer bytes than asked, so it loops until the payload is full or
                // Read returns 0 at end of file. On a short final payload, the tail keeps bytes
                // from the previous one.
                for (int size = 1; fs != null && at < 128 * step && size != 0; at += size)
                {
                    size = fs.Read(buffer, at, 128 * step - at);
                }
                if (at != 128 * step)
                {
                    Debug.Log("Read OVERRUN [" + Xmodem.packet_number + "] " + at + " bytes");
                }
            }
            Xmodem.Send(helper, buffer, mode, step);
        }
    }

    public void ReceiveData(byte[] msg)
    {
        if (receiveComplete)
        {
            return;
        }

        if (msg != null)
        {
            // copy data into the buffer
            if (rxCnt + msg.Length > buffer.Length)
            {
                Array.Resize(ref buffer, rxCnt + msg.Length);
            }

            for (int ix = 0; ix < msg.Length; ix++)
            {
                buffer[rxCnt + ix] = msg[ix];
            }
            rxCnt += msg.Length;
        }
        Xmodem.state = 1;       // started

        // msg has enough data, or EOT
        if (rxCnt >= 133 || IsEot())
        {
            // store any remainder for later
            int remainder = rxCnt - 133;
            rxCnt = 0;

            // process the data
            ReceiveFrame();

            // Only the first extra byte is examined. An EOT there is moved to buffer[0] and
            // handled as its own frame; any other leftover bytes are dropped.
            if (remainder > 0 && Xmodem.state != 2)
            {
                // hmm, if data is coming in faster than this app can process, we need a circular buffer
                if (buffer[133] == Xmodem.EOTRCV)
                {
                    buffer[0] = Xmodem.EOTRCV;
                    ReceiveFrame();
                } else
                    Debug.LogWarning("Xmodem: " + remainder + " byte(s) after packet " + Xmodem.packet_number + " dropped");
            }
        }
    }

    /// <summary>
    /// Used internally to determine if we have the EOT
    /// </summary>
    bool IsEot()
    {
        // An EOT byte counts only when it is alone or followed by LF or CR, and only while less
        // than a full frame has arrived.
        if (rxCnt >= 1 && rxCnt < 133 && buffer[0] == Xmodem.EOTRCV && (rxCnt == 1 || buffer[1] == 10 || buffer[1] == 13))
            return true;
        return false;
    }

    void ReceiveFrame()
    {
        Xmodem.Receive(helper, buffer);

        if (Xmodem.state == 2)
        {
            receiveComplete = true;
            // Example: four stored pages give 1024 bytes.
            receivedBytes = pageIdx * 256;
            pageIdx = 0;
            return;
        }

        // copy the 256 bytes from page into sector buffer     
        if (Xmodem.packet == 1 && Xmodem.bank == 0)
        {
            // Example: when pageIdx is 256, cnt is 65536, so sector grows to 131072 bytes before
            // the copy.
            int cnt = pageIdx++ * 256;
            if (cnt + 256 > sector.Length)
            {
                Array.Resize(ref sector, sector.Length + 65536);
            }

            for (int ix = 0; ix < Xmodem.page.Length; ix++)
            {
                sector[cnt + ix] = Xmodem.page[ix];
            }
        }
    }

    public void GetPage(int idx, byte[] page)
    {
        // idx counts 256-byte pages, so idx 3 reads sector bytes 768 to 1023. page must hold at
        // least 256 bytes.
        int nbr = idx * 256;
        for (int i = 0; i < 256; i++)
        {
            page[i] = sector[nbr + i];
        }
    }

    private void SendEOT()
    {
        Xmodem.cmdXmodem[0] = Xmodem.EOTSEND;
        helper.SendData(Xmodem.cmdXmodem);

        // Only a serial link waits for an ACK of EOT; other links mark the transfer complete at
        // once. With fs disposed, a later ACK returns early in SendData.
        if (helper is SerialInterface)
            eotSent = true;
        else
            Xmodem.state = 2;   // complete
        fs.Dispose();
        fs = null;
    }
}
