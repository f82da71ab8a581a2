/*
 * Holds a port number, 7529 by default, and converts it to and from JSON under the key port.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;


public class OptionInfo
{
    private int _port;

    public OptionInfo() //Contructor
    {
        _port = 7529;
    }

    public void Assign(OptionInfo other)
    {
        if (other == null) throw new ArgumentNullException(nameof(other));
        _port = other._port;
    }

    public void SetPort(int port) => _port = port;
    public int GetPort() => _port;

    /// <summary>
    /// A missing port key restores the default rather than keeping the current value; SetPort
    /// accepts any integer.
    /// </summary>
    public bool LoadJson(JObject json)
    {
        if (json == null) throw new ArgumentNullException(nameof(json));
        _port = (int)(json["port"] ?? 7529);
        return true;
    }

    public JObject SaveJson()
    {
        JObject jsonObj = new JObject();
        jsonObj["port"] = _port;
        return jsonObj;
    }
}
