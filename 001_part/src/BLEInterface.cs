/*
 * Wraps the BluetoothLEHardwareInterface plugin in a small state machine that Update drives with
 * countdown timers. ScanDevices resets and initializes the plugin, and its success callback
 * schedules a timed scan that records matching device names and addresses. ConnectDevice then
 * starts the chain Connect → RequestMTU → Subscribe → Subscribed, where each step is scheduled by
 * SetState from the previous step or from a plugin callback, and which ends with _connected set.
 * Bytes delivered through the Initialize callback build up in buffer until Read or ReadString
 * drains it, and the Send methods write to the same service and characteristic.
 */
using System.Collections.Generic;
using System.Text;
using UnityEngine;

public class BLEInterface : MonoBehaviour, IComInterface
{
    /// <summary>
    /// Matched as a substring of each advertised name during a scan, so any name containing these
    /// characters is kept.
    /// </summary>
    public string DeviceName = "BK-";
    public string ServiceUUID = "FFE0";
    public string Characteristic = "FFE1";
    public float SCAN_TIMEOUT = 5f;
    /// <summary>
    /// Size asked for in RequestMTU; the size actually granted only appears in the log.
    /// </summary>
    public int MTU = 320;

    /// <summary>
    /// _writing is true from a SendData(byte[], int) call until that write's completion callback
    /// runs.
    /// </summary>
    private bool _connected, _writing;
    /// <summary>
    /// deviceNames and deviceAddr are parallel lists: entry i of one belongs to entry i of the
    /// other, which ConnectDevice depends on.
    /// </summary>
    private List<string> deviceNames = new List<string>();
    private List<string> deviceAddr = new List<string>();
    private List<byte> buffer = new List<byte>();
    /// <summary>
    /// Seconds left before the action for _state runs; at 0 Update does nothing for the state
    /// machine.
    /// </summary>
    private float _timeout = 0f;
    private States _state = States.None;
    private float scanTime = 0f;
    private bool isActiveScan = false;

    /// <summary>
    /// Address of the selected peripheral, passed to every plugin call after connecting.
    /// </summary>
    private string _esp32;
    private enum States { None, Scan, Connect, RequestMTU, Subscribe, Subscribed, Unsubscribe, Disconnect, Communication }

    void Start()
    {
    }

    public BLEInterface GetInstance()
    {
        return this;
    }

    /// <summary>
    /// Clears only the connection state; the scan lists and the received-data buffer are kept.
    /// </summary>
    void Reset()
    {
        _connected = false;
        _timeout = 0f;
        _state = States.None;
        _esp32 = null;
    }

    /// <summary>
    /// The new state's action does not run here but in Update once the timeout has counted down, so
    /// a timeout of 0 or less would leave it never running.
    /// </summary>
    void SetState(States newState, float timeout)
    {
        _state = newState;
        _timeout = timeout;
    }

    System.Action OnDataCallback;
    /// <summary>
    /// Passing null removes every handler; any other value is added, so the same method registered
    /// twice is called twice.
    /// </summary>
    public void SetOnDataCallback(System.Action method)
    {
        if (method == null)
        {
            OnDataCallback = null;
            return;
        }
        OnDataCallback += method;
    }

    System.Action OnWriteCallback;
    public void SetOnWriteCallback(System.Action method)
    {
        if (method == null)
        {
            OnWriteCallback = null;
            return;
        }
        OnWriteCallback += method;
    }

    public void ScanDevices()
    {
        Reset();

        BluetoothLEHardwareInterface.Initialize(true, false, () =>
        {
            deviceNames.Clear();
            deviceAddr.Clear();
            // The lists are cleared only after initialization succeeds, and scanning begins 0.1 s
            // later from Update.
            SetState(States.Scan, 0.1f);
            Debug.Log("BLE Initialized");
        },
        (error) =>
        {
            BluetoothLEHardwareInterface.Log("Error: " + error);
            Debug.Log("Error: " + error);
        },
        (bytes) => { OnDataReceived(bytes); });
    }

    public bool IsActiveScan()
    {
        return isActiveScan;
    }

    public List<string> GetDeviceNames()
    {
        return deviceNames;
    }

    /// <summary>
    /// The name must exactly match an entry from the last scan; with duplicate names the first
    /// address is used.
    /// </summary>
    public void ConnectDevice(string name)
    {
        int order = deviceNames.IndexOf(name);
        if (order != -1)
        {
            _esp32 = deviceAddr[order];
            SetState(States.Connect, 0.5f);
        }
        else
        {
            Debug.Log("Device [" + name + "] name not found");
        }
    }

    public void Disconnect()
    {
        SetState(States.Disconnect, 0.5f);
    }

    public bool IsDeviceConnected()
    {
        return _connected;
    }

    public bool Available()
    {
        return buffer.ToArray().Length != 0;
    }

    public bool IsWriteRequest()
    {
        return _writing;
    }

    /// <summary>
    /// Hands back everything received so far and empties the buffer, so a second call returns an
    /// empty array until more data arrives.
    /// </summary>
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

    void Update()
    {
        if (isActiveScan)
        {
            scanTime += Time.deltaTime;
            // The scan stops once accumulated frame time exceeds SCAN_TIMEOUT, for example after
            // about 300 frames at 60 fps with the default 5 s.
            if (scanTime > SCAN_TIMEOUT)
            {
                isActiveScan = false;
                scanTime = 0f;
                BluetoothLEHardwareInterface.StopScan();
            }
        }

        if (_timeout > 0f)
        {
            _timeout -= Time.deltaTime;
            if (_timeout <= 0f)
            {
                // _timeout is zeroed before the switch, so a SetState call made inside a case
                // keeps its new timeout and the next step gets scheduled.
                _timeout = 0f;

                switch (_state)
                {
                    case States.None:
                        break;

                    case States.Scan:
                        isActiveScan = true;
                        Debug.Log("Scanning for BLE devices...");
                        // No service filter is given, so every advertising peripheral is reported
                        // and only the name check selects devices.
                        BluetoothLEHardwareInterface.ScanForPeripheralsWithServices(null, (address, name) =>
                        // address of bluetooth device, name of device
                        {
                            // found a device with the name we want
                            if (name.Contains(DeviceName))
                            {
                                Debug.Log("Found BitKit2 Device: " + name + ":" + address);
                                deviceNames.Add(name);
                                deviceAddr.Add(address);
                            }
                        });
                        break;


                    case States.Connect:
                        Debug.Log("Connecting to BitKit2 Device");
                        // The callback runs for each characteristic found; only the one matching
                        // both configured UUIDs moves on, to RequestMTU after 2 s.
                        BluetoothLEHardwareInterface.ConnectToPeripheral(_esp32, null, null, (address, serviceUUID, characteristicUUID) =>
                        {
                            if (IsEqual(serviceUUID, ServiceUUID) && IsEqual(characteristicUUID, Characteristic))
                            {
                                SetState(States.RequestMTU, 2f);
                                Debug.Log("Connected to BitKit2 Device");
                            }
                        }, (disconnectedAddress) =>
                        {
                            // Only the flag is cleared here; _state and _esp32 keep their values.
                            _connected = false;
                            BluetoothLEHardwareInterface.Log("Device disconnected: " + disconnectedAddress);
                        });
                        break;


                    case States.RequestMTU:
                        Debug.Log("Requesting MTU");
                        BluetoothLEHardwareInterface.RequestMtu(_esp32, MTU, (address, newMTU) =>
                        {
                            Debug.Log("MTU = " + newMTU);
                            // Subscribe is scheduled only from this callback, so the chain waits
                            // until the plugin reports the MTU.
                            SetState(States.Subscribe, 0.1f);
                        });
                        break;


                    case States.Subscribe:
                        Debug.Log("Subscribing to ICB Device");
                        // The handler given here does nothing with the bytes.
                        BluetoothLEHardwareInterface.SubscribeCharacteristicWithDeviceAddress(_esp32, ServiceUUID, Characteristic, null, (address, characteristicUUID, bytes) => { });
                        SetState(States.Subscribed, 0.1f);
                        break;


                    case States.Subscribed:
                        // Subscribe and Subscribed alternate every 0.1 s until the notify flag is
                        // set; then _state becomes None with no timeout, and the machine stays
                        // idle.
                        if (BluetoothLEHardwareInterface.GetSubscriptionNotify())
                        {
                            _connected = true;
                            _state = States.None;
                            Debug.Log("Subscribed.");
                        }
                        else
                        {
                            SetState(States.Subscribe, 0.1f);
                        }
                        break;

                    case States.Unsubscribe:
                        BluetoothLEHardwareInterface.UnSubscribeCharacteristic(_esp32, ServiceUUID, Characteristic, null);
                        SetState(States.Disconnect, 4f);
                        break;

                    case States.Disconnect:
                        // Either way the plugin is de-initialized, so ScanDevices must run again
                        // before another connection.
                        if (_connected)
                        {
                            BluetoothLEHardwareInterface.DisconnectPeripheral(_esp32, (address) =>
                            {
                                BluetoothLEHardwareInterface.DeInitialize(() =>
                                {
                                    _connected = false;
                                    _state = States.None;
                                });
                            });
                        }
                        else
                        {
                            BluetoothLEHardwareInterface.DeInitialize(() =>
                            {
                                _state = States.None;
                            });
                        }
                        break;
                }
            }
        }
    }

    private string FullUUID(string uuid)
    {
        // Expands a short UUID into full 128-bit text, for example "FFE0" into
        // "0000FFE0-0000-1000-8000-00805F9B34FB".
        return "0000" + uuid + "-0000-1000-8000-00805F9B34FB";
    }

    /// <summary>
    /// Only 4-character values are expanded, so "ffe1" equals
    /// "0000FFE1-0000-1000-8000-00805F9B34FB" once both are upper-cased.
    /// </summary>
    private bool IsEqual(string uuid1, string uuid2)
    {
        if (uuid1.Length == 4)
            uuid1 = FullUUID(uuid1);
        if (uuid2.Length == 4)
            uuid2 = FullUUID(uuid2);

        return (uuid1.ToUpper().Equals(uuid2.ToUpper()));
    }

    public void OnDataReceived(byte[] bytes)
    {
        buffer.AddRange(bytes);

        // Handlers are only told that data arrived; they must call Read or ReadString to get it.
        if (OnDataCallback != null)
            OnDataCallback.Invoke();
    }

    public void SendData(byte[] data, int length)
    {
        _writing = true;
        BluetoothLEHardwareInterface.WriteCharacteristic(_esp32, ServiceUUID, Characteristic, data, length, false, (characteristicUUID) =>
        {
            if (OnWriteCallback != null)
                OnWriteCallback.Invoke();

            _writing = false;
        });
    }

    /// <summary>
    /// Unlike the overload above, this one and the other Send methods leave _writing and
    /// OnWriteCallback untouched.
    /// </summary>
    public void SendData(byte[] data)
    {
        BluetoothLEHardwareInterface.WriteCharacteristic(_esp32, ServiceUUID, Characteristic, data, data.Length, false, (characteristicUUID) => { });
    }

    public void SendString(string value)
    {
        byte[] data = Encoding.UTF8.GetBytes(value);
        BluetoothLEHardwareInterface.WriteCharacteristic(_esp32, ServiceUUID, Characteristic, data, data.Length, false, (characteristicUUID) => { });
    }

    public void SendByte(byte value)
    {
        byte[] data = new byte[] { value };
        BluetoothLEHardwareInterface.WriteCharacteristic(_esp32, ServiceUUID, Characteristic, data, data.Length, false, (characteristicUUID) => { });
    }
}
