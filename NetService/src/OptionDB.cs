/*
 * Holds how many days closed license rows are kept, 100 by default, and converts it to and from
 * JSON under retentionDays.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;

public class OptionDB
{
    private int _saveDays;

    public OptionDB()
    {
        _saveDays = 100;
    }

    /// <summary>
    /// The setter ignores negative values, so LoadJson with a negative retentionDays keeps the
    /// previous value.
    /// </summary>
    public int SaveDays
    {
        get => Math.Max(_saveDays, 0);
        set { if (value >= 0) _saveDays = value; }
    }

    public void Assign(OptionDB other)
    {
        if (other == null) throw new ArgumentNullException(nameof(other));
        _saveDays = other._saveDays;
    }

    public bool LoadJson(JObject json)
    {
        if (json == null) throw new ArgumentNullException(nameof(json));
        SaveDays = (int)(json["retentionDays"] ?? 100);
        return true;
    }

    public JObject SaveJson()
    {
        return new JObject
        {
            ["retentionDays"] = _saveDays
        };
    }
}
