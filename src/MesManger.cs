using Hermes.Data;
using System;
using System.Threading.Tasks;

namespace Hermes.Mes
{
    /// <summary>
    /// The MES link as the machine program sees it: Init, the four reports and Term.
    /// </summary>
    public abstract class MesManger
    {
        public bool IsConnected { get; set; }
        public bool IsDirty { get; set; }
        public bool IsSimilate { get; set; }
        public string Ending { get; set; }

        public abstract void Init();
        public abstract void Term();
        public abstract Task DutFinished(DateTime finishedtime, string batch, string unit, DUTStateEnum result, int polish, int span);
        public abstract Task CreatDeviceStatus(int runningstatus);
        public abstract Task CreatErrorInfo(string code, string content);
        public abstract Task CreatParameterInfo(int paramterstatus);
    }
}
