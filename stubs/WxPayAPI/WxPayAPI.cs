// Stand-in for the WeChat Pay SDK and gateway (WxPayAPI), which cannot be reached from here. It answers from its own
// records, wxpay.json beside the running program: merchant accounts by payment flag, each with its orders (and their
// refunds) and transfers. With no file there is no account and no order. Accepted refunds and transfers are written back.
using System;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace WxPayAPI
{
    public class WxPayConfig
    {
        public static string APPID = string.Empty;
        public static string xcxSecret = string.Empty;
        public static string APPSECRET = string.Empty;
        internal static string Account = string.Empty;

        // selects the merchant account of that payment flag for the calls that follow
        public WxPayConfig(string flagPayment)
        {
            Account = flagPayment;
            JToken account = Gateway.Account(Gateway.Load());
            APPID = (string)account?["appid"] ?? string.Empty;
            xcxSecret = (string)account?["xcxSecret"] ?? string.Empty;
            APPSECRET = (string)account?["appSecret"] ?? string.Empty;
        }
    }

    public class Log
    {
        public static void Error(string type, string message)
        {
            Console.Error.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " WxPayAPI ERROR " + type + ": " + message);
        }
    }

    public class OrderQuery
    {
        public static DataTable Run(string transactionId, string outTradeNo)
        {
            string[] fields = { "out_trade_no", "transaction_id", "total_fee", "trade_state" };
            JToken account = Gateway.Account(Gateway.Load());
            if (account == null)
            {
                return Gateway.NoAccount(fields);
            }
            JToken order = Gateway.Order(account, transactionId, outTradeNo);
            if (order == null)
            {
                return Gateway.Answer(null, "ORDERNOTEXIST", "此交易订单号不存在", fields);
            }
            return Gateway.Answer(order, null, null, fields);
        }
    }

    public class Refund
    {
        // fees in fen
        public static DataTable Run(string transactionId, string outTradeNo, string outRefundNo, string totalFee, string refundFee)
        {
            string[] fields = { "transaction_id", "out_trade_no", "out_refund_no", "refund_id", "refund_fee", "total_fee" };
            JObject records = Gateway.Load();
            JToken account = Gateway.Account(records);
            if (account == null)
            {
                return Gateway.NoAccount(fields);
            }
            JToken order = Gateway.Order(account, transactionId, outTradeNo);
            if (order == null)
            {
                return Gateway.Answer(null, "ORDERNOTEXIST", "此交易订单号不存在", fields);
            }
            JArray refunds = (JArray)(order["refunds"] ?? (order["refunds"] = new JArray()));
            JToken refund = refunds.FirstOrDefault(r => (string)r["out_refund_no"] == outRefundNo);
            if (refund == null)
            {
                if (string.IsNullOrEmpty(outRefundNo) || Gateway.Fen(totalFee) != Gateway.Fen((string)order["total_fee"]))
                {
                    return Gateway.Answer(null, "PARAM_ERROR", "订单金额或退款单号错误", fields);
                }
                if (Gateway.Fen(refundFee) <= 0 || refunds.Sum(r => Gateway.Fen((string)r["refund_fee"])) + Gateway.Fen(refundFee) > Gateway.Fen(totalFee))
                {
                    return Gateway.Answer(null, "INVALID_REQUEST", "退款金额大于支付金额", fields);
                }
                // The refund is stored as SUCCESS at once; the real gateway only accepts a refund
                // request and settles it later, so a real query can first show PROCESSING.
                refund = new JObject
                {
                    ["out_refund_no"] = outRefundNo,
                    ["refund_id"] = Gateway.NewNo("50"),
                    ["refund_fee"] = Gateway.Fen(refundFee).ToString(),
                    ["refund_status"] = "SUCCESS"
                };
                refunds.Add(refund);
                Gateway.Save(records);
            }
            JObject answer = (JObject)order.DeepClone();
            answer.Merge(refund);
            return Gateway.Answer(answer, null, null, fields);
        }
    }

    public class RefundQuery
    {
        // by refund_id, else out_refund_no, else the first refund of the order
        public static DataTable Run(string refundId, string outRefundNo, string transactionId, string outTradeNo)
        {
            string[] fields = { "transaction_id", "out_trade_no", "total_fee", "refund_count", "refund_id_0", "out_refund_no_0", "refund_fee_0", "refund_status_0" };
            JToken account = Gateway.Account(Gateway.Load());
            if (account == null)
            {
                return Gateway.NoAccount(fields);
            }
            var found = (account["orders"] ?? new JArray())
                .SelectMany(o => (o["refunds"] ?? new JArray()).Select(r => new { order = o, refund = r }))
                .FirstOrDefault(x => !string.IsNullOrEmpty(refundId) ? (string)x.refund["refund_id"] == refundId
                    : !string.IsNullOrEmpty(outRefundNo) ? (string)x.refund["out_refund_no"] == outRefundNo
                    : x.order == Gateway.Order(account, transactionId, outTradeNo));
            if (found == null)
            {
                return Gateway.Answer(null, "REFUNDNOTEXIST", "退款订单查询失败", fields);
            }
            JObject answer = (JObject)found.order.DeepClone();
            // refund_count is always 1 here, with only the _0 fields, while a real refund query by
            // order lists each of its refunds as _0, _1 and so on.
            answer["refund_count"] = "1";
            foreach (JProperty field in ((JObject)found.refund).Properties())
            {
                answer[field.Name + "_0"] = field.Value;
            }
            return Gateway.Answer(answer, null, null, fields);
        }
    }

    public class PayBank
    {
        // fee in fen; the bank charges 0.1%, at least 1 and at most 25 yuan
        public static DataTable Run(string tranNo, string bankNo, string bankName, string bankCode, string beizhu, string fee)
        {
            decimal amount = Gateway.Fen(fee);
            return Gateway.Transfer(tranNo, bankNo, fee, Math.Min(Math.Max(Math.Round(amount / 1000), 100), 2500).ToString(), "cmms_amt");
        }
    }

    public class PayWeChat
    {
        public static DataTable Run(string tranNo, string openId, string wxName, string beizhu, string fee)
        {
            return Gateway.Transfer(tranNo, openId, fee, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), "payment_time");
        }
    }

    internal static class Gateway
    {
        private static readonly string file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "wxpay.json");

        internal static JObject Load()
        {
            return File.Exists(file) ? JObject.Parse(File.ReadAllText(file)) : new JObject();
        }

        internal static void Save(JObject records)
        {
            File.WriteAllText(file, records.ToString(Formatting.Indented));
        }

        internal static JToken Account(JObject records)
        {
            return records["accounts"]?[WxPayConfig.Account];
        }

        internal static JToken Order(JToken account, string transactionId, string outTradeNo)
        {
            return (account["orders"] ?? new JArray()).FirstOrDefault(o => !string.IsNullOrEmpty(transactionId)
                ? (string)o["transaction_id"] == transactionId : !string.IsNullOrEmpty(outTradeNo) && (string)o["out_trade_no"] == outTradeNo);
        }

        // amounts are whole fen: one with a decimal part is read as 0, which every call refuses
        internal static decimal Fen(string fee)
        {
            decimal value;
            return decimal.TryParse(fee, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out value) ? value : 0;
        }

        internal static string NewNo(string prefix)
        {
            return prefix + DateTime.Now.ToString("yyyyMMddHHmmssfff") + new Random().Next(1000, 9999);
        }

        // a transfer to a bank card or a WeChat balance; a repeated tranNo gives the first transfer again
        internal static DataTable Transfer(string tranNo, string payee, string fee, string extra, string extraName)
        {
            string[] fields = { "partner_trade_no", "amount", "payment_no", extraName };
            JObject records = Load();
            JToken account = Account(records);
            if (account == null)
            {
                return NoAccount(fields);
            }
            JArray transfers = (JArray)(account["transfers"] ?? (account["transfers"] = new JArray()));
            JToken transfer = transfers.FirstOrDefault(t => (string)t["partner_trade_no"] == tranNo);
            if (transfer == null)
            {
                if (string.IsNullOrEmpty(tranNo) || string.IsNullOrEmpty(payee) || Fen(fee) <= 0)
                {
                    return Answer(null, "PARAM_ERROR", "收款账户或金额错误", fields);
                }
                transfer = new JObject
                {
                    ["partner_trade_no"] = tranNo,
                    ["payee"] = payee,
                    ["amount"] = Fen(fee).ToString("0"),
                    ["payment_no"] = NewNo("10"),
                    [extraName] = extra
                };
                transfers.Add(transfer);
                Save(records);
            }
            return Answer(transfer, null, null, fields);
        }

        internal static DataTable NoAccount(string[] fields)
        {
            DataTable dt = Answer(null, null, null, fields);
            dt.Rows[0]["return_code"] = "FAIL";
            dt.Rows[0]["return_msg"] = "商户号不存在";
            dt.Rows[0]["result_code"] = string.Empty;
            return dt;
        }

        // one row: return_code/return_msg for the call, result_code/err_code/err_code_des for the business, then the fields
        internal static DataTable Answer(JToken record, string errCode, string errCodeDes, string[] fields)
        {
            DataTable dt = new DataTable();
            string[] names = new[] { "return_code", "return_msg", "result_code", "err_code", "err_code_des" }.Concat(fields).ToArray();
            foreach (string name in names)
            {
                dt.Columns.Add(name);
            }
            DataRow row = dt.NewRow();
            row["return_code"] = "SUCCESS";
            row["return_msg"] = "OK";
            row["result_code"] = errCode == null ? "SUCCESS" : "FAIL";
            row["err_code"] = errCode ?? string.Empty;
            row["err_code_des"] = errCodeDes ?? string.Empty;
            foreach (string field in fields)
            {
                row[field] = (string)record?[field] ?? string.Empty;
            }
            dt.Rows.Add(row);
            return dt;
        }
    }
}
