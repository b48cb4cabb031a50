/*
 * Shapes for deserializing the tracking API's JSON: a top-level status and msg, plus a result
 * whose event list stays an untyped JArray.
 */
namespace DataRun
{
    /// <summary>
    /// 物流查询接口返回值
    /// </summary>
    public class TranReturn
    {
        public string status { get; set; }

        public string msg { get; set; }

        public TranInfo result { get; set; }
    }

    /// <summary>
    /// 物流信息：投递状态、是否签收、耗时、物流轨迹
    /// </summary>
    public class TranInfo
    {
        public string deliverystatus { get; set; }

        public string issign { get; set; }

        public string takeTime { get; set; }

        public Newtonsoft.Json.Linq.JArray list { get; set; }
    }
}
