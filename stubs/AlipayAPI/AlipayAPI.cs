// Stand-in for the Alipay SDK and gateway (AlipayAPI), which cannot be reached from here. It answers from its own
// records, alipay.json beside the running program: accounts by payment flag, each with its orders and their refunds.
// With no file there is no account and no order. Accepted refunds are written back.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace AlipayAPI
{
    public class AlipayConfig
    {
        internal static string Account = string.Empty;

        // selects the account of that payment flag for the calls that follow
        public AlipayConfig(string flagPayment)
        {
            Account = flagPayment;
        }
    }

    public class AlipayApi
    {
        private static readonly string file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "alipay.json");

        public static string OrderQuery(string tradeNo, string outTradeNo)
        {
            JObject records = Load();
            JToken order = Order(records, tradeNo, outTradeNo);
            if (order == null)
            {
                return Refuse("alipay_trade_query_response", records);
            }
            JObject answer = Success(order, "trade_no", "out_trade_no", "total_amount", "trade_status");
            return Response("alipay_trade_query_response", answer);
        }

        // amounts in yuan; a repeated outRequestNo gives the first refund again
        public static string OrderRefund(string tradeNo, string outTradeNo, string outRequestNo, string refundAmount)
        {
            JObject records = Load();
            JToken order = Order(records, tradeNo, outTradeNo);
            if (order == null || string.IsNullOrEmpty(outRequestNo))
            {
                return Refuse("alipay_trade_refund_response", records);
            }
            JArray refunds = (JArray)(order["refunds"] ?? (order["refunds"] = new JArray()));
            string fundChange = "N";
            if (!refunds.Any(r => (string)r["out_request_no"] == outRequestNo))
            {
                if (Yuan(refundAmount) <= 0 || refunds.Sum(r => Yuan((string)r["refund_amount"])) + Yuan(refundAmount) > Yuan((string)order["total_amount"]))
                {
                    return Response("alipay_trade_refund_response", Failure("ACQ.REFUND_AMT_NOT_EQUAL_TOTAL", "退款金额超限"));
                }
                refunds.Add(new JObject { ["out_request_no"] = outRequestNo, ["refund_amount"] = Yuan(refundAmount).ToString("0.00", CultureInfo.InvariantCulture) });
                File.WriteAllText(file, records.ToString(Formatting.Indented));
                fundChange = "Y";
            }
            JObject answer = Success(order, "trade_no", "out_trade_no");
            answer["refund_fee"] = refunds.Sum(r => Yuan((string)r["refund_amount"])).ToString("0.00", CultureInfo.InvariantCulture);
            answer["fund_change"] = fundChange;
            return Response("alipay_trade_refund_response", answer);
        }

        public static string OrderRefundQuery(string tradeNo, string outTradeNo, string outRequestNo)
        {
            JObject records = Load();
            JToken order = Order(records, tradeNo, outTradeNo);
            JToken refund = order == null ? null : (order["refunds"] ?? new JArray()).FirstOrDefault(r => (string)r["out_request_no"] == outRequestNo);
            if (refund == null)
            {
                return Refuse("alipay_trade_fastpay_refund_query_response", records);
            }
            JObject answer = Success(order, "trade_no", "out_trade_no", "total_amount");
            answer["out_request_no"] = refund["out_request_no"];
            answer["refund_amount"] = refund["refund_amount"];
            answer["refund_status"] = "REFUND_SUCCESS";
            return Response("alipay_trade_fastpay_refund_query_response", answer);
        }

        private static JObject Load()
        {
            return File.Exists(file) ? JObject.Parse(File.ReadAllText(file)) : new JObject();
        }

        private static JToken Order(JObject records, string tradeNo, string outTradeNo)
        {
            return (records["accounts"]?[AlipayConfig.Account]?["orders"] ?? new JArray()).FirstOrDefault(o => !string.IsNullOrEmpty(tradeNo)
                ? (string)o["trade_no"] == tradeNo : !string.IsNullOrEmpty(outTradeNo) && (string)o["out_trade_no"] == outTradeNo);
        }

        private static decimal Yuan(string amount)
        {
            decimal value;
            return decimal.TryParse(amount, NumberStyles.Number, CultureInfo.InvariantCulture, out value) ? value : 0;
        }

        // no such account, or no such trade
        private static string Refuse(string name, JObject records)
        {
            if (records["accounts"]?[AlipayConfig.Account] == null)
            {
                JObject invalid = Failure("isv.invalid-app-id", "无效的AppID参数");
                invalid["code"] = "40002";
                invalid["msg"] = "Invalid Arguments";
                return Response(name, invalid);
            }
            return Response(name, Failure("ACQ.TRADE_NOT_EXIST", "交易不存在"));
        }

        private static JObject Success(JToken order, params string[] fields)
        {
            JObject answer = new JObject { ["code"] = "10000", ["msg"] = "Success" };
            foreach (string field in fields)
            {
                answer[field] = order[field];
            }
            return answer;
        }

        private static JObject Failure(string subCode, string subMsg)
        {
            return new JObject { ["code"] = "40004", ["msg"] = "Business Failed", ["sub_code"] = subCode, ["sub_msg"] = subMsg };
        }

        private static string Response(string name, JObject answer)
        {
            return new JObject { [name] = answer }.ToString(Formatting.None);
        }
    }
}
