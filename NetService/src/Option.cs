/*
 * Bundles the port settings and database retention settings, reading or writing them as one JSON
 * file with an info object and a db object.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.IO;

public class Option
{
    private OptionInfo _info;
    private OptionDB _db;

    public Option()
    {
        _info = new OptionInfo();
        _db = new OptionDB();
    }

    public void ReadFile(string filePath)
    {
        // A missing file leaves both sections at their defaults, and a missing section is likewise
        // left unchanged.
        if (!File.Exists(filePath)) return;

        dynamic jsonObj = JsonConvert.DeserializeObject(File.ReadAllText(filePath));
        if (jsonObj != null)
        {
            if (jsonObj.info != null) _info.LoadJson(jsonObj.info);
            if (jsonObj.db != null) _db.LoadJson(jsonObj.db);
        }
    }

    public void WriteFile(string filePath)
    {
        // Writes the whole file, replacing any existing content.
        var combinedObject = new { info = _info.SaveJson(), db = _db.SaveJson() };
        string jsonStr = JsonConvert.SerializeObject(combinedObject, Formatting.Indented);
        File.WriteAllText(filePath, jsonStr);
    }

    public void SetInfo(OptionInfo info) => _info = info;
    public void SetDB(OptionDB db) => _db = db;

    public OptionInfo GetInfo() => _info;
    public OptionDB GetDB() => _db;
}
