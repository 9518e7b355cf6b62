namespace Hermes.Mes
{
    #region "Enum"
    /// <summary>
    /// The name of each value is sent as the message "type" field: M production, S light status, E
    /// alarm, P parameter.
    /// </summary>
    public enum MesTransferType
    {
        M,
        S,
        E,
        P
    }

    /// <summary>
    /// The numeric values match the status codes the server returns in its replies.
    /// </summary>
    public enum Status
    {
        Pass = 200,
        Fail = 403
    }
    #endregion "Enum"

    #region "Class"
    //机台状态
    public class DeviceStatus
    {
        public string device_id { get; set; } = "device";//设备编号
        /// <summary>
        /// Get-only, so the type is always serialized and cannot be overwritten.
        /// </summary>
        public string type { get; } = MesTransferType.S.ToString();
        public LightInfo info { get; set; }
    }

    public class LightInfo
    {
        public int red { get; set; }
        public int yellow { get; set; }
        public int green { get; set; }
        public System.DateTime time { get; set; }//机台灯亮该状态的开始时间
    }
    //机台报警信息
    public class ErrorMessage
    {
        public string device_id { get; set; } = "device";//设备编号
        public string type { get; } = MesTransferType.E.ToString();
        public ErrorInfo info { get; set; } = new ErrorInfo();
    }

    //机台报警信息 info
    public class ErrorInfo
    {
        public string code { get; set; } = "code";//报警编码
        public string name { get; set; }//报警内容
        public System.DateTime time { get; set; }//报警时间
    }

    /// <summary>
    /// The only constructor takes the status, so Json.NET fills it through that parameter. A reply
    /// whose status is a name that is not one of the enum's fails to deserialize and is treated as an
    /// error; a number that is not one of its values parses, and counts as a reply other than Pass.
    /// </summary>
    public class MesStatus
    {
        public Status status { get; set; }
        public MesStatus(Status status)
        {
            this.status = status;
        }
        public override string ToString()
        {
            return status.ToString();
        }
    }

    //参数相关信息
    public class Parameter
    {
        public string device_id { get; set; } = "device";//设备编号
        public string type { get; } = MesTransferType.P.ToString();
        public ParameterInfo info { get; set; }
    }
    //参数相关信息
    public class ParameterInfo
    {
        public System.DateTime time { get; set; }  //时间
    }

    //校正参数状态
    public class ParameterInfoCal : ParameterInfo
    {
        public int calibration { get; set; } = 1;       //校正参数状态
    }

    //pcb参数状态
    public class ParameterInfoPcb : ParameterInfo
    {
        public int pc_board { get; set; } = 1;          //pcb参数状态
    }

    //生产物料信息
    public class Production
    {
        public string device_id { get; set; } = "SY-ZDTSJ-01#";       //设备编号
        public string type { get; } = MesTransferType.M.ToString();
        /// <summary>
        /// Typed as object so that ProductionDutInfo, or another info shape, serializes with its
        /// own fields.
        /// </summary>
        public object info { get; set; }
    }
    //生产产品信息
    public class ProductionInfo
    {
        public string lot_no { get; set; } = "lot";        //批号
        public string specs { get; set; } = "spec";     //产品料号
        public int ng_qty { get; set; }                    //异常数量
        public int comp_ok_qty { get; set; } = 1;          //合格数量
        public int rejected_qty { get; set; } = 1;         //不合格数量
        public int rejected_qty1 { get; set; } = 1;        //不合格数量1
        public int rejected_qty2 { get; set; } = 1;        //不合格数量2
        public int error_qty { get; set; } = 1;            //异常数量
        public int total_qty { get; set; } = 1;            //总数量
        public System.DateTime time { get; set; }          //时间
    }

    public class ProductionDutInfo
    {
        /// <summary>
        /// 批号
        /// </summary>
        public string lot_no { get; set; }
        /// <summary>
        /// 产品料号
        /// </summary>
        public string specs { get; set; }
        /// <summary>
        /// 当前产品点胶结果
        /// </summary>
        public string result { get; set; }
        /// <summary>
        /// 震检机调整次数
        /// </summary>
        public int adjust_count { get; set; }
        /// <summary>
        /// 用时
        /// </summary>
        public int duration { get; set; }
        /// <summary>
        /// 点胶完成时间
        /// </summary>
        public System.DateTime time { get; set; }
    }

    #endregion "Class"
}
