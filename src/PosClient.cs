/*
 * Posts to the POS HTTP API and interprets the replies. PostForm and PostJson go through Send,
 * which attaches the login token and parses the body into a JObject with Parse. Send turns
 * transport failures into an ApiException carrying a localized text from Explain. Ok, Code, Msg,
 * OrderSn and Str then read the code/msg/data envelope from the result, while base address, user
 * and shop come from the shared AppState.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using Newtonsoft.Json.Linq;

namespace DalriBex.Retail
{
    /// <summary>
    /// Its message is the user-facing text built by Explain or Parse.
    /// </summary>
    internal sealed class ApiException : Exception { public ApiException(string message) : base(message) { } }
    internal static class PosClient
    {
        public static string BaseUrl
        {
            // A blank device setting falls back to the built-in address. A trailing slash is
            // always ensured so Send can append a path directly.
            get { string b = (AppState.Device.BaseUrl ?? "").Trim(); if (b.Length == 0) b = "https://pos-api.example/"; return b.EndsWith("/") ? b : b + "/"; }
        }

        public static JObject PostForm(string path, IDictionary<string, string> fields)
        {
            // Form posts use a fixed 30-second timeout.
            return Send(path, "application/x-www-form-urlencoded", Encode(fields), 30000);
        }

        public static JObject PostJson(string path, string json, int timeoutMs)
        {
            return Send(path, "application/json; charset=utf-8", json ?? "{}", timeoutMs);
        }

        public static JObject Send(string path, string contentType, string body, int timeoutMs)
        {
            // Cleared first so a failure key left over from an earlier request is not reported for
            // this one.
            NetTrust.FailureKey = null;
            // Leading slashes on path are dropped, so "/a" and "a" reach the same URL.
            var r = (HttpWebRequest)WebRequest.Create(BaseUrl + path.TrimStart('/'));
            r.Method = "POST"; r.ContentType = contentType; r.Timeout = timeoutMs; r.ReadWriteTimeout = timeoutMs;
            r.UserAgent = "TalvaTix/1.0";
            // The token header is sent only when a user with a non-empty token is logged in.
            if (AppState.User != null && !string.IsNullOrEmpty(AppState.User.Token)) r.Headers["token"] = AppState.User.Token;
            byte[] data = Encoding.UTF8.GetBytes(body ?? "");
            r.ContentLength = data.Length;
            try {
                using (Stream s = r.GetRequestStream()) s.Write(data, 0, data.Length);
                using (var resp = (HttpWebResponse)r.GetResponse())
                using (var reader = new StreamReader(resp.GetResponseStream() ?? Stream.Null, Encoding.UTF8))
                    return Parse(reader.ReadToEnd());
            }
            catch (WebException ex) {
                var resp = ex.Response as HttpWebResponse;
                // An error status whose body looks like JSON is returned like a success, so
                // callers must still check Ok. Any other error, including one with no response at
                // all, becomes an ApiException.
                if (resp != null) {
                    // API failures may still return an HTTP error status with a JSON msg body.
                    using (var reader = new StreamReader(resp.GetResponseStream() ?? Stream.Null, Encoding.UTF8)) {
                        string text = reader.ReadToEnd();
                        if (!string.IsNullOrWhiteSpace(text) && text.TrimStart().StartsWith("{"))
                            return Parse(text);
                    }
                }
                throw new ApiException(Explain(ex));
            }
        }

        public static JObject Parse(string text)
        {
            // Blank bodies and non-JSON bodies both surface as an ApiException rather than a
            // parser exception.
            if (string.IsNullOrWhiteSpace(text)) throw new ApiException("服务器没有返回数据");
            try { return JObject.Parse(text); }
            catch { throw new ApiException("服务器返回的不是 JSON"); }
        }

        /// <summary>
        /// Business envelope: success when code==1. Responses without a code that only
        /// send {msg:"...成功"} are treated as success too.
        /// </summary>
        public static bool Ok(JObject obj)
        {
            if (obj == null) return false;
            JToken c = obj["code"];
            if (c == null) return LegacyOk(obj);
            int n;
            // A numeric code, sent as a number or a string, decides on its own: 1 is success, and
            // 0 or 2 fail even with a success msg. Only a non-numeric string code can still pass
            // on its msg.
            if (int.TryParse(c.ToString(), out n)) return n == 1;
            // e.g. non-numeric string code but a clear success msg.
            if (c.Type == JTokenType.String && LegacyOk(obj)) return true;
            return false;
        }

        public static bool LegacyOk(JObject obj)
        {
            if (obj == null) return false;
            return IsSuccessMessage(Msg(obj));
        }

        public static bool IsSuccessMessage(string msg)
        {
            if (string.IsNullOrWhiteSpace(msg)) return false;
            msg = msg.Trim();
            if (msg.Contains("成功")) return true;
            // The English word matches in any case, such as "Success" or "SUCCESS".
            return msg.ToLowerInvariant().Contains("success");
        }

        /// <summary>Sales order id from order_sn, a non-numeric string code, or data.order_sn.</summary>
        public static string OrderSn(JObject obj)
        {
            if (obj == null) return "";
            string sn = Str(obj, "order_sn");
            if (sn.Length > 0) return sn;
            // Some responses carry the order id in code, e.g. {"code":"order_id","msg":"订单提交成功"}
            JToken c = obj["code"];
            if (c != null && c.Type == JTokenType.String) {
                string id = c.ToString().Trim();
                int n;
                // Only non-integer codes of four or more characters count as an id: "A1234" is
                // returned, while "1" and "abc" are not.
                if (id.Length >= 4 && !int.TryParse(id, out n)) return id;
            }
            // Falls back to data.order_sn, and gives "" when that is absent as well.
            if (obj["data"] != null) sn = Str(obj["data"], "order_sn");
            return sn;
        }

        /// <summary>
        /// Numeric envelope code; 0 when missing or not numeric.
        /// </summary>
        public static int Code(JObject obj)
        {
            if (obj == null) return 0;
            if (obj["code"] == null) return 0;
            // A failed parse leaves c at 0, so 0 means missing, non-numeric or literally 0.
            int c; int.TryParse(obj["code"].ToString(), out c); return c;
        }

        public static string Msg(JObject obj)
        {
            // A missing or blank msg gives a fixed failure text, so callers never get null or
            // empty.
            if (obj == null || obj["msg"] == null) return "请求失败";
            string m = obj["msg"].ToString();
            return string.IsNullOrWhiteSpace(m) ? "请求失败" : m;
        }

        /// <summary>
        /// Returns the first listed field that is present, not JSON null and not blank, trimmed; ""
        /// when none qualifies.
        /// </summary>
        public static string Str(JToken token, params string[] names)
        {
            if (token == null) return "";
            for (int i = 0; i < names.Length; i++) {
                JToken v = token[names[i]];
                if (v != null && v.Type != JTokenType.Null) { string s = v.ToString(); if (!string.IsNullOrWhiteSpace(s)) return s.Trim(); }
            }
            return "";
        }

        private static string Explain(WebException ex)
        {
            // Checks in order: a key set on NetTrust, then certificate and TLS statuses, then
            // connectivity statuses, then English message text, and finally the raw message.
            if (!string.IsNullOrEmpty(NetTrust.FailureKey)) return Lang.T(NetTrust.FailureKey);
            if (ex.Status == WebExceptionStatus.TrustFailure) return Lang.T("win_cert");
            if (ex.Status == WebExceptionStatus.SecureChannelFailure) return Lang.T("win_tls");
            if (ex.Status == WebExceptionStatus.NameResolutionFailure || ex.Status == WebExceptionStatus.ConnectFailure ||
                ex.Status == WebExceptionStatus.Timeout || ex.Status == WebExceptionStatus.SendFailure ||
                ex.Status == WebExceptionStatus.ReceiveFailure) return Lang.T("win_offline");
            string m = ex.Message ?? "";
            if (m.IndexOf("trust relationship", StringComparison.OrdinalIgnoreCase) >= 0) return Lang.T("win_cert");
            if (m.IndexOf("unexpected error occurred on a send", StringComparison.OrdinalIgnoreCase) >= 0) return Lang.T("win_tls");
            return m;
        }

        private static string Encode(IDictionary<string, string> fields)
        {
            StringBuilder b = new StringBuilder();
            // Keys and values are percent-escaped and nulls are sent as empty; a null dictionary
            // gives an empty body.
            if (fields != null) foreach (var kv in fields) {
                if (b.Length > 0) b.Append('&');
                b.Append(Uri.EscapeDataString(kv.Key ?? "")); b.Append('='); b.Append(Uri.EscapeDataString(kv.Value ?? ""));
            }
            return b.ToString();
        }

        public static Dictionary<string, string> ShopFields()
        {
            // shop_id is sent empty when no shop is set.
            return new Dictionary<string, string> { { "shop_id", AppState.Shop == null ? "" : AppState.Shop.Uid } };
        }
    }
}
