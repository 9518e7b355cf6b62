using Newtonsoft.Json;
using System.IO;

namespace Hermes
{
    /// <summary>
    /// The program's settings, read from a JSON file. A missing file gives empty settings.
    /// </summary>
    public class ConfigMgr
    {
        public TeDef TeDef { get; set; }

        public static ConfigMgr Load(string path)
        {
            return File.Exists(path) ? JsonConvert.DeserializeObject<ConfigMgr>(File.ReadAllText(path)) : new ConfigMgr();
        }
    }

    public class TeDef
    {
        public MesConfig Mes { get; set; }
    }

    public class MesConfig
    {
        public string IP { get; set; }
        public int Port { get; set; }
        public bool IsSamilate { get; set; }
        public string Device_Id { get; set; }
    }
}
