using Hermes.Data;
using System;
using System.IO;

namespace Hermes
{
    /// <summary>
    /// The program's shared services: its settings file and its database, both in the program's folder.
    /// </summary>
    public static class IoC
    {
        public static ConfigMgr ConfigMgr { get; set; } = ConfigMgr.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Config.json"));
        public static DataAccessor DataAccessor { get; set; } = new DataAccessor(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Mes.db"));
    }
}
